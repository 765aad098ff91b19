/*
 * Checks the decision JobLedger gives as a job moves through received, printing, failed, printed
 * and acked. Also covers the restart pass LoadAsync makes over a saved ledger file, and the
 * per-terminal file name from CaminhoPara.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Services;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

public class JobLedgerTests
{
    /// <summary>
    /// The 24 is an age limit in hours: an entry received 25 hours earlier is dropped on load.
    /// </summary>
    private static JobLedger Novo(string arquivo) => new(arquivo, 24, NullLogger<JobLedger>.Instance);

    [Fact]
    public async Task Avaliar_decide_pelo_caminho_de_vida_do_job()
    {
        using var pasta = new PastaTemp();
        var ledger = Novo(pasta["l.json"]);
        // An unknown job is printed and a received or printing one is ignored. After a failure it
        // may print again, and once printed it is only acked, even after the ack itself.
        Assert.Equal(DecisaoJob.Imprimir, ledger.Avaliar("a"));

        await ledger.RecordReceivedAsync(new PrintJob { JobId = "a" });
        Assert.Equal(DecisaoJob.Ignorar, ledger.Avaliar("a"));
        await ledger.MarkPrintingAsync("a");
        Assert.Equal(DecisaoJob.Ignorar, ledger.Avaliar("a"));
        await ledger.MarkFailedAsync("a", "x");
        Assert.Equal(DecisaoJob.Imprimir, ledger.Avaliar("a"));
        await ledger.MarkPrintedAsync("a");
        Assert.Equal(DecisaoJob.AckSemImprimir, ledger.Avaliar("a"));
        // GetPrintedButUnacked lists the printed job until MarkAckedAsync removes it from that
        // list.
        Assert.Single(ledger.GetPrintedButUnacked());
        await ledger.MarkAckedAsync("a");
        Assert.Equal(DecisaoJob.AckSemImprimir, ledger.Avaliar("a"));
        Assert.Empty(ledger.GetPrintedButUnacked());
    }

    [Fact]
    public async Task LoadAsync_marca_interrompidos_grava_e_descarta_os_vencidos()
    {
        using var pasta = new PastaTemp();
        JsonHelper.SalvarArquivo(pasta["l.json"], new List<JobLedgerEntry>
        {
            new() { JobId = "recebido", Status = JobLedgerStatus.Received },
            new() { JobId = "imprimindo", Status = JobLedgerStatus.Printing },
            new() { JobId = "impresso", Status = JobLedgerStatus.Printed, Printed = true },
            new() { JobId = "velho", Status = JobLedgerStatus.Printing, ReceivedAt = DateTime.UtcNow.AddHours(-25) }
        });

        var ledger = Novo(pasta["l.json"]);
        await ledger.LoadAsync();

        // LoadAsync turns Received and Printing entries into Interrupted and saves them, and keeps
        // Printed as ack-only. It drops the 25-hour-old entry, so that id reads as unknown and is
        // printed.
        Assert.Equal(DecisaoJob.Interrompido, ledger.Avaliar("recebido"));
        Assert.Equal(DecisaoJob.Interrompido, ledger.Avaliar("imprimindo"));
        Assert.Equal(DecisaoJob.AckSemImprimir, ledger.Avaliar("impresso"));
        Assert.Equal(DecisaoJob.Imprimir, ledger.Avaliar("velho"));
        var gravado = JsonHelper.LerArquivo<List<JobLedgerEntry>>(pasta["l.json"])!;
        Assert.Equal(2, gravado.Count(e => e.Status == JobLedgerStatus.Interrupted));
        Assert.DoesNotContain(gravado, e => e.JobId == "velho");
    }

    [Fact]
    public void CaminhoPara_da_um_arquivo_por_terminal_sem_caracteres_de_caminho()
        => Assert.Equal(Path.Combine("/base", "data", "job_ledger_loja__caixa_1.json"),
            JobLedger.CaminhoPara("/base", "data/job_ledger.json", "loja::caixa/1"));
}
