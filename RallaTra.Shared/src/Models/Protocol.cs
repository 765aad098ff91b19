/*
 * Declares the JSON contracts exchanged between hub and client: registration, device hello and
 * confirmation, print jobs with their acknowledgements, client updates, turnstile configuration
 * and state, credential lists, access queries, decisions and events, plus the plain records nested
 * inside them. Every class derived from BaseMessage sets Type in its parameterless constructor, so
 * a message built with new already carries its MessageType without the caller choosing it. The
 * records (CatracaConfig, AcessoEvento, Credencial and the rest) set no Type and travel only
 * inside messages. Wire names come from the JsonPropertyName strings, so renaming a C# property is
 * harmless but changing one of those strings breaks the other side. Several messages share an
 * identifier field: job_id, consulta_id, pedido_id and evento_id/evento_ids.
 */
using System.Text.Json.Serialization;

namespace RallaTra.Shared.Models
{
    // ==========================================
    // CONTRATOS HUB <-> CLIENTE
    // ==========================================

    public class RegistrationMessage : BaseMessage
    {
        /// <summary>
        /// Tenant and Nome are raw strings here; this class neither trims nor checks them, so the
        /// ChaveDestino.TryCriar rules (non-empty, no '::', no leading '#', at most 64 characters)
        /// hold only where a receiver applies them.
        /// </summary>
        [JsonPropertyName("tenant")]
        public string Tenant { get; set; } = string.Empty;

        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonPropertyName("chave")]
        public string Chave { get; set; } = string.Empty;

        /// <summary>
        /// Identificador da máquina local. Opcional: clientes antigos não enviam.
        /// </summary>
        [JsonPropertyName("maquina")]
        public string? Maquina { get; set; }

        /// <summary>
        /// Setting Type here means a deserializer that uses this constructor also starts each
        /// instance as REGISTRATION.
        /// </summary>
        public RegistrationMessage() => Type = MessageType.REGISTRATION;
    }

    public class RegOkMessage : BaseMessage
    {
        /// <summary>
        /// The initializer keeps Terminals empty rather than null when the JSON omits the field; an
        /// explicit JSON null still replaces it with null.
        /// </summary>
        [JsonPropertyName("terminals")]
        public List<string> Terminals { get; set; } = new();
        
        /// <summary>
        /// This default text is what a receiver sees whenever the sender leaves message out.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; } = "Registro aceito com sucesso.";

        public RegOkMessage() => Type = MessageType.REG_OK;
    }

    /// <summary>Serviço de impressão → hub.</summary>
    public class PrintJob : BaseMessage
    {
        /// <summary>
        /// Each new PrintJob gets a fresh GUID in its 36-character hyphenated form. On
        /// deserialization the constructor generates one and a job_id in the JSON then overwrites
        /// it; if the field is absent, the receiver keeps a random id that the sender never saw.
        /// </summary>
        [JsonPropertyName("job_id")]
        public string JobId { get; set; } = Guid.NewGuid().ToString();

        [JsonPropertyName("destination_terminal")]
        public string DestinationTerminal { get; set; } = string.Empty;

        [JsonPropertyName("data_base64")]
        public string DataBase64 { get; set; } = string.Empty;

        /// <summary>
        /// Copies defaults to 1 only when the field is absent; nothing here limits the range, so 0
        /// or negative values pass through unchanged.
        /// </summary>
        [JsonPropertyName("copies")]
        public int Copies { get; set; } = 1;

        /// <summary>
        /// Forma de impressão do trabalho, em forma textual. Quando ausente, o cliente
        /// usa o modo da impressora.
        /// </summary>
        [JsonPropertyName("print_mode")]
        public string? PrintMode { get; set; }

        /// <summary>
        /// Porta da impressora. Quando ausente, o cliente usa a porta de conexão da
        /// impressora.
        /// </summary>
        [JsonPropertyName("porta")]
        public string? Porta { get; set; }

        public PrintJob() => Type = MessageType.JOB;
    }

    // ==========================================
    // DEVICE_HELLO / DEVICE_OK
    // Cliente → Hub e confirmação do Hub
    // ==========================================

    /// <summary>
    /// Mensagem inicial do cliente ao conectar. Transmite o segredo do ponto e um
    /// inventário leve das impressoras locais.
    /// </summary>
    public class DeviceHelloMessage : BaseMessage
    {
        /// <summary>
        /// Defaults to an empty string, so a hello without segredo deserializes to "" rather than
        /// null.
        /// </summary>
        [JsonPropertyName("segredo")]
        public string Segredo { get; set; } = string.Empty;

        [JsonPropertyName("impressoras")]
        public List<ImpressoraDescoberta> Impressoras { get; set; } = new();

        [JsonPropertyName("maquina")]
        public string? Maquina { get; set; }

        [JsonPropertyName("versao")]
        public string? Versao { get; set; }

        /// <summary>
        /// Unlike the non-nullable ContaId and Versao of CredenciaisMessage, these are long?, so a
        /// hello that omits them yields null instead of 0.
        /// </summary>
        [JsonPropertyName("credenciais_versao")]
        public long? CredenciaisVersao { get; set; }

        [JsonPropertyName("credenciais_conta")]
        public long? CredenciaisConta { get; set; }

        public DeviceHelloMessage() => Type = MessageType.DEVICE_HELLO;
    }

    /// <summary>
    /// Resposta do hub ao DEVICE_HELLO. Contém as impressoras vinculadas para o
    /// cliente sincronizar a sua fila local.
    /// </summary>
    public class DeviceOkMessage : BaseMessage
    {
        /// <summary>
        /// Defaults to an empty list, so a DEVICE_OK that lists no printers still has a non-null
        /// collection.
        /// </summary>
        [JsonPropertyName("impressoras")]
        public List<ImpressoraVinculada> Impressoras { get; set; } = new();

        public DeviceOkMessage() => Type = MessageType.DEVICE_OK;

        /// <summary>
        /// An absent pendente reads as false.
        /// </summary>
        [JsonPropertyName("pendente")]
        public bool Pendente { get; set; }

        [JsonPropertyName("codigo_vinculo")]
        public string? CodigoVinculo { get; set; }

        [JsonPropertyName("conta")]
        public string? Conta { get; set; }

        [JsonPropertyName("computador")]
        public string? Computador { get; set; }
    }

    public class ClientUpdateMessage : BaseMessage
    {
        /// <summary>
        /// Versao, Arquivo and Sha256 all default to empty strings; this class does no format or
        /// hash check on them.
        /// </summary>
        [JsonPropertyName("versao")]
        public string Versao { get; set; } = string.Empty;

        [JsonPropertyName("arquivo")]
        public string Arquivo { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        public ClientUpdateMessage() => Type = MessageType.CLIENT_UPDATE;
    }

    /// <summary>
    /// Definição de uma catraca de acesso. O mesmo registro serve ao hub e aos
    /// computadores da conta.
    /// </summary>
    public class CatracaConfig
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonPropertyName("fabricante")]
        public string Fabricante { get; set; } = string.Empty;

        [JsonPropertyName("endereco")]
        public string? Endereco { get; set; }

        [JsonPropertyName("porta")]
        public int? Porta { get; set; }

        [JsonPropertyName("usuario")]
        public string? Usuario { get; set; }

        [JsonPropertyName("senha")]
        public string? Senha { get; set; }

        // Campos específicos do fabricante, ignorados pelos demais.
        [JsonPropertyName("numero_inner")]
        public int? NumeroInner { get; set; }

        /// <summary>
        /// Absent booleans read as false, so a configuration that omits invertida or contingencia
        /// turns both off.
        /// </summary>
        [JsonPropertyName("invertida")]
        public bool Invertida { get; set; }

        [JsonPropertyName("contingencia")]
        public bool Contingencia { get; set; }

        /// <summary>
        /// Sentido is free text with the default "entrada", the same default as
        /// CatracaLiberarMessage; any other string is accepted unchanged.
        /// </summary>
        [JsonPropertyName("sentido")]
        public string Sentido { get; set; } = "entrada";

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// No Type is set because CatracaConfig is not a BaseMessage; it only travels inside
        /// CatracasMessage.
        /// </summary>
        public CatracaConfig()
        {
        }
    }

    /// <summary>
    /// Lista de catracas de acesso cadastradas na conta.
    /// </summary>
    public class CatracasMessage : BaseMessage
    {
        [JsonPropertyName("catracas")]
        public List<CatracaConfig> Catracas { get; set; } = new();

        public CatracasMessage() => Type = MessageType.CATRACAS;
    }

    public class CredenciaisMessage : BaseMessage
    {
        [JsonPropertyName("itens")]
        public List<Credencial> Itens { get; set; } = new();

        public CredenciaisMessage() => Type = MessageType.CREDENCIAIS;

        /// <summary>
        /// An absent carga_cheia reads as false, and absent conta_id and versao read as 0, since
        /// all three are non-nullable.
        /// </summary>
        [JsonPropertyName("carga_cheia")]
        public bool CargaCheia { get; set; }

        [JsonPropertyName("conta_id")]
        public long ContaId { get; set; }

        [JsonPropertyName("versao")]
        public long Versao { get; set; }
    }

    public class AcessoDecisaoMessage : BaseMessage
    {
        /// <summary>
        /// Uses the same consulta_id field name as AcessoConsultaMessage.
        /// </summary>
        [JsonPropertyName("consulta_id")]
        public string ConsultaId { get; set; } = string.Empty;

        [JsonPropertyName("concedido")]
        public bool Concedido { get; set; }

        [JsonPropertyName("mensagem")]
        public string? Mensagem { get; set; }

        /// <summary>Quem a credencial é.</summary>
        [JsonPropertyName("nome")]
        public string? Nome { get; set; }

        /// <summary>
        /// A leitura a que esta decisão responde.
        /// </summary>
        [JsonPropertyName("leitura_id")]
        public string? LeituraId { get; set; }

        public AcessoDecisaoMessage() => Type = MessageType.ACESSO_DECISAO;
    }

    public class AcessoEvento
    {
        /// <summary>
        /// Uses the same evento_id name whose values AcessoEventoOkMessage lists under evento_ids.
        /// </summary>
        [JsonPropertyName("evento_id")]
        public string EventoId { get; set; } = string.Empty;

        [JsonPropertyName("catraca_id")]
        public long CatracaId { get; set; }

        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        /// <summary>
        /// Origem defaults to "local" when the JSON omits it.
        /// </summary>
        [JsonPropertyName("origem")]
        public string Origem { get; set; } = "local";

        [JsonPropertyName("concedido")]
        public bool Concedido { get; set; }

        [JsonPropertyName("mensagem")]
        public string? Mensagem { get; set; }

        /// <summary>Quem a credencial é.</summary>
        [JsonPropertyName("nome")]
        public string? Nome { get; set; }

        /// <summary>
        /// A leitura a que este evento se refere.
        /// </summary>
        [JsonPropertyName("leitura_id")]
        public string? LeituraId { get; set; }

        /// <summary>
        /// Nullable bool, so a missing girou stays null and is kept apart from an explicit false.
        /// </summary>
        [JsonPropertyName("girou")]
        public bool? Girou { get; set; }

        /// <summary>
        /// Em is non-nullable, so an event without em gets the type's default,
        /// DateTimeOffset.MinValue, rather than null; GiroEm below is nullable and stays null
        /// instead.
        /// </summary>
        [JsonPropertyName("em")]
        public DateTimeOffset Em { get; set; }

        [JsonPropertyName("giro_em")]
        public DateTimeOffset? GiroEm { get; set; }
    }

    public class AcessoEventoMessage : BaseMessage
    {
        [JsonPropertyName("eventos")]
        public List<AcessoEvento> Eventos { get; set; } = new();

        public AcessoEventoMessage() => Type = MessageType.ACESSO_EVENTO;
    }

    public class AcessoEventoOkMessage : BaseMessage
    {
        /// <summary>
        /// Defaults to an empty list, so a confirmation without ids carries an empty list rather
        /// than null.
        /// </summary>
        [JsonPropertyName("evento_ids")]
        public List<string> EventoIds { get; set; } = new();

        public AcessoEventoOkMessage() => Type = MessageType.ACESSO_EVENTO_OK;
    }

    public class CatracasEstadoMessage : BaseMessage
    {
        [JsonPropertyName("catracas")]
        public List<CatracaEstado> Catracas { get; set; } = new();

        public CatracasEstadoMessage() => Type = MessageType.CATRACAS_ESTADO;
    }

    public class CatracaLiberarMessage : BaseMessage
    {
        /// <summary>
        /// Uses the same pedido_id field name as CatracaLiberadaMessage.
        /// </summary>
        [JsonPropertyName("pedido_id")]
        public string PedidoId { get; set; } = string.Empty;

        [JsonPropertyName("catraca_id")]
        public long CatracaId { get; set; }

        [JsonPropertyName("sentido")]
        public string Sentido { get; set; } = "entrada";

        public CatracaLiberarMessage() => Type = MessageType.CATRACA_LIBERAR;
    }

    /// <summary>
    /// Heartbeat do hub para o cliente (keepalive opcional)
    /// </summary>
    public class HeartbeatMessage : BaseMessage
    {
        /// <summary>
        /// The timestamp is taken when the object is constructed, not when it is sent, in the
        /// round-trip "o" format, which ends in "Z" for a UTC value. A received heartbeat missing
        /// server_time keeps the receiver's own construction time.
        /// </summary>
        [JsonPropertyName("server_time")]
        public string ServerTime { get; set; } = DateTime.UtcNow.ToString("o");

        public HeartbeatMessage() => Type = MessageType.HEARTBEAT;
    }

    /// <summary>
    /// Estado atual de uma sessão de cliente
    /// </summary>
    public class ClientSession
    {
        /// <summary>
        /// ClientSession has no JsonPropertyName attributes, so any serialization of it uses the C#
        /// property names.
        /// </summary>
        public bool IsOnline { get; set; }

        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// LastHeartbeat and ConnectedAt each read DateTime.UtcNow separately, so a new session may
        /// show them a few ticks apart.
        /// </summary>
        public DateTime LastHeartbeat { get; set; } = DateTime.UtcNow;

        public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Entrada do ledger de jobs
    /// </summary>
    public class JobLedgerEntry
    {
        [JsonPropertyName("job_id")]
        public string JobId { get; set; } = string.Empty;

        [JsonPropertyName("terminal_id")]
        public string TerminalId { get; set; } = string.Empty;

        /// <summary>
        /// Without a JsonStringEnumConverter in the serializer options, Status is written as its
        /// number, for example Received as 0 and Interrupted as 5.
        /// </summary>
        [JsonPropertyName("status")]
        public JobLedgerStatus Status { get; set; }

        /// <summary>
        /// Printed and Acked are kept alongside Status and both default to false; PrintedAt and
        /// AckedAt stay null until assigned.
        /// </summary>
        [JsonPropertyName("printed")]
        public bool Printed { get; set; } = false;

        [JsonPropertyName("acked")]
        public bool Acked { get; set; } = false;

        /// <summary>
        /// ReceivedAt defaults to construction time, so an entry deserialized without received_at
        /// takes the moment it was loaded.
        /// </summary>
        [JsonPropertyName("received_at")]
        public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("printed_at")]
        public DateTime? PrintedAt { get; set; }

        [JsonPropertyName("acked_at")]
        public DateTime? AckedAt { get; set; }

        [JsonPropertyName("error_message")]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Attempts starts at 0 and is not bounded here.
        /// </summary>
        [JsonPropertyName("attempts")]
        public int Attempts { get; set; }
    }

    // ==========================================
    // RESPOSTAS DO CLIENTE E AVISOS DO HUB
    // ==========================================

    public class AckMessage : BaseMessage
    {
        /// <summary>
        /// AckMessage, and NackMessage below, carry job_id and terminal_id under the same names as
        /// JobLedgerEntry.
        /// </summary>
        [JsonPropertyName("job_id")]
        public string JobId { get; set; } = string.Empty;

        [JsonPropertyName("terminal_id")]
        public string TerminalId { get; set; } = string.Empty;

        public AckMessage() => Type = MessageType.ACK;
    }

    public class NackMessage : BaseMessage
    {
        [JsonPropertyName("job_id")]
        public string JobId { get; set; } = string.Empty;

        [JsonPropertyName("terminal_id")]
        public string TerminalId { get; set; } = string.Empty;

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        public NackMessage() => Type = MessageType.NACK;
    }

    public class HbAckMessage : BaseMessage
    {
        /// <summary>
        /// Shares the property name SessionId with ClientSession, but the wire name here is
        /// session_id.
        /// </summary>
        [JsonPropertyName("session_id")]
        public string SessionId { get; set; } = string.Empty;

        public HbAckMessage() => Type = MessageType.HB_ACK;
    }

    public class RegErrorMessage : BaseMessage
    {
        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        public RegErrorMessage() => Type = MessageType.REG_ERROR;
    }

    public class ErrorMessage : BaseMessage
    {
        /// <summary>
        /// Both fields of ErrorMessage are nullable, so either may be missing on the wire.
        /// </summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("detail")]
        public string? Detail { get; set; }

        public ErrorMessage() => Type = MessageType.ERROR;
    }

    public class AcessoConsultaMessage : BaseMessage
    {
        /// <summary>
        /// ConsultaId defaults to an empty string when absent.
        /// </summary>
        [JsonPropertyName("consulta_id")]
        public string ConsultaId { get; set; } = string.Empty;

        [JsonPropertyName("catraca_id")]
        public long CatracaId { get; set; }

        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        public AcessoConsultaMessage() => Type = MessageType.ACESSO_CONSULTA;
    }

    public class CatracaLiberadaMessage : BaseMessage
    {
        [JsonPropertyName("pedido_id")]
        public string PedidoId { get; set; } = string.Empty;

        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// Erro is nullable and stays null when the JSON omits it.
        /// </summary>
        [JsonPropertyName("erro")]
        public string? Erro { get; set; }

        public CatracaLiberadaMessage() => Type = MessageType.CATRACA_LIBERADA;
    }

    // ==========================================
    // REGISTROS QUE VIAJAM DENTRO DAS MENSAGENS
    // ==========================================

    /// <summary>Impressora encontrada no computador (DEVICE_HELLO e estado da bandeja).</summary>
    public class ImpressoraDescoberta
    {
        /// <summary>
        /// ImpressoraDescoberta and ImpressoraVinculada have the same two fields but are separate
        /// types, so one can't be passed where the other is expected without copying.
        /// </summary>
        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonPropertyName("porta")]
        public string Porta { get; set; } = string.Empty;
    }

    /// <summary>Impressora deste computador já vinculada a uma conta (DEVICE_OK).</summary>
    public class ImpressoraVinculada
    {
        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonPropertyName("porta")]
        public string Porta { get; set; } = string.Empty;
    }

    /// <summary>Item da lista de credenciais de acesso.</summary>
    public class Credencial
    {
        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;

        [JsonPropertyName("nome")]
        public string? Nome { get; set; }

        [JsonPropertyName("usos")]
        public int Usos { get; set; }

        [JsonPropertyName("tipo")]
        public string? Tipo { get; set; }

        /// <summary>
        /// Nullable, so a credential without usado_em keeps null rather than a default timestamp.
        /// </summary>
        [JsonPropertyName("usado_em")]
        public DateTimeOffset? UsadoEm { get; set; }

        [JsonPropertyName("removido")]
        public bool Removido { get; set; }

        /// <summary>
        /// Each item carries its own versao beside the list-level versao of CredenciaisMessage; an
        /// absent value reads as 0.
        /// </summary>
        [JsonPropertyName("versao")]
        public long Versao { get; set; }
    }

    public class CatracaEstado
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("online")]
        public bool Online { get; set; }

        /// <summary>
        /// Erro is nullable and stays null when absent.
        /// </summary>
        [JsonPropertyName("erro")]
        public string? Erro { get; set; }
    }

    /// <summary>
    /// Under numeric enum serialization each member's value is its position from 0, so reordering
    /// or inserting members changes how stored or transmitted numbers are read.
    /// </summary>
    public enum JobLedgerStatus { Received, Printing, Printed, Acked, Failed, Interrupted }
}
