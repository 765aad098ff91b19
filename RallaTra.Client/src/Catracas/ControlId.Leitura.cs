namespace RallaTra.Client.Catracas;

public sealed partial class ControlId {
    /// <summary>Campos em que cada rota de leitura da Control iD manda o código lido.</summary>
    private static readonly string[] CamposDoCodigo = ["qrcode_value", "card_value", "uhf_tag", "user_id"];

    /// <summary>
    /// Uma leitura no modo online: o Decisor resolve e a resposta diz à catraca se libera (evento 7,
    /// com a ação catra no sentido configurado) ou nega (evento 6).
    /// </summary>
    private async Task<object> LeituraAsync(Dictionary<string, string> campos) {
        var codigo = CamposDoCodigo.Select(c => campos.GetValueOrDefault(c)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        var portal = int.TryParse(campos.GetValueOrDefault("portal_id"), out var p) ? p : 1;
        var decisao = await _decisor.LeituraAsync(Config.Id, codigo, confirmaGiro: true);
        if (!decisao.Liberar) {
            return Negar(decisao.Mensagem, portal);
        }
        return new
            {
                result = new
                    {
                        @event = 7,
                        user_id = long.TryParse(campos.GetValueOrDefault("user_id"), out var u) ? u : 0,
                        user_name = decisao.Nome ?? "",
                        user_image = false,
                        portal_id = portal,
                        actions = new[] { new { action = "catra", parameters = "allow=" + Allow(Config.Sentido, Config.Invertida) } },
                        message = decisao.Mensagem,
                    },
            };
    }
}
