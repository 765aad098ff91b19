using System.Text.Encodings.Web;
using System.Text.Json;
using RallaTra.Shared.Models;

namespace RallaTra.Shared.Infrastructure;

/// <summary>
/// Serialização JSON única do hub e do cliente: mensagens, arquivos de configuração e de estado.
/// </summary>
public static class JsonHelper
{
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private static readonly JsonSerializerOptions OpcoesIndentadas = new(Opcoes) { WriteIndented = true };

    /// <summary>O objeto do JSON, ou null quando o texto não é JSON desse tipo.</summary>
    public static T? Deserialize<T>(string json)
    {
        try { return JsonSerializer.Deserialize<T>(json, Opcoes); }
        catch (JsonException) { return default; }
    }

    public static string Serialize<T>(T valor) => JsonSerializer.Serialize(valor, Opcoes);

    public static string SerializePretty<T>(T valor) => JsonSerializer.Serialize(valor, OpcoesIndentadas);

    /// <summary>Serializa pelo tipo real do objeto, com todos os campos da mensagem derivada.</summary>
    public static string SerializePolymorphic(object valor) => JsonSerializer.Serialize(valor, valor.GetType(), Opcoes);

    /// <summary>O <c>type</c> da mensagem; null quando ausente, desconhecido ou o texto não é JSON.</summary>
    public static MessageType? GetMessageType(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var tipo)
                && tipo.ValueKind == JsonValueKind.String
                && Enum.TryParse<MessageType>(tipo.GetString(), out var t)
                && t.ToString() == tipo.GetString())
                return t;
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>O conteúdo do arquivo; null quando ele não existe ou não se lê.</summary>
    public static T? LerArquivo<T>(string caminho)
    {
        try { return File.Exists(caminho) ? Deserialize<T>(File.ReadAllText(caminho)) : default; }
        catch (IOException) { return default; }
        catch (UnauthorizedAccessException) { return default; }
    }

    /// <summary>
    /// Grava de forma atômica: escreve num arquivo temporário ao lado e troca pelo definitivo,
    /// para uma queda no meio não deixar o arquivo pela metade.
    /// </summary>
    public static void SalvarArquivo<T>(string caminho, T valor)
    {
        var pasta = Path.GetDirectoryName(Path.GetFullPath(caminho))!;
        Directory.CreateDirectory(pasta);
        var temporario = caminho + ".tmp";
        File.WriteAllText(temporario, SerializePretty(valor));
        File.Move(temporario, caminho, overwrite: true);
    }
}
