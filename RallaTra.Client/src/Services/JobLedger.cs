using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// Ledger de JOB no client.
///
/// Registra cada JOB pelo caminho de vida: Received → Printing → Printed → Acked.
/// Persiste em JSON (atômico, via <see cref="JsonHelper.SalvarArquivo{T}"/>) a cada transição.
///
/// Por que existe: se o client cai depois de gravar e antes de imprimir/ACKar, o server vai
/// reentregar o JOB — e, sem o ledger, o client reimpriria.
/// O ledger é o que distingue "duplicata já impressa" (re-ACKar sem reimprimir) de "interrompido
/// no meio" (não se sabe se saiu no papel).
/// </summary>
public class JobLedger
{
    private readonly ILogger<JobLedger> _logger;
    private readonly string _filePath;
    private readonly int _retentionHours;
    private readonly ConcurrentDictionary<string, JobLedgerEntry> _entries = new();
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public JobLedger(string filePath, int retentionHours, ILogger<JobLedger> logger)
    {
        _filePath = filePath;
        _retentionHours = retentionHours;
        _logger = logger;
    }

    /// <summary>
    /// Caminho do ledger de um terminal. Cada terminal persiste no próprio arquivo.
    /// </summary>
    public static string CaminhoPara(string baseDir, string ledgerPath, string terminalId)
    {
        var invalidos = Path.GetInvalidFileNameChars();
        // Characters that are invalid in a file name, plus ':', become '_', so a "tenant:nome" id
        // like "loja:caixa1" yields a file suffix of "loja_caixa1".
        var seguro = new string(terminalId.Select(c => c == ':' || invalidos.Contains(c) ? '_' : c).ToArray());

        var pasta = Path.GetDirectoryName(ledgerPath) ?? string.Empty;
        // For a ledgerPath of "data/ledger.json" and terminal "loja:caixa1" the result is
        // "data/ledger_loja_caixa1.json" under baseDir, one file per terminal.
        var nome = Path.GetFileNameWithoutExtension(ledgerPath) + "_" + seguro + Path.GetExtension(ledgerPath);

        return Path.Combine(baseDir, pasta, nome);
    }

    public async Task LoadAsync()
    {
        var lista = File.Exists(_filePath)
            ? JsonHelper.LerArquivo<List<JobLedgerEntry>>(_filePath)
            : null;

        // No file, or a file that reads back as null, leaves the ledger empty, so every job is
        // judged new and printed.
        if (lista == null) return;

        var agora = DateTime.UtcNow;
        var loaded = 0;
        var skipped = 0;
        // JOBs que estavam no meio da impressão quando o processo morreu.
        var interrompidos = 0;

        foreach (var entry in lista)
        {
            // Entries older than the retention window are dropped on load and are not written back
            // until the next persist.
            if ((agora - entry.ReceivedAt).TotalHours > _retentionHours)
            {
                skipped++;
                continue;
            }

            // A Received or Printing entry found on load means the process died before the outcome
            // was known, so it becomes Interrupted and is never treated as printed.
            if (entry.Status is JobLedgerStatus.Received or JobLedgerStatus.Printing)
            {
                entry.Status = JobLedgerStatus.Interrupted;
                interrompidos++;
            }

            _entries[entry.JobId] = entry;
            loaded++;
        }

        if (interrompidos > 0)
        {
            // Persisting here keeps the Interrupted status if the process dies again before any
            // new transition.
            await PersistAsync();
            _logger.LogWarning(
                "Ledger: {N} job(s) interrompido(s) por queda do processo — o server vai reentregar.",
                interrompidos);
        }

        _logger.LogInformation("Ledger carregado | {L} entradas | {S} expiradas descartadas | Arquivo={F}",
            loaded, skipped, _filePath);
    }

    /// <summary>
    /// Decide o destino de um JOB. Um JOB já impresso é re-ACKado sem reimprimir; um que falhou
    /// volta a ser impresso; um interrompido é devolvido como tal.
    /// </summary>
    public DecisaoJob Avaliar(string jobId)
    {
        if (!_entries.TryGetValue(jobId, out var entry))
            return DecisaoJob.Imprimir;

        // Printed is checked before Status, so a job printed but not yet acked is still re-acked
        // rather than printed again.
        if (entry.Printed)
            return DecisaoJob.AckSemImprimir;

        return entry.Status switch
        {
            JobLedgerStatus.Failed => DecisaoJob.Imprimir,
            JobLedgerStatus.Interrupted => DecisaoJob.Interrompido,
            _ => DecisaoJob.Ignorar
        };
    }

    public IEnumerable<JobLedgerEntry> GetPrintedButUnacked() =>
        _entries.Values.Where(e => e.Printed && !e.Acked).ToList();

    public async Task RecordReceivedAsync(PrintJob job)
    {
        // Overwrites any earlier entry for the same JobId, which resets Attempts and clears
        // Printed, Acked and any error.
        _entries[job.JobId] = new JobLedgerEntry
        {
            JobId = job.JobId,
            TerminalId = job.DestinationTerminal,
            Status = JobLedgerStatus.Received,
            ReceivedAt = DateTime.UtcNow
        };
        await PersistAsync();
        _logger.LogDebug("Ledger: Received | JobId={J}", job.JobId);
    }

    public async Task MarkPrintingAsync(string jobId)
    {
        if (!_entries.TryGetValue(jobId, out var entry)) return;
        entry.Status = JobLedgerStatus.Printing;
        // Counts each local attempt across all copies, so the total can exceed LocalRetryAttempts.
        entry.Attempts++;
        await PersistAsync();
        _logger.LogDebug("Ledger: Printing | JobId={J} | Tentativa={A}", jobId, entry.Attempts);
    }

    public async Task MarkPrintedAsync(string jobId)
    {
        if (!_entries.TryGetValue(jobId, out var entry)) return;
        entry.Status = JobLedgerStatus.Printed;
        entry.Printed = true;
        entry.PrintedAt = DateTime.UtcNow;
        await PersistAsync();
        _logger.LogInformation("Ledger: Printed ✅ | JobId={J}", jobId);
    }

    public async Task MarkAckedAsync(string jobId)
    {
        if (!_entries.TryGetValue(jobId, out var entry)) return;
        entry.Status = JobLedgerStatus.Acked;
        entry.Acked = true;
        entry.AckedAt = DateTime.UtcNow;
        await PersistAsync();
        _logger.LogDebug("Ledger: Acked | JobId={J}", jobId);
    }

    public async Task MarkFailedAsync(string jobId, string errorMessage)
    {
        if (!_entries.TryGetValue(jobId, out var entry)) return;
        entry.Status = JobLedgerStatus.Failed;
        entry.ErrorMessage = errorMessage;
        await PersistAsync();
        _logger.LogWarning("Ledger: Failed | JobId={J} | Motivo={E}", jobId, errorMessage);
    }

    public async Task PurgeExpiredAsync()
    {
        var cutoff = DateTime.UtcNow.AddHours(-_retentionHours);
        var expired = _entries.Values.Where(e => e.ReceivedAt < cutoff).Select(e => e.JobId).ToList();
        foreach (var id in expired) _entries.TryRemove(id, out _);

        if (expired.Count > 0)
        {
            await PersistAsync();
            _logger.LogInformation("Ledger: {N} entradas expiradas removidas.", expired.Count);
        }
    }

    private async Task PersistAsync()
    {
        // Transitions can run concurrently, and the lock serializes whole-file writes so two
        // snapshots never write the file at once.
        await _fileLock.WaitAsync();
        try
        {
            JsonHelper.SalvarArquivo(_filePath, _entries.Values.ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao persistir ledger em {F}", _filePath);
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
