using System.Text.Json.Serialization;

namespace RallaTra.Client.Config;

/// <summary>
/// Configuração do terminal (arquivo terminals.json).
/// </summary>
public class TerminalConfig
{
    /// <summary>URL do server WebSocket/HTTP</summary>
    [JsonPropertyName("server_url")]
    public string? ServerUrl { get; set; }

    /// <summary>
    /// Defaults to empty rather than null, so a file missing this key deserializes without null
    /// checks.
    /// </summary>
    [JsonPropertyName("terminal_id")]
    public string TerminalId { get; set; } = string.Empty;

    [JsonPropertyName("tenant")]
    public string Tenant { get; set; } = string.Empty;

    [JsonPropertyName("nome")]
    public string Nome { get; set; } = string.Empty;

    [JsonPropertyName("chave")]
    public string Chave { get; set; } = string.Empty;

    [JsonPropertyName("impressoras")]
    public List<ImpressoraConfig> Impressoras { get; set; } = new();
}

/// <summary>
/// Configuração de uma impressora.
/// </summary>
public class ImpressoraConfig
{
    [JsonPropertyName("nome")]
    public string Nome { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the ESC/POS driver with tags print mode when the JSON omits these keys.
    /// </summary>
    [JsonPropertyName("driver")]
    public string Driver { get; set; } = "escpos";

    [JsonPropertyName("print_mode")]
    public string PrintMode { get; set; } = "tags";

    [JsonPropertyName("config")]
    public ImpressoraDriverConfig Config { get; set; } = new();
}

/// <summary>
/// Configuração técnica do driver.
/// </summary>
public class ImpressoraDriverConfig
{
    [JsonPropertyName("porta")]
    public string Porta { get; set; } = string.Empty;

    /// <summary>
    /// 48 columns is the default line width.
    /// </summary>
    [JsonPropertyName("colunas")]
    public int Colunas { get; set; } = 48;

    [JsonPropertyName("linhas_entre_cupons")]
    public int LinhasEntreCupons { get; set; } = 4;

    [JsonPropertyName("tipo_corte")]
    public string TipoCorte { get; set; } = "total";

    [JsonPropertyName("cortar_papel")]
    public bool CortarPapel { get; set; } = true;

    /// <summary>Code page ESC/POS (pc850.multilingual, pc437.us).</summary>
    [JsonPropertyName("pagina_codigo")]
    public string PaginaCodigo { get; set; } = "pc850";

    /// <summary>Configuração serial.</summary>
    [JsonPropertyName("device")]
    public DeviceConfig Device { get; set; } = new();

    /// <summary>
    /// Folder used by the virtual output.
    /// </summary>
    [JsonPropertyName("output_path")]
    public string OutputPath { get; set; } = "output/virtual";
}

/// <summary>
/// Configuração serial.
/// </summary>
public class DeviceConfig
{
    /// <summary>
    /// Velocidade (Baud115200, Baud9600)
    /// </summary>
    [JsonPropertyName("baud")]
    public string Baud { get; set; } = "Baud115200";
    
    /// <summary>
    /// Bits de dados (Data8, Data7)
    /// </summary>
    [JsonPropertyName("data")]
    public string Data { get; set; } = "Data8";
    
    /// <summary>
    /// Bits de parada (Stop1, Stop2, None)
    /// </summary>
    [JsonPropertyName("stop")]
    public string Stop { get; set; } = "Stop1";
    
    /// <summary>
    /// Paridade (None, Even, Odd)
    /// </summary>
    [JsonPropertyName("parity")]
    public string Parity { get; set; } = "None";
    
    /// <summary>
    /// Handshake (None, CtsRts)
    /// </summary>
    [JsonPropertyName("handshake")]
    public string Handshake { get; set; } = "None";
    
    /// <summary>
    /// Timeout serial (segundos)
    /// </summary>
    [JsonPropertyName("timeout")]
    public int Timeout { get; set; } = 5;
}
