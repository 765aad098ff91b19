/*
 * Covers JsonHelper's message serialization, which puts the type name in a "type" property and
 * writes snake_case fields. Also checks that GetMessageType returns null for anything it can't map
 * to a type, and that files can be saved and read back.
 */
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

public class JsonHelperTests
{
    [Fact]
    public void Mensagem_vai_com_o_tipo_pelo_nome_e_volta_pelo_tipo()
    {
        BaseMessage nack = new NackMessage { JobId = "j1", TerminalId = "loja::caixa", Reason = "sem papel" };
        var json = JsonHelper.SerializePolymorphic(nack);

        Assert.Contains("\"type\":\"NACK\"", json);
        Assert.Contains("\"reason\":\"sem papel\"", json);
        Assert.Equal(MessageType.NACK, JsonHelper.GetMessageType(json));
        Assert.Equal("j1", JsonHelper.Deserialize<NackMessage>(json)!.JobId);
    }

    /// <summary>
    /// A numeric string, a missing type, text that is not JSON and a top-level array all give null
    /// instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"NAO_EXISTE\"}")]
    [InlineData("{\"type\":\"3\"}")]
    [InlineData("{\"job_id\":\"x\"}")]
    [InlineData("não é json")]
    [InlineData("[1,2]")]
    public void GetMessageType_e_null_quando_ausente_desconhecido_ou_invalido(string json)
        => Assert.Null(JsonHelper.GetMessageType(json));

    [Fact]
    public void SalvarArquivo_cria_a_pasta_troca_o_arquivo_e_nao_deixa_temporario()
    {
        // A fresh folder under the temp path means the nested "sub" directory does not exist, so
        // the first save has to create it.
        var pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var arquivo = Path.Combine(pasta, "sub", "dados.json");
        try
        {
            JsonHelper.SalvarArquivo(arquivo, new List<int> { 1 });
            JsonHelper.SalvarArquivo(arquivo, new List<int> { 2, 3 });

            Assert.Equal([2, 3], JsonHelper.LerArquivo<List<int>>(arquivo));
            // After two saves the folder holds a single file, so no temporary file is left beside
            // the target.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(arquivo)!));
        }
        finally { Directory.Delete(pasta, true); }
    }

    [Fact]
    public void LerArquivo_e_null_quando_falta_ou_ilegivel()
    {
        var arquivo = Path.GetTempFileName();
        try
        {
            File.WriteAllText(arquivo, "{ quebrado");
            // Broken JSON and a missing file both read as null.
            Assert.Null(JsonHelper.LerArquivo<List<int>>(arquivo));
            Assert.Null(JsonHelper.LerArquivo<List<int>>(arquivo + ".falta"));
        }
        finally { File.Delete(arquivo); }
    }
}
