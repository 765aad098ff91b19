/*
 * Holds one turnstile's state as a JSON object whose keys are fixed by the attributes rather than
 * by the C# property names.
 */
using System.Text.Json.Serialization;

namespace RallaTra.Client.Catracas;

/// <summary>
/// Catraca vista na rede local.
/// </summary>
public sealed class CatracaLocal
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("nome")]
    public string Nome { get; set; } = "";

    [JsonPropertyName("fabricante")]
    public string Fabricante { get; set; } = "";

    [JsonPropertyName("online")]
    public bool Online { get; set; }

    /// <summary>
    /// Null when there is no error, while the other strings default to empty.
    /// </summary>
    [JsonPropertyName("erro")]
    public string? Erro { get; set; }
}
