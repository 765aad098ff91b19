/*
 * Holds the client snapshot that ApiLocal returns as JSON on GET /estado, with the JSON names
 * fixed by JsonPropertyName.
 */
using System.Text.Json.Serialization;
using RallaTra.Client.Catracas;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// O que a bandeja enxerga do cliente.
/// </summary>
public sealed class EstadoDispositivo
{
    /// <summary>
    /// Three parts of the entry assembly version, for example "1.4.2", or empty when it cannot be
    /// read.
    /// </summary>
    [JsonPropertyName("versao")]
    public string Versao { get; set; } =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";

    [JsonPropertyName("conectado")]
    public bool Conectado { get; set; }

    [JsonPropertyName("pendente")]
    public bool Pendente { get; set; } = true;

    [JsonPropertyName("codigo_vinculo")]
    public string? CodigoVinculo { get; set; }

    [JsonPropertyName("servidor")]
    public string Servidor { get; set; } = "";

    [JsonPropertyName("conta")]
    public string? Conta { get; set; }

    [JsonPropertyName("computador")]
    public string? Computador { get; set; }

    [JsonPropertyName("erro")]
    public string? Erro { get; set; }

    /// <summary>
    /// The lists start empty rather than null, so the JSON shows [] when nothing is known yet.
    /// </summary>
    [JsonPropertyName("impressoras")]
    public List<ImpressoraDescoberta> Impressoras { get; set; } = [];

    [JsonPropertyName("vinculadas")]
    public List<ImpressoraVinculada> Vinculadas { get; set; } = [];

    [JsonPropertyName("catracas")]
    public List<CatracaLocal> Catracas { get; set; } = [];
}
