/*
 * Drives ProcessadorJobs with a scripted driver against a local WebSocket hub. AdmitirAsync
 * accepts a job before ProcessarAsync prints it, and the outcome reaches the hub as an ACK or a
 * NACK. Retries, copies and the choice between the job's mode and the default are checked through
 * the calls the driver records.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Config;
using RallaTra.Client.Printing;
using RallaTra.Client.Services;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

public class ProcessadorJobsTests
{
    /// <summary>Driver de teste: falha nas chamadas indicadas e guarda o que recebeu.</summary>
    private sealed class DriverFalho(params int[] falhas) : IPrinterDriver
    {
        /// <summary>
        /// Calls are counted from 1 as they arrive, so falhas lists the call numbers that fail.
        /// </summary>
        public List<(string Conteudo, PrintMode Modo)> Chamadas { get; } = [];
        public string Nome => "falho";
        public Task<PrintResult> PrintAsync(string content, PrintMode mode, string jobId, CancellationToken ct = default)
        {
            Chamadas.Add((content, mode));
            return Task.FromResult(falhas.Contains(Chamadas.Count) ? PrintResult.Fail("travou") : PrintResult.Ok(Nome));
        }
        public void Dispose() { }
    }

    /// <summary>
    /// Waits until the connection reports connected so that ACK and NACK messages sent during
    /// processing reach the hub. The caller disposes the hub and the folder.
    /// </summary>
    private static async Task<(ProcessadorJobs, ServidorWs, PastaTemp)> MontarAsync(int tentativas = 3)
    {
        var pasta = new PastaTemp();
        var hub = new ServidorWs();
        var ws = Log.Conexao(hub.Url);
        await ws.StartAsync(CancellationToken.None);
        await Esperar.Ate(() => ws.IsConnected);
        var ledger = new JobLedger(pasta["l.json"], 24, NullLogger<JobLedger>.Instance);
        var resiliencia = new ResilienciaSettings { LocalRetryAttempts = tentativas, LocalRetryDelayMs = 1 };
        return (new ProcessadorJobs(ledger, resiliencia, ws, "t", NullLogger.Instance), hub, pasta);
    }

    private static PrintJob Job(string id, string? modo = null, int copias = 1) => new()
    {
        JobId = id, PrintMode = modo, Copies = copias,
        DataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("olá"))
    };

    [Fact]
    public async Task Tenta_de_novo_ate_imprimir_e_usa_o_modo_do_job_ou_o_padrao()
    {
        var (p, hub, pasta) = await MontarAsync();
        await using var _ = hub; using var __ = pasta;
        var driver = new DriverFalho(1);

        Assert.True(await p.AdmitirAsync(Job("a")));
        // Call 1 fails and the retry succeeds, giving two calls. In Text mode the driver gets the
        // decoded text "olá".
        await p.ProcessarAsync(Job("a"), driver, "text", CancellationToken.None);
        Assert.Equal("a", (await hub.EsperarAsync<AckMessage>(MessageType.ACK)).JobId);
        Assert.Equal([("olá", PrintMode.Text), ("olá", PrintMode.Text)], driver.Chamadas);

        await p.AdmitirAsync(Job("b", "escpos"));
        // The job's mode "escpos" overrides the default "text", and the driver receives the Base64
        // string unchanged.
        await p.ProcessarAsync(Job("b", "escpos"), driver, "text", CancellationToken.None);
        Assert.Equal(PrintMode.EscPos, driver.Chamadas[^1].Modo);
        Assert.Equal(Job("b").DataBase64, driver.Chamadas[^1].Conteudo);
    }

    [Fact]
    public async Task Copia_que_falha_em_todas_as_tentativas_para_as_demais_e_da_nack()
    {
        var (p, hub, pasta) = await MontarAsync(tentativas: 2);
        await using var _ = hub; using var __ = pasta;
        var driver = new DriverFalho(2, 3);

        await p.AdmitirAsync(Job("c", copias: 3));
        // With two attempts per copy and calls 2 and 3 failing, copy 1 prints, copy 2 fails twice,
        // and copy 3 is never tried. That makes three calls and a NACK carrying the driver's
        // message. The empty default mode falls back to Tags.
        await p.ProcessarAsync(Job("c", copias: 3), driver, "", CancellationToken.None);

        Assert.Equal("travou", (await hub.EsperarAsync<NackMessage>(MessageType.NACK)).Reason);
        Assert.Equal(3, driver.Chamadas.Count);
        Assert.Equal(PrintMode.Tags, driver.Chamadas[0].Modo);
    }

    [Fact]
    public async Task Sem_tentativas_locais_nada_e_impresso_e_o_job_e_nackado()
    {
        var (p, hub, pasta) = await MontarAsync(tentativas: 0);
        await using var _ = hub; using var __ = pasta;
        var driver = new DriverFalho();

        await p.AdmitirAsync(Job("d"));
        await p.ProcessarAsync(Job("d"), driver, "tags", CancellationToken.None);

        // Zero attempts means the driver is never called, and the NACK reason is "não tentado".
        Assert.Equal("não tentado", (await hub.EsperarAsync<NackMessage>(MessageType.NACK)).Reason);
        Assert.Empty(driver.Chamadas);
    }

    [Fact]
    public async Task Admissao_recusa_o_que_ja_esta_em_curso()
    {
        var (p, hub, pasta) = await MontarAsync();
        await using var _ = hub; using var __ = pasta;
        Assert.True(await p.AdmitirAsync(Job("e")));
        // A second admission of a job already in progress is refused without sending an ACK or a
        // NACK.
        Assert.False(await p.AdmitirAsync(Job("e")));
        Assert.Equal(0, hub.Contar(MessageType.ACK) + hub.Contar(MessageType.NACK));
    }

    /// <summary>
    /// Matching ignores case, and any unknown name falls back to Tags.
    /// </summary>
    [Theory]
    [InlineData("ESCPOS", PrintMode.EscPos)]
    [InlineData("hex", PrintMode.Hex)]
    [InlineData("text", PrintMode.Text)]
    [InlineData("pdf", PrintMode.Pdf)]
    [InlineData("teste", PrintMode.Teste)]
    [InlineData("qualquer", PrintMode.Tags)]
    public void ParsePrintMode_le_o_nome_sem_caixa_e_cai_em_tags(string nome, PrintMode modo)
        => Assert.Equal(modo, ProcessadorJobs.ParsePrintMode(nome));
}
