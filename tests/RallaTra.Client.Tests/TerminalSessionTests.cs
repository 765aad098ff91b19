/*
 * Runs a whole TerminalSession against a local WebSocket hub with a printer writing to a FILE:
 * port. Checks registration on each connection, heartbeat replies, the reconnect delay, retrying a
 * hub that is down, copies and duplicate jobs. Also covers NACK reasons and what happens to
 * entries left in the ledger by an earlier run.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Config;
using RallaTra.Client.Infrastructure;
using RallaTra.Client.Printing;
using RallaTra.Client.Services;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

/// <summary>O modo terminal como o TerminalManager monta cada sessão: conexão, driver e ledger próprios.</summary>
public class TerminalSessionTests
{
    /// <summary>
    /// Two local attempts with a 1 ms delay keep failing jobs quick. The ledger path comes from
    /// CaminhoPara under the temporary folder, so each test works on its own file.
    /// </summary>
    private static TerminalSession Montar(ServidorWs hub, PastaTemp pasta, string porta, bool reimprimir = false)
    {
        var settings = new AppSettings();
        settings.Resiliencia.LocalRetryAttempts = 2;
        settings.Resiliencia.LocalRetryDelayMs = 1;
        settings.Resiliencia.ReprintOnCrash = reimprimir;
        var config = new TerminalConfig
        {
            Tenant = "loja", Nome = "caixa", TerminalId = "loja::caixa", Chave = "k",
            Impressoras = [new ImpressoraConfig { Nome = "P", Driver = "escpos", PrintMode = "text", Config = { Porta = porta } }]
        };
        var ledger = new JobLedger(JobLedger.CaminhoPara(pasta.Caminho, settings.Resiliencia.LedgerPath, config.TerminalId),
            24, NullLogger<JobLedger>.Instance);
        return new TerminalSession(config, settings, Log.Conexao(hub.Url, config.TerminalId),
            PrinterDriverFactory.Criar(config.Impressoras[0], Log.Fabrica), ledger, NullLogger<TerminalSession>.Instance);
    }

    private static PrintJob Job(string id, string texto) =>
        new() { JobId = id, DataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)) };

    /// <summary>
    /// Writes entries at the path Montar's ledger uses for loja::caixa with the default LedgerPath,
    /// so the session finds them when it starts.
    /// </summary>
    private static void GravarLedger(PastaTemp pasta, params JobLedgerEntry[] entradas)
        => JsonHelper.SalvarArquivo(JobLedger.CaminhoPara(pasta.Caminho, new ResilienciaSettings().LedgerPath, "loja::caixa"), entradas.ToList());

    [Fact]
    public async Task Registra_a_cada_conexao_responde_o_heartbeat_e_reconecta_depois_da_espera_base()
    {
        using var pasta = new PastaTemp();
        await using var hub = new ServidorWs();
        await using var sessao = Montar(hub, pasta, "FILE:" + pasta["p.bin"]);
        await sessao.StartAsync(CancellationToken.None);

        // The registration carries tenant, name and key, and the HB_ACK answers the heartbeat with
        // the terminal id as SessionId.
        var reg = await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION);
        Assert.Equal(("loja", "caixa", "k"), (reg.Tenant, reg.Nome, reg.Chave));
        await hub.EnviarAsync(new HeartbeatMessage());
        Assert.Equal("loja::caixa", (await hub.EsperarAsync<HbAckMessage>(MessageType.HB_ACK)).SessionId);

        // After DerrubarAsync the second registration may only come after at least 0.9 s, which
        // checks the 1 s base wait with some slack.
        var queda = Stopwatch.StartNew();
        await hub.DerrubarAsync();
        await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION, n: 2);
        Assert.True(queda.Elapsed >= TimeSpan.FromSeconds(0.9), $"reconectou em {queda.Elapsed}, sem a espera base de 1 s");
    }

    /// <summary>Conta as tentativas de conexão pelo log.</summary>
    private sealed class Tentativas : ILogger<WebSocketConnection>
    {
        /// <summary>
        /// A public field so that Interlocked can increment it while the connection logs from its
        /// own task.
        /// </summary>
        public int Total;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel l, EventId e, TState s, Exception? ex, Func<TState, Exception?, string> f)
        {
            // Only messages starting with "Conectando" count, one per connection attempt.
            if (f(s, ex).StartsWith("Conectando")) Interlocked.Increment(ref Total);
        }
    }

    [Fact]
    public async Task Hub_fora_do_ar_segue_tentando_depois_de_trinta_e_uma_falhas()
    {
        // Base 2 s e teto 0: as tentativas seguem sem espera, e a 31ª dobraria 2 s para além do int.
        var log = new Tentativas();
        // PortaLivre gives a port with nothing listening, so every attempt fails.
        using var conexao = new WebSocketConnection($"ws://127.0.0.1:{ServidorWs.PortaLivre()}/clients/", "t", 2, 0, log);
        await conexao.StartAsync(CancellationToken.None);
        // More than 40 attempts shows the loop keeps going past the 31st failure.
        await Esperar.Ate(() => log.Total > 40);
    }

    [Fact]
    public async Task Job_sai_na_impressora_com_as_copias_e_a_duplicata_e_reackada_sem_imprimir()
    {
        using var pasta = new PastaTemp();
        File.WriteAllBytes(pasta["p.bin"], []);
        await using var hub = new ServidorWs();
        await using var sessao = Montar(hub, pasta, "FILE:" + pasta["p.bin"]);
        await sessao.StartAsync(CancellationToken.None);
        await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION);

        var job = Job("j1", "oi");
        job.Copies = 2;
        await hub.EnviarAsync(job);
        Assert.Equal("j1", (await hub.EsperarAsync<AckMessage>(MessageType.ACK)).JobId);
        var impresso = File.ReadAllBytes(pasta["p.bin"]);
        // Splitting on "oi\n" gives one more part than there are occurrences, so two copies give
        // three parts.
        Assert.Equal(2, Encoding.ASCII.GetString(impresso).Split("oi\n").Length - 1);

        await hub.EnviarAsync(job);
        await hub.EsperarAsync<AckMessage>(MessageType.ACK, n: 2);
        // The duplicate is acked again, but the file length is unchanged, so it was not printed a
        // second time.
        Assert.Equal(impresso.Length, File.ReadAllBytes(pasta["p.bin"]).Length);
    }

    [Fact]
    public async Task Base64_invalido_e_impressora_que_continua_falhando_recebem_nack_com_o_motivo()
    {
        using var pasta = new PastaTemp();
        await using var hub = new ServidorWs();
        await using var sessao = Montar(hub, pasta, "FILE:" + pasta["nao-existe.bin"]);
        await sessao.StartAsync(CancellationToken.None);
        await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION);

        await hub.EnviarAsync(new PrintJob { JobId = "ruim", DataBase64 = "@@" });
        // "@@" fails Base64 decoding for the printer's text mode, and the NACK gives that reason.
        Assert.StartsWith("data_base64 inválido para modo 'Text'", (await hub.EsperarAsync<NackMessage>(MessageType.NACK)).Reason);

        // The FILE: port points at a file that does not exist, so printing fails on both local
        // attempts.
        await hub.EnviarAsync(Job("sem-papel", "x"));
        // The NACK names the missing path and the terminal, and the ledger records Failed with 2
        // attempts, matching LocalRetryAttempts.
        var nack = await hub.EsperarAsync<NackMessage>(MessageType.NACK, n: 2);
        Assert.Equal(("sem-papel", "loja::caixa"), (nack.JobId, nack.TerminalId));
        Assert.Contains("nao-existe.bin", nack.Reason);
        var ledger = JsonHelper.LerArquivo<List<JobLedgerEntry>>(JobLedger.CaminhoPara(pasta.Caminho, "data/job_ledger.json", "loja::caixa"))!;
        Assert.Equal((JobLedgerStatus.Failed, 2), ledger.Where(e => e.JobId == "sem-papel").Select(e => (e.Status, e.Attempts)).Single());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Job_interrompido_por_queda_e_nackado_ou_reimpresso_com_ReprintOnCrash(bool reimprimir)
    {
        using var pasta = new PastaTemp();
        File.WriteAllBytes(pasta["p.bin"], []);
        // An entry left in Printing stands for a print cut short by a crash; loading the ledger
        // marks it interrupted.
        GravarLedger(pasta, new JobLedgerEntry { JobId = "queda", Status = JobLedgerStatus.Printing });
        await using var hub = new ServidorWs();
        await using var sessao = Montar(hub, pasta, "FILE:" + pasta["p.bin"], reimprimir);
        await sessao.StartAsync(CancellationToken.None);
        await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION);

        await hub.EnviarAsync(Job("queda", "de novo"));
        // With ReprintOnCrash the job prints and is acked. Without it the job is nacked as
        // interrupted and the port file stays empty.
        if (reimprimir)
        {
            await hub.EsperarAsync<AckMessage>(MessageType.ACK);
            Assert.Contains("de novo", File.ReadAllText(pasta["p.bin"]));
        }
        else
        {
            Assert.Contains("interrompida", (await hub.EsperarAsync<NackMessage>(MessageType.NACK)).Reason);
            Assert.Empty(File.ReadAllBytes(pasta["p.bin"]));
        }
    }

    [Fact]
    public async Task Ack_pendente_e_reenviado_ao_conectar()
    {
        using var pasta = new PastaTemp();
        GravarLedger(pasta, new JobLedgerEntry { JobId = "impresso", Status = JobLedgerStatus.Printed, Printed = true });
        await using var hub = new ServidorWs();
        await using var sessao = Montar(hub, pasta, "FILE:" + pasta["p.bin"]);
        await sessao.StartAsync(CancellationToken.None);

        // A Printed but unacked entry is acked as soon as the first connection is up.
        Assert.Equal("impresso", (await hub.EsperarAsync<AckMessage>(MessageType.ACK)).JobId);
        await hub.DerrubarAsync();
        await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION, n: 2);
        // The wait leaves time for a second ACK after the reconnect. The count stays 1 because an
        // acked job is not sent again.
        await Task.Delay(200);
        Assert.Equal(1, hub.Contar(MessageType.ACK));
    }
}
