using System.Linq;

namespace RallaTra.Shared.Models;

/// <summary>
/// Identidade de um destino do hub: <c>Tenant::Nome</c>.
/// Esta é a chave única da topologia e do roteamento.
/// </summary>
public readonly record struct ChaveDestino(string Tenant, string Nome)
{
    /// <summary>
    /// Separador da identidade que circula no fio: <c>::</c>, sem espaços.
    /// Não pode aparecer em tenant nem em nome.
    /// </summary>
    public const string Separador = "::";

    /// <summary>Maior comprimento aceito por tenant ou nome de destino.</summary>
    public const int MaxComponentesLength = 64;

    /// <summary>
    /// Primeiro caractere reservado aos destinos de conta. Tenant ou nome que comecem
    /// por ele são recusados para impedir uma chave igual a um destino de conta.
    /// </summary>
    public const char PrefixoReservado = '#';

    /// <summary>
    /// Tenant do destino de uma conta: <c>{'#'}c&lt;contaId&gt;</c>.
    /// </summary>
    public static string TenantDaConta(long contaId) => $"{PrefixoReservado}c{contaId}";

    /// <summary>
    /// Chave de uma impressora específica: tenant da conta + <c>p&lt;impressoraId&gt;</c>.
    /// </summary>
    public static ChaveDestino DeImpressora(long contaId, long impressoraId) =>
        new(TenantDaConta(contaId), $"p{impressoraId}");

    /// <summary>
    /// The tenant cannot contain "::", so the first "::" marks where the tenant ends, e.g.
    /// ("loja","caixa1") becomes "loja::caixa1". Keys built outside TryCriar are not checked,
    /// however.
    /// </summary>
    public override string ToString() => Tenant + Separador + Nome;

    /// <summary>
    /// A chave com as pontas aparadas; se não for válida, a própria chave.
    /// </summary>
    public ChaveDestino Normalizada()
        => TryCriar(Tenant, Nome, out var destino, out _) ? destino : this;

    /// <summary>
    /// Cria a chave na fronteira de entrada. Não aceita valores vazios, o separador
    /// em um campo, o prefixo reservado, caracteres de controle ou campos longos demais.
    /// </summary>
    public static bool TryCriar(string? tenant, string? nome,
                                out ChaveDestino destino, out string motivo)
    {
        // The out parameter must be assigned before the early returns, so it is set to default
        // first.
        destino = default;

        // The tenant is checked before the name, so when both are invalid only the tenant reason
        // is reported.
        if (!TryNormalizarComponente(tenant, out var tenantNormalizado, out var erroTenant))
        {
            motivo = $"tenant inválido: {erroTenant}";
            return false;
        }

        if (!TryNormalizarComponente(nome, out var nomeNormalizado, out var erroNome))
        {
            motivo = $"nome inválido: {erroNome}";
            return false;
        }

        // Both parts are stored already trimmed; " a " and "a" produce the same key.
        destino = new ChaveDestino(tenantNormalizado, nomeNormalizado);
        motivo = string.Empty;
        return true;
    }

    private static bool TryNormalizarComponente(string? valor, out string normalizado, out string motivo)
    {
        // Null becomes an empty string so that it fails the emptiness check instead of throwing.
        normalizado = valor?.Trim() ?? string.Empty;

        if (normalizado.Length == 0)
        {
            motivo = "não pode ser vazio.";
            return false;
        }

        // This check runs after trimming, so a separator hidden by outer spaces is still found. A
        // ':' at either end would join with the separator ("a:" + "::" + "b" = "a" + "::" + ":b").
        if (normalizado.Contains(Separador) || normalizado.StartsWith(':') || normalizado.EndsWith(':'))
        {
            motivo = "'::' é o separador da identidade — não pode aparecer em tenant/nome, nem ':' nas pontas.";
            return false;
        }

        // The first character can be read safely because the emptiness check above already
        // returned for length 0. Account keys built by TenantDaConta therefore never pass
        // TryCriar.
        if (normalizado[0] == PrefixoReservado)
        {
            motivo = $"'{PrefixoReservado}' no início é reservado aos destinos de conta.";
            return false;
        }

        if (normalizado.Any(char.IsControl))
        {
            motivo = "caracteres de controle não são permitidos.";
            return false;
        }

        // The length is measured after trimming and in UTF-16 chars: 64 letters pass, 65 fail.
        if (normalizado.Length > MaxComponentesLength)
        {
            motivo = $"deve ter no máximo {MaxComponentesLength} caracteres.";
            return false;
        }

        motivo = string.Empty;
        return true;
    }
}
