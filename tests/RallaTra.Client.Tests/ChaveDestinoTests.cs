/*
 * Checks how ChaveDestino builds and validates "tenant::name" keys. Both parts are trimmed and
 * each is limited to 64 characters. Invalid input returns false, a reason and the default key.
 * Keys built by DeImpressora start with '#', a start that TryCriar refuses for names, and stay
 * equal after Normalizada.
 */
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

public class ChaveDestinoTests
{
    [Fact]
    public void TryCriar_apara_as_pontas_e_monta_tenant_separador_nome()
    {
        Assert.True(ChaveDestino.TryCriar("  loja ", " caixa1 ", out var chave, out var motivo));
        Assert.Equal("loja::caixa1", chave.ToString());
        Assert.Equal("", motivo);
    }

    [Theory]
    [InlineData(null, "::", "tenant inválido: não pode ser vazio.")]
    [InlineData("loja", "   ", "nome inválido: não pode ser vazio.")]
    [InlineData("lo::ja", "caixa", "tenant inválido: '::'")]
    [InlineData("loja:", "caixa", "tenant inválido: '::'")]
    [InlineData("loja", ":caixa", "nome inválido: '::'")]
    [InlineData("loja", "#c1", "nome inválido: '#' no início")]
    [InlineData("loja", "cai\txa", "nome inválido: caracteres de controle")]
    public void TryCriar_recusa_com_o_motivo(string? tenant, string? nome, string inicio)
    {
        // A null tenant is reported as empty. A single colon at the tenant's end or at the name's
        // start is refused with the same '::' reason as a full separator.
        Assert.False(ChaveDestino.TryCriar(tenant, nome, out var chave, out var motivo));
        Assert.StartsWith(inicio, motivo);
        Assert.Equal(default, chave);
    }

    [Fact]
    public void TryCriar_aceita_64_caracteres_e_recusa_65()
    {
        // Here the 64-character limit is checked on the name and the 65-character rejection on the
        // tenant.
        Assert.True(ChaveDestino.TryCriar("t", new string('a', 64), out _, out _));
        Assert.False(ChaveDestino.TryCriar(new string('a', 65), "n", out _, out var motivo));
        Assert.Equal("tenant inválido: deve ter no máximo 64 caracteres.", motivo);
    }

    [Fact]
    public void Chave_de_conta_nunca_passa_pelo_TryCriar()
    {
        var chave = ChaveDestino.DeImpressora(7, 3);
        Assert.Equal("#c7::p3", chave.ToString());
        Assert.Equal(chave, chave.Normalizada());
    }
}
