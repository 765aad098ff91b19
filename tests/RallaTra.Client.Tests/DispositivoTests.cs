/*
 * Assembles the device mode in process against the fake hub and a temp folder: the session, the
 * turnstile manager and the local state API. The tests cover the hello and status flow, print job
 * routing, the local API, printer discovery, secret persistence and how the update URL is derived.
 * Dispositivo gives every listener its own free port. It replaces printer discovery with the names
 * passed to its constructor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Catracas;
using RallaTra.Client.Config;
using RallaTra.Client.Services;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

/// <summary>Modo dispositivo como o TerminalManager o monta: sessão, gerenciador de catracas e API local.</summary>
public sealed class Dispositivo : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    public PastaTemp Pasta { get; } = new();
    public ServidorWs Hub { get; } = new();
    public AppSettings Settings { get; } = new();
    public DispositivoSession Sessao { get; }
    public GerenciadorCatracas Catracas { get; }
    public HttpClient Api { get; }

    public Dispositivo(params string[] impressoras)
    {
        Settings.Server.WebSocketUrl = Hub.Url;
        Settings.Resiliencia.LocalRetryAttempts = 1;
        Settings.Dispositivo.PortaEstadoLocal = ServidorWs.PortaLivre();
        Settings.Dispositivo.PortaCatracas = ServidorWs.PortaLivre();
        Settings.Dispositivo.PortaTopdataFacial = ServidorWs.PortaLivre();
        Settings.Dispositivo.HostCatracas = "127.0.0.1";
        Settings.Dispositivo.PrazoOnlineMs = 2000;
        // The connection id is the machine name, which is why the heartbeat acknowledgement below
        // carries it as SessionId.
        var conexao = Log.Conexao(Hub.Url, Environment.MachineName);
        var ledger = new JobLedger(JobLedger.CaminhoPara(Pasta.Caminho, Settings.Resiliencia.LedgerPath, "dispositivo"), 24, NullLogger<JobLedger>.Instance);
        var atualizador = new Atualizador(Settings, NullLogger<Atualizador>.Instance);
        Catracas = new GerenciadorCatracas(Settings.Dispositivo, conexao, Pasta.Caminho, Log.Fabrica);
        // The secret comes from dispositivo.json in the temp folder, and the printer source
        // returns the constructor's names, so tests control what discovery sees.
        Sessao = new DispositivoSession(Settings, conexao, ledger,
            DispositivoSession.CarregarOuCriarSegredo(Pasta["dispositivo.json"]), Log.Fabrica, () => impressoras, atualizador, Catracas);
        var api = new ApiLocal(Sessao, atualizador, Settings.Dispositivo.PortaEstadoLocal, NullLogger<ApiLocal>.Instance);
        Api = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Settings.Dispositivo.PortaEstadoLocal}") };
        // The local API answers 403 to requests without this header.
        Api.DefaultRequestHeaders.Add(ApiLocal.Header, "1");
        // The local API and the turnstile manager start only after Sessao.StartAsync completes.
        // All three use _cts, which DisposeAsync cancels.
        _ = Sessao.StartAsync(_cts.Token).ContinueWith(_ => Task.WhenAll(api.ExecutarAsync(_cts.Token), Catracas.ExecutarAsync(_cts.Token)));
    }

    public async Task<JsonElement> EstadoAsync() => await Api.GetFromJsonAsync<JsonElement>("/estado");

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the background loops before the session, the manager, the hub and
        // the folder are released.
        _cts.Cancel();
        await Sessao.DisposeAsync();
        await Catracas.DisposeAsync();
        await Hub.DisposeAsync();
        Pasta.Dispose();
    }
}

public class DispositivoTests
{
    [Fact]
    public async Task Hello_leva_o_segredo_e_as_impressoras_e_o_estado_segue_DEVICE_OK_e_ERROR()
    {
        await using var d = new Dispositivo("Térmica", "Microsoft Print to PDF");
        var hello = await d.Hub.EsperarAsync<DeviceHelloMessage>(MessageType.DEVICE_HELLO);
        // The hello carries the stored secret and the machine name. Credential version and account
        // are 0 because no credentials were loaded, and the virtual PDF printer is left out of the
        // list.
        Assert.Equal(JsonHelper.LerArquivo<JsonElement>(d.Pasta["dispositivo.json"]).GetProperty("segredo").GetString(), hello.Segredo);
        Assert.Equal((Environment.MachineName, 0L, 0L), (hello.Maquina, hello.CredenciaisVersao, hello.CredenciaisConta));
        Assert.Equal("RAW:Térmica", hello.Impressoras.Single().Porta);

        // A pending DeviceOk exposes its link code on /estado, and an ErrorMessage's Detail then
        // appears as erro.
        await d.Hub.EnviarAsync(new DeviceOkMessage { Pendente = true, CodigoVinculo = "ABC123" });
        await Esperar.Ate(async () => (await d.EstadoAsync()).GetProperty("codigo_vinculo").GetString() == "ABC123", 5000);

        await d.Hub.EnviarAsync(new ErrorMessage { Code = "X", Detail = "conta suspensa" });
        await Esperar.Ate(async () => (await d.EstadoAsync()).GetProperty("erro").GetString() == "conta suspensa", 5000);

        // A non-pending DeviceOk with an account clears the error and the pending flag and lists
        // the linked printer.
        await d.Hub.EnviarAsync(new DeviceOkMessage { Conta = "Loja", Computador = "PC1", Impressoras = [new() { Nome = "Térmica", Porta = "RAW:Térmica" }] });
        await Esperar.Ate(async () => (await d.EstadoAsync()).GetProperty("conta").GetString() == "Loja", 5000);
        var estado = await d.EstadoAsync();
        Assert.Equal(JsonValueKind.Null, estado.GetProperty("erro").ValueKind);
        Assert.False(estado.GetProperty("pendente").GetBoolean());
        Assert.Equal(("PC1", 1), (estado.GetProperty("computador").GetString(), estado.GetProperty("vinculadas").GetArrayLength()));
        Assert.Equal("Térmica", estado.GetProperty("impressoras")[0].GetProperty("nome").GetString());

        await d.Hub.EnviarAsync(new HeartbeatMessage());
        Assert.Equal(Environment.MachineName, (await d.Hub.EsperarAsync<HbAckMessage>(MessageType.HB_ACK)).SessionId);
    }

    [Fact]
    public async Task Job_de_porta_desconhecida_e_nackado_e_o_da_porta_descoberta_vai_ao_driver_dela()
    {
        await using var d = new Dispositivo("Térmica");
        await d.Hub.EsperarAsync<DeviceHelloMessage>(MessageType.DEVICE_HELLO);

        // A job for a port that is not among the discovered printers is refused with a NACK and
        // reaches no driver.
        await d.Hub.EnviarAsync(new PrintJob { JobId = "fora", Porta = "RAW:Outra", DataBase64 = "eA==" });
        Assert.Equal("Impressora 'RAW:Outra' não está instalada neste computador.", (await d.Hub.EsperarAsync<NackMessage>(MessageType.NACK)).Reason);

        // A porta RAW: é o spooler do Windows: fora dele o driver da porta responde que não há spooler.
        await d.Hub.EnviarAsync(new PrintJob { JobId = "dentro", Porta = "raw:térmica", DataBase64 = "eA==" });
        // n: 2 is used because the first NACK is already in the hub's list. "raw:térmica" matches
        // the discovered "RAW:Térmica" regardless of case, so this NACK comes from the port's
        // driver, not from the lookup.
        var nack = await d.Hub.EsperarAsync<NackMessage>(MessageType.NACK, n: 2);
        Assert.Equal("dentro", nack.JobId);
        Assert.DoesNotContain("não está instalada", nack.Reason);
        if (!OperatingSystem.IsWindows())
            Assert.StartsWith("RAW: usa o spooler do Windows", nack.Reason);
    }

    [Fact]
    public async Task Api_local_exige_o_header_e_responde_teste_atualizar_e_404()
    {
        await using var d = new Dispositivo();
        await d.Hub.EsperarAsync<DeviceHelloMessage>(MessageType.DEVICE_HELLO);
        using var semHeader = new HttpClient();

        // Without the header the API answers 403. An unknown path and a POST to the GET-only
        // /estado both get 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await semHeader.GetAsync(d.Api.BaseAddress + "estado")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await d.Api.GetAsync("/outra")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await d.Api.PostAsync("/estado", null)).StatusCode);

        // Printing a test page to an unknown port answers 422, with ok false and the reason.
        var teste = await d.Api.PostAsync("/teste?porta=RAW:Nada", null);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, teste.StatusCode);
        var corpo = await teste.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(corpo.GetProperty("ok").GetBoolean());
        Assert.Equal("Impressora 'RAW:Nada' não encontrada neste computador.", corpo.GetProperty("erro").GetString());

        var atualizar = await (await d.Api.PostAsync("/atualizar", null)).Content.ReadFromJsonAsync<JsonElement>();
        // When the program is not installed, the update endpoint only explains that it cannot run.
        Assert.Contains("só funciona no RallaTra instalado", atualizar.GetProperty("mensagem").GetString());
    }

    [Fact]
    public async Task Descobrir_ignora_as_virtuais_e_ordena_pelo_nome()
    {
        await using var d = new Dispositivo("zebra", "Microsoft XPS Document Writer", "OneNote (Desktop)", "Fax", "Adobe PDF", "Bematech");
        // Virtual printers are dropped and the rest are sorted by name, so Bematech comes before
        // zebra.
        Assert.Equal(["RAW:Bematech", "RAW:zebra"], d.Sessao.Descobrir().Select(i => i.Porta));
    }

    [Fact]
    public void Segredo_e_mantido_com_32_caracteres_ou_mais_e_trocado_se_curto_ou_ilegivel()
    {
        using var pasta = new PastaTemp();
        // The file sits in a subfolder that does not exist yet, so creating the secret also
        // creates the folder.
        var arquivo = pasta["sub/dispositivo.json"];
        var criado = DispositivoSession.CarregarOuCriarSegredo(arquivo);
        // A new secret has 43 characters and is saved, so the next call returns the same one.
        Assert.Equal(43, criado.Length);
        Assert.Equal(criado, DispositivoSession.CarregarOuCriarSegredo(arquivo));

        // A stored secret of exactly 32 characters is kept. One of 31 characters, or a file that
        // is not JSON, is replaced by a new secret, which is saved too.
        File.WriteAllText(arquivo, "{\"segredo\":\"" + new string('a', 32) + "\"}");
        Assert.Equal(new string('a', 32), DispositivoSession.CarregarOuCriarSegredo(arquivo));

        File.WriteAllText(arquivo, "{\"segredo\":\"" + new string('a', 31) + "\"}");
        var novo = DispositivoSession.CarregarOuCriarSegredo(arquivo);
        Assert.NotEqual(new string('a', 31), novo);
        Assert.Equal(novo, DispositivoSession.CarregarOuCriarSegredo(arquivo));

        File.WriteAllText(arquivo, "lixo");
        Assert.NotEqual(novo, DispositivoSession.CarregarOuCriarSegredo(arquivo));
    }

    [Theory]
    [InlineData("wss://hub.exemplo:8443/clients", "https://hub.exemplo:8443/atualizacao/")]
    [InlineData("ws://localhost:8080/clients", null)]
    [InlineData("http://localhost:8080/clients", null)]
    [InlineData("não é url", null)]
    public void UrlDeAtualizacao_usa_o_mesmo_host_e_porta_da_conexao_so_por_https(string ws, string? esperado)
        => Assert.Equal(esperado, Atualizador.UrlDeAtualizacao(ws)?.ToString());
}
