using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;
using RallaTra.Client.Infrastructure;
using RallaTra.Client.Printing;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// Caminho do JOB no client — compartilhado entre TerminalSession (sessão do WebSocket) e
/// DispositivoSession (modo Dispositivo).
///
/// O ledger protege contra duplicata: admissão, impressão com tentativas locais e ACK/NACK.
/// </summary>
public sealed class ProcessadorJobs
{
    private readonly JobLedger _ledger;
    private readonly ResilienciaSettings _resiliencia;
    private readonly WebSocketConnection _ws;
    private readonly string _identificacao;
    private readonly ILogger _logger;

    public ProcessadorJobs(
        JobLedger ledger,
        ResilienciaSettings resiliencia,
        WebSocketConnection ws,
        string identificacao,
        ILogger logger)
    {
        _ledger = ledger;
        _resiliencia = resiliencia;
        _ws = ws;
        _identificacao = identificacao;
        _logger = logger;
    }

    /// <summary>
    /// Admite o job para impressão, ou responde pela vida dele.
    ///
    /// false = não imprimir agora: ou é duplicata já impressa (ACK reenviado), ou foi interrompido
    /// numa queda anterior e <c>ReprintOnCrash</c> está desligado (NACK enviado).
    /// </summary>
    public async Task<bool> AdmitirAsync(PrintJob job)
    {
        var decisao = _ledger.Avaliar(job.JobId);
        _logger.LogInformation("JOB recebido | JobId={J} | Decisao={D} | {T}", job.JobId, decisao, _identificacao);

        switch (decisao)
        {
            case DecisaoJob.AckSemImprimir:
                // Já impresso: o server ainda espera o ACK, então responde de novo.
                await EnviarAckAsync(job.JobId);
                return false;

            case DecisaoJob.Ignorar:
                return false;

            // With ReprintOnCrash on, an Interrupted job falls through to RecordReceivedAsync and
            // is printed again, with the risk of a second copy on paper.
            case DecisaoJob.Interrompido when !_resiliencia.ReprintOnCrash:
                // Não se sabe se saiu no papel: sem ReprintOnCrash, falha e avisa o server.
                await _ledger.MarkFailedAsync(job.JobId, "Impressão interrompida por queda do client; não se sabe se saiu no papel.");
                EnviarNack(job.JobId, "Impressão interrompida por queda do client; não se sabe se saiu no papel.");
                return false;
        }

        // Recording Received before returning true means a crash from here on is recovered as
        // Interrupted, not as a fresh job.
        await _ledger.RecordReceivedAsync(job);
        return true;
    }

    public async Task ProcessarAsync(PrintJob job, IPrinterDriver driver,
        string modoPadrao, CancellationToken ct)
    {
        // Mode precedence runs job, then the session default, then "tags". An unknown name also
        // falls to Tags in ParsePrintMode.
        var printMode = ParsePrintMode(!string.IsNullOrWhiteSpace(job.PrintMode)
            ? job.PrintMode
            : !string.IsNullOrWhiteSpace(modoPadrao) ? modoPadrao : "tags");

        // "hex" e "escpos" carregam BYTES, não texto: decodificar base64 → UTF8 derrubaria bytes
        // fora da tabela (0xFA, 0xB4...).
        string content;
        try
        {
            content = printMode switch
            {
                // Guarda os bytes como vieram.
                PrintMode.Hex => job.DataBase64.Trim(),
                PrintMode.EscPos => job.DataBase64.Trim(),
                // "pdf" leva base64 VALIDO de um PDF: o decode UTF8 corromperia o binario
                PrintMode.Pdf => job.DataBase64.Trim(),
                _ => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(job.DataBase64))
            };
        }
        catch (Exception decodeEx)
        {
            var motivo = $"data_base64 inválido para modo '{printMode}': {decodeEx.Message}";
            await _ledger.MarkFailedAsync(job.JobId, motivo);
            EnviarNack(job.JobId, motivo);
            return;
        }

        PrintResult result = PrintResult.Fail("não tentado");
        // A job with Copies of 0 or negative still prints once.
        var copies = Math.Max(1, job.Copies);  // Copies <= 0 silencioso = ZERO impressões sem erro
        for (var copy = 1; copy <= copies; copy++)
        {
            if (copies > 1)
                _logger.LogInformation("Cópia {C}/{Total} | JobId={J}", copy, copies, job.JobId);

            // If LocalRetryAttempts is 0 or less the loop never runs, result stays "não tentado"
            // and the job is NACKed without printing.
            for (var attempt = 1; attempt <= _resiliencia.LocalRetryAttempts; attempt++)
            {
                // Printing is persisted before every driver call so a crash mid-print is seen as
                // Interrupted on the next load.
                await _ledger.MarkPrintingAsync(job.JobId);
                _logger.LogInformation("Imprimindo | JobId={J} | Impressora={N} | Tentativa={A}/{Max}",
                    job.JobId, driver.Nome, attempt, _resiliencia.LocalRetryAttempts);

                result = await driver.PrintAsync(content, printMode, job.JobId, ct);

                if (result.Success) break;

                _logger.LogWarning("Falha na impressão | JobId={J} | Tentativa={A}/{Max} | {E}",
                    job.JobId, attempt, _resiliencia.LocalRetryAttempts, result.ErrorMessage);

                if (attempt < _resiliencia.LocalRetryAttempts)
                    await Task.Delay(_resiliencia.LocalRetryDelayMs * attempt, ct);
            }

            // A copy that fails after all attempts stops the remaining copies, and the job is
            // NACKed even if earlier copies already printed.
            if (!result.Success) break;
        }

        if (result.Success)
        {
            // Printed is persisted before the ACK is sent, so a lost ACK is resent by
            // EnviarAcksPendentesAsync instead of the job being printed again.
            await _ledger.MarkPrintedAsync(job.JobId);
            await EnviarAckAsync(job.JobId);
        }
        else
        {
            await _ledger.MarkFailedAsync(job.JobId, result.ErrorMessage ?? "erro desconhecido");
            EnviarNack(job.JobId, result.ErrorMessage ?? "erro desconhecido");
        }
    }

    /// <summary>
    /// Reenvia ACKs de JOBs impressos ainda não confirmados — após queda do processo ou da
    /// conexão.
    /// </summary>
    public async Task EnviarAcksPendentesAsync()
    {
        var pendentes = _ledger.GetPrintedButUnacked().ToList();
        if (pendentes.Count == 0) return;

        _logger.LogInformation("Reenviando {N} ACK(s) pendente(s) | {T}", pendentes.Count, _identificacao);
        foreach (var p in pendentes)
            await EnviarAckAsync(p.JobId);
    }

    public async Task EnviarAckAsync(string jobId)
    {
        var ack = new AckMessage { JobId = jobId, TerminalId = _identificacao };
        // Acked is recorded only when Send reports success. Otherwise the entry stays
        // printed-but-unacked for a later resend.
        if (_ws.Send(ack))
        {
            await _ledger.MarkAckedAsync(jobId);
            _logger.LogInformation("ACK enviado ✅ | JobId={J} | {T}", jobId, _identificacao);
        }
        else
        {
            _logger.LogWarning("ACK não enviado (offline) | JobId={J} — reenviado na reconexão", jobId);
        }
    }

    public void EnviarNack(string jobId, string reason)
    {
        var nack = new NackMessage { JobId = jobId, TerminalId = _identificacao, Reason = reason };
        // The Send result is ignored here, so a NACK sent while offline is not retried.
        _ws.Send(nack);
        _logger.LogWarning("NACK enviado | JobId={J} | {T} | {R}", jobId, _identificacao, reason);
    }

    public static PrintMode ParsePrintMode(string mode) => mode.ToLowerInvariant() switch
    {
        "escpos" => PrintMode.EscPos,
        "hex" => PrintMode.Hex,
        "text" => PrintMode.Text,
        "pdf" => PrintMode.Pdf,
        "teste" => PrintMode.Teste,
        _ => PrintMode.Tags
    };
}
