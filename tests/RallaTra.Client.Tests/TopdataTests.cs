/*
 * Tests the turnstile side of a device session through Dispositivo's hub and session. A facial
 * reader exchanges JSON over a WebSocket, and an Inner is driven through the easyinner command and
 * output files. Also covers the direction and 16-column display helpers of Topdata.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using RallaTra.Client.Catracas;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

public class TopdataTests
{
    /// <summary>
    /// Makes the hub answer every ACESSO_CONSULTA with a granted decision that echoes its
    /// ConsultaId; other messages get no reply.
    /// </summary>
    private static void ResponderConsultas(Dispositivo d) => d.Hub.Responder = json => JsonHelper.GetMessageType(json) == MessageType.ACESSO_CONSULTA
        ? new AcessoDecisaoMessage { ConsultaId = JsonHelper.Deserialize<AcessoConsultaMessage>(json)!.ConsultaId, Concedido = true }
        : null;

    [Fact]
    public async Task Leitor_facial_conecta_e_cada_registro_recente_e_decidido()
    {
        await using var d = new Dispositivo();
        await d.Hub.EsperarAsync<DeviceHelloMessage>(MessageType.DEVICE_HELLO);
        ResponderConsultas(d);
        // Credentials and the turnstile list go out before the reader connects, and the wait makes
        // sure the session knows turnstile 3 with serial SN1.
        await d.Hub.EnviarAsync(new CredenciaisMessage { CargaCheia = true, Versao = 1, Itens = [new() { Codigo = "FACE", Nome = "Bia", Usos = 1 }] });
        await d.Hub.EnviarAsync(new CatracasMessage { Catracas = [new() { Id = 3, Nome = "Facial", Fabricante = "topdata_facial", Endereco = "SN1" }] });
        await Esperar.Ate(() => d.Sessao.Estado.Catracas.Count == 1);

        using var leitor = new ClientWebSocket();
        await leitor.ConnectAsync(new Uri($"ws://127.0.0.1:{d.Settings.Dispositivo.PortaTopdataFacial}/pub/chat"), CancellationToken.None);
        // Sends msg when one is given, then reads one reply; passing null only reads the next
        // message the session sends.
        async Task<JsonObject> TrocarAsync(JsonObject? msg)
        {
            if (msg is not null) await leitor.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[8192];
            var r = await leitor.ReceiveAsync(buffer, CancellationToken.None);
            return (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count))!;
        }
        // Builds a sendlog record dated segundos before now, in the local-time text format the
        // reader sends.
        JsonObject Registro(string codigo, int segundos = 0) => new()
        {
            ["cmd"] = "sendlog", ["sn"] = "SN1",
            ["record"] = new JsonArray(new JsonObject { ["time"] = DateTime.Now.AddSeconds(-segundos).ToString("yyyy-MM-dd HH:mm:ss"), ["qrcode"] = codigo })
        };

        // Registering with sn SN1 returns result true, followed by a message with server_verify 1,
        // after which the turnstile shows online.
        Assert.True((bool)(await TrocarAsync(new JsonObject { ["cmd"] = "reg", ["sn"] = "SN1" }))["result"]!);
        Assert.Equal(1, (int)(await TrocarAsync(null))["server_verify"]!);
        await Esperar.Ate(() => d.Sessao.Estado.Catracas.Single().Online);

        // FACE is a loaded credential and comes back allowed with "Bem-vindo". NOVO is not loaded:
        // it is allowed after a consultation that reaches the hub with code NOVO.
        var local = await TrocarAsync(Registro("FACE"));
        Assert.Equal((true, "Bem-vindo"), ((bool)local["access"]!, (string?)local["message"]));
        Assert.True((bool)(await TrocarAsync(Registro("NOVO")))["access"]!);
        Assert.Equal("NOVO", (await d.Hub.EsperarAsync<AcessoConsultaMessage>(MessageType.ACESSO_CONSULTA)).Codigo);
        // A record 60 s old gets a reply without an access key.
        Assert.False((await TrocarAsync(Registro("FACE", 60))).ContainsKey("access"));

        // Closing the reader's output side marks the turnstile offline.
        await leitor.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        await Esperar.Ate(() => !d.Sessao.Estado.Catracas.Single().Online);
    }

    [Fact]
    public async Task Inner_pela_EasyInner_libera_no_sentido_fisico_informa_o_giro_e_nega()
    {
        var pasta = AppContext.BaseDirectory;
        // Each line appended to easyinner.in is a command, and the Inner's actions are read back
        // from easyinner.out. "conectar 1" is written before the session starts.
        File.WriteAllText(Path.Combine(pasta, "easyinner.in"), "conectar 1\n");
        File.WriteAllText(Path.Combine(pasta, "easyinner.out"), "");
        string Saida() => File.ReadAllText(Path.Combine(pasta, "easyinner.out"));
        void Comando(string linha) => File.AppendAllText(Path.Combine(pasta, "easyinner.in"), linha + "\n");

        await using var d = new Dispositivo();
        await d.Hub.EsperarAsync<DeviceHelloMessage>(MessageType.DEVICE_HELLO);
        d.Settings.Dispositivo.PortaTopdata = 3570;
        await d.Hub.EnviarAsync(new CredenciaisMessage { CargaCheia = true, Versao = 1, Itens = [new() { Codigo = "QR1", Nome = "Ana", Usos = 1 }] });
        // Sentido is entrada with Invertida true, so releases go out in the opposite physical
        // direction.
        await d.Hub.EnviarAsync(new CatracasMessage { Catracas = [new() { Id = 2, Nome = "Inner", Fabricante = "topdata", NumeroInner = 1, Sentido = "entrada", Invertida = true, Contingencia = true }] });

        await Esperar.Ate(() => d.Sessao.Estado.Catracas.SingleOrDefault()?.Online == true);
        await Esperar.Ate(() => Saida().Contains("inner 1 lista de acesso (1): QR1"));
        // A panel release for saida on the inverted turnstile comes out as "libera entrada", as
        // Fisico maps it.
        await d.Hub.EnviarAsync(new CatracaLiberarMessage { PedidoId = "painel", CatracaId = 2, Sentido = "saida" });
        Assert.True((await d.Hub.EsperarAsync<CatracaLiberadaMessage>(MessageType.CATRACA_LIBERADA)).Ok);
        Assert.Contains("inner 1 libera entrada", Saida());
        Comando("1 fim");

        // QR1 is valid for entrada, so it is released physically as saida, and the display shows
        // greeting and name in two 16-column lines.
        Comando("1 QR1");
        await Esperar.Ate(() => Saida().Contains("inner 1 libera saida"));
        Assert.Contains("inner 1 mensagem: Bem-vindo       Ana", Saida());
        // While that release is still pending, a panel request is answered with Ok false.
        await d.Hub.EnviarAsync(new CatracaLiberarMessage { PedidoId = "ocupada", CatracaId = 2 });
        Assert.False((await d.Hub.EsperarAsync<CatracaLiberadaMessage>(MessageType.CATRACA_LIBERADA, n: 2)).Ok);
        // The turn reports an ACESSO_EVENTO with code QR1 and girou true.
        Comando("1 giro");
        await Esperar.Ate(() => d.Hub.Recebidas.Any(j => j.Contains("ACESSO_EVENTO") && j.Contains("\"codigo\":\"QR1\"") && j.Contains("\"girou\":true")));

        // QR1 had one use, so the second read is denied with a long beep and "Ja utilizado".
        Comando("1 QR1");
        await Esperar.Ate(() => Saida().Contains("inner 1 bip longo"));
        Assert.Contains("inner 1 mensagem: Ja utilizado", Saida());
    }

    /// <summary>
    /// Only an inverted turnstile swaps entrada and saida; ambos stays as it is.
    /// </summary>
    [Theory]
    [InlineData("entrada", false, "entrada")]
    [InlineData("entrada", true, "saida")]
    [InlineData("saida", true, "entrada")]
    [InlineData("ambos", true, "ambos")]
    public void Fisico_troca_entrada_e_saida_na_catraca_invertida(string sentido, bool invertida, string fisico)
        => Assert.Equal(fisico, Topdata.Fisico(sentido, invertida));

    /// <summary>
    /// Text is trimmed, and text up to 16 characters stays unpadded. "Bem-vindo! Restam 3" has 19
    /// characters, so it breaks at the space into two lines padded to 16 each. A 20-character word
    /// without spaces stays whole, padded to 32. Null gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(" Bem-vindo ", "Bem-vindo")]
    [InlineData("Bem-vindo! Restam 3", "Bem-vindo!      Restam 3        ")]
    [InlineData("ABCDEFGHIJKLMNOPQRST", "ABCDEFGHIJKLMNOPQRST            ")]
    [InlineData(null, "")]
    public void Display_quebra_em_duas_linhas_de_16(string? texto, string visor)
        => Assert.Equal(visor, Topdata.Display(texto));
}
