namespace RallaTra.Client.Config;

/// <summary>
/// Configurações da aplicação.
/// Servidor e resiliência vêm do appsettings.json.
/// Identidade (terminal_id, tenant) vem do terminals.json.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Name of the configuration section this class is bound from.
    /// </summary>
    public const string SectionName = "DravonixClient";

    /// <summary>Configurações do servidor.</summary>
    public ServerSettings Server { get; set; } = new();

    /// <summary>Configurações de resiliência.</summary>
    public ResilienciaSettings Resiliencia { get; set; } = new();

    /// <summary>Configurações de log.</summary>
    public LogSettings Log { get; set; } = new();

    /// <summary>Configurações do monitor de dispositivos (catracas, online etc).</summary>
    public DispositivoSettings Dispositivo { get; set; } = new();
}

/// <summary>
/// Configurações do monitor de dispositivos — estado real de catracas e TOPDATA online.
/// </summary>
public class DispositivoSettings
{
    /// <summary>Caminho do arquivo de dispositivos do orionaccess-one.</summary>
    public string Arquivo { get; set; } = string.Empty;

    /// <summary>Porta onde o estado local é exposto para a bandeja (loopback).</summary>
    public int PortaEstadoLocal { get; set; } = 18089;

    /// <summary>Intervalo da redescoberta das impressoras em segundo plano (30 s).</summary>
    public int IntervaloDescobertaSegundos { get; set; } = 30;

    /// <summary>Porta da escuta na rede local que recebe as leituras da Control iD (18090 por padrão).</summary>
    public int PortaCatracas { get; set; } = 18090;

    /// <summary>Host das escutas das catracas: "+" (default) aceita qualquer endereço; IP limita.</summary>
    public string HostCatracas { get; set; } = "+";

    /// <summary>Porta da TOPDATA (3570).</summary>
    public int PortaTopdata { get; set; } = 3570;

    /// <summary>Porta da TOPDATA Facial (7792).</summary>
    public int PortaTopdataFacial { get; set; } = 7792;

    /// <summary>Prazo da consulta online ao servidor antes de negar a leitura (default 1500 ms).</summary>
    public int PrazoOnlineMs { get; set; } = 1500;

    /// <summary>Janela de contagem de giros da catraca (default 30 s).</summary>
    public int JanelaGiroSegundos { get; set; } = 30;
}

/// <summary>
/// Feeds the WebSocketConnection backoff: delays double from ReconnectBaseDelaySeconds and never
/// exceed ReconnectMaxDelaySeconds.
/// </summary>
public class ServerSettings
{
    /// <summary>URL do WebSocket do server.</summary>
    public string WebSocketUrl { get; set; } = "ws://localhost:8080/clients";

    /// <summary>Delay base para reconexão (segundos).</summary>
    public int ReconnectBaseDelaySeconds { get; set; } = 1;

    /// <summary>Delay máximo entre tentativas (segundos).</summary>
    public int ReconnectMaxDelaySeconds { get; set; } = 30;
}

/// <summary>
/// Retry and ledger settings for print jobs; ReprintOnCrash is off by default, so jobs in the
/// ledger are not reprinted after a crash unless enabled.
/// </summary>
public class ResilienciaSettings
{
    /// <summary>Tentativas locais de reimpressão.</summary>
    public int LocalRetryAttempts { get; set; } = 3;

    /// <summary>Delay entre tentativas locais (ms).</summary>
    public int LocalRetryDelayMs { get; set; } = 2000;

    /// <summary>Retenção do ledger (horas).</summary>
    public int LedgerRetentionHours { get; set; } = 24;

    /// <summary>Caminho do ledger.</summary>
    public string LedgerPath { get; set; } = "data/job_ledger.json";

    /// <summary>Reimprimir jobs do ledger após crash.</summary>
    public bool ReprintOnCrash { get; set; } = false;
}

/// <summary>
/// The "-" before the extension in the default path leaves room for a rolling date suffix added by
/// Serilog.
/// </summary>
public class LogSettings
{
    /// <summary>Caminho dos logs.</summary>
    public string Path { get; set; } = "logs/client-.log";

    /// <summary>Retenção de logs (dias).</summary>
    public int RetentionDays { get; set; } = 30;
}
