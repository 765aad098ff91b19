/*
 * Runs the device end to end against a fake turnstile HTTP server and the fake hub. The hub sends
 * turnstile configuration and credentials, and the device then configures the turnstile over HTTP.
 * Tests post reads to the device's local turnstile port and check three things: the replies, the
 * calls the turnstile received and the messages the hub received. CatracaDeTeste records every
 * request and answers each route with a minimal fixed body.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

/// <summary>Catraca Control iD de teste: guarda as chamadas e responde o mínimo de cada rota.</summary>
public sealed class CatracaDeTeste : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentQueue<(string Rota, string Corpo)> Chamadas { get; } = new();
    public int Porta { get; } = ServidorWs.PortaLivre();

    public CatracaDeTeste()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{Porta}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // The route is the path without its slashes, so "/login.fcgi" becomes
                // "login.fcgi".
                var rota = ctx.Request.Url!.AbsolutePath.Trim('/');
                var corpo = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                Chamadas.Enqueue((rota, corpo));
                // Login answers with a session only when the body contains the quoted text
                // "senha". The default password in Catracas produces that text and "errada" does
                // not, so a wrong password gets 401.
                var (status, resposta) = rota switch
                {
                    "login.fcgi" when corpo.Contains("\"senha\"") => (200, "{\"session\":\"s1\"}"),
                    "login.fcgi" => (401, "{}"),
                    "load_objects.fcgi" => (200, "{\"devices\":[]}"),
                    "create_objects.fcgi" => (200, "{\"ids\":[5]}"),
                    _ => (200, "{}")
                };
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(resposta));
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// An empty snippet matches any call to the route.
    /// </summary>
    public bool Recebeu(string rota, string trecho = "") => Chamadas.Any(c => c.Rota == rota && c.Corpo.Contains(trecho));
    public void Dispose() => _listener.Close();
}

public class ControlIdTests
{
    /// <summary>
    /// One turnstile pointing at the fake server, with Sentido "saida" and token "tk". The token is
    /// the path segment LerAsync posts under.
    /// </summary>
    private static CatracasMessage Catracas(CatracaDeTeste c, bool contingencia = false, string senha = "senha") => new()
    {
        Catracas = [new CatracaConfig { Id = 1, Nome = "Portaria", Fabricante = "controlid", Endereco = "127.0.0.1", Porta = c.Porta,
            Token = "tk", Usuario = "admin", Senha = senha, Contingencia = contingencia, Sentido = "saida" }]
    };

    private static async Task<JsonElement> LerAsync(Dispositivo d, string rota, object corpo)
    {
        using var http = new HttpClient();
        // Posts to the device's turnstile port the way the turnstile would. A reply wrapped in
        // "result" is unwrapped.
        var r = await http.PostAsJsonAsync($"http://127.0.0.1:{d.Settings.Dispositivo.PortaCatracas}/controlid/tk/{rota}", corpo);
        var json = await r.Content.ReadFromJsonAsync<JsonElement>();
        return json.TryGetProperty("result", out var result) ? result : json;
    }

    private static async Task<Dispositivo> ConectadoAsync()
    {
        var d = new Dispositivo();
        // Waiting for DEVICE_HELLO ensures the hub socket exists before the test sends through it.
        await d.Hub.EsperarAsync<DeviceHelloMessage>(MessageType.DEVICE_HELLO);
        return d;
    }

    [Fact]
    public async Task Configura_a_catraca_e_mostra_online_ou_o_erro_de_login()
    {
        using var catraca = new CatracaDeTeste();
        await using var d = await ConectadoAsync();
        await d.Hub.EnviarAsync(Catracas(catraca));

        // The device points the turnstile's notifications back at its own port under the token and
        // registers its local address as hostname.
        await Esperar.Ate(() => catraca.Recebeu("set_configuration.fcgi", "\"server_path\":\"controlid/tk/api/notifications\""));
        Assert.True(catraca.Recebeu("create_objects.fcgi", $"\"hostname\":\"http://127.0.0.1:{d.Settings.Dispositivo.PortaCatracas}/controlid/tk\""));
        await Esperar.Ate(() => catraca.Recebeu("destroy_objects.fcgi", "dravonix"));
        await Esperar.Ate(() => d.Hub.Recebidas.Any(j => j.Contains("CATRACAS_ESTADO") && j.Contains("\"online\":true")));
        Assert.True((await d.EstadoAsync()).GetProperty("catracas")[0].GetProperty("online").GetBoolean());

        await d.Hub.EnviarAsync(Catracas(catraca, senha: "errada"));
        // Resending the configuration with a wrong password makes the fake login answer 401, which
        // surfaces as this error in the session state.
        await Esperar.Ate(() => d.Sessao.Estado.Catracas.FirstOrDefault()?.Erro == "Usuário ou senha da catraca recusados.");
    }

    [Fact]
    public async Task Leitura_e_decidida_pela_lista_ou_pelo_servidor_e_os_eventos_vao_ao_hub_ate_a_confirmacao()
    {
        using var catraca = new CatracaDeTeste();
        await using var d = await ConectadoAsync();
        // The hub grants every query and acknowledges every event batch with its ids, which lets
        // the event queue empty.
        d.Hub.Responder = json => JsonHelper.GetMessageType(json) switch
        {
            MessageType.ACESSO_CONSULTA => new AcessoDecisaoMessage { ConsultaId = JsonHelper.Deserialize<AcessoConsultaMessage>(json)!.ConsultaId, Concedido = true },
            MessageType.ACESSO_EVENTO => new AcessoEventoOkMessage { EventoIds = JsonHelper.Deserialize<AcessoEventoMessage>(json)!.Eventos.Select(e => e.EventoId).ToList() },
            _ => null
        };
        await d.Hub.EnviarAsync(new CredenciaisMessage { CargaCheia = true, ContaId = 1, Versao = 1, Itens = [new() { Codigo = "ANA", Nome = "Ana", Usos = 1 }] });
        await d.Hub.EnviarAsync(Catracas(catraca));
        await Esperar.Ate(() => catraca.Recebeu("set_configuration.fcgi"));

        var local = await LerAsync(d, "new_qrcode.fcgi", new { qrcode_value = "ANA", portal_id = 2 });
        // ANA is in the local list, so no query is sent. portal_id is echoed, and the action is
        // anticlockwise because "saida" maps that way on a non-inverted turnstile.
        Assert.Equal((7, "Ana", 2), (local.GetProperty("event").GetInt32(), local.GetProperty("user_name").GetString(), local.GetProperty("portal_id").GetInt32()));
        Assert.Equal("allow=anticlockwise", local.GetProperty("actions")[0].GetProperty("parameters").GetString());
        // Reporting the turn closes the reservation and spends ANA's only use, so the next read of
        // ANA gets code 6 instead of 7.
        await LerAsync(d, "api/notifications/catra_event", new { @event = new { name = "EVENT_TURN_LEFT" } });
        Assert.Equal(6, (await LerAsync(d, "new_card.fcgi", new { card_value = "ANA" })).GetProperty("event").GetInt32());

        // 789 is unknown locally, so it becomes an ACESSO_CONSULTA, and the hub's grant yields
        // code 7.
        var online = await LerAsync(d, "new_card.fcgi", new { card_value = "789" });
        Assert.Equal(7, online.GetProperty("event").GetInt32());
        Assert.Equal("789", (await d.Hub.EsperarAsync<AcessoConsultaMessage>(MessageType.ACESSO_CONSULTA)).Codigo);

        await Esperar.Ate(() => d.Hub.Recebidas.Any(j => j.Contains("\"girou\":true") && j.Contains("ANA")));
        // Pendentes reaches zero only after the hub's acknowledgement confirms the events.
        await Esperar.Ate(() => d.Catracas.Fila.Pendentes == 0, 5000);
    }

    [Fact]
    public async Task Contingencia_grava_os_codigos_validos_na_catraca()
    {
        using var catraca = new CatracaDeTeste();
        await using var d = await ConectadoAsync();
        await d.Hub.EnviarAsync(new CredenciaisMessage { CargaCheia = true, ContaId = 1, Versao = 4,
            Itens = [new() { Codigo = "ANA", Nome = "Ana", Usos = 1 }, new() { Codigo = "USADO", Usos = 0 }] });
        await d.Hub.EnviarAsync(Catracas(catraca, contingencia: true));

        // Only ANA, which still has uses, is written: as user 1000000000, with her code linked to
        // that id. Offline mode is switched on as well.
        await Esperar.Ate(() => catraca.Recebeu("create_objects.fcgi", "\"qrcodes\""));
        Assert.True(catraca.Recebeu("create_objects.fcgi", "{\"objects\":\"users\",\"values\":[{\"id\":1000000000,\"name\":\"Ana\",\"registration\":\"dravonix\"}]}"));
        Assert.True(catraca.Recebeu("create_objects.fcgi", "\"values\":[{\"value\":\"ANA\",\"user_id\":1000000000}]"));
        Assert.True(catraca.Recebeu("set_configuration.fcgi", "\"offline\":\"1\""));
    }

    [Fact]
    public async Task Liberacao_remota_responde_ao_hub_e_catraca_retirada_para_de_escutar()
    {
        using var catraca = new CatracaDeTeste();
        await using var d = await ConectadoAsync();
        await d.Hub.EnviarAsync(Catracas(catraca));
        await Esperar.Ate(() => catraca.Recebeu("set_configuration.fcgi"));

        await d.Hub.EnviarAsync(new CatracaLiberarMessage { PedidoId = "p1", CatracaId = 1, Sentido = "entrada" });
        await d.Hub.EnviarAsync(new CatracaLiberarMessage { PedidoId = "p2", CatracaId = 9 });
        // Both replies are matched by PedidoId, so the test doesn't depend on which one arrives
        // first.
        var respostas = new[] { await d.Hub.EsperarAsync<CatracaLiberadaMessage>(MessageType.CATRACA_LIBERADA),
                                await d.Hub.EsperarAsync<CatracaLiberadaMessage>(MessageType.CATRACA_LIBERADA, n: 2) };
        Assert.True(respostas.Single(r => r.PedidoId == "p1").Ok);
        Assert.Equal("Catraca não está neste computador.", respostas.Single(r => r.PedidoId == "p2").Erro);
        // The release follows the requested entrada direction, which is clockwise on a
        // non-inverted turnstile, not the configured saida.
        Assert.True(catraca.Recebeu("execute_actions.fcgi", "allow=clockwise"));

        // An empty list removes the turnstile, and after that the device's turnstile port refuses
        // connections.
        await d.Hub.EnviarAsync(new CatracasMessage());
        await Esperar.Ate(() => d.Sessao.Estado.Catracas.Count == 0);
        var recusa = await Assert.ThrowsAsync<HttpRequestException>(() => LerAsync(d, "new_card.fcgi", new { card_value = "1" }));
        Assert.Equal(HttpRequestError.ConnectionError, recusa.HttpRequestError);
    }
}
