/*
 * Runs one terminal's link to the server: it registers on every connect, answers heartbeats, logs
 * server replies and turns JOB messages into print work. Jobs pass ProcessadorJobs admission
 * inside the message handler, go into a concurrent queue, and a background loop woken by a
 * semaphore prints them one at a time through the driver. A second background loop purges the
 * ledger every hour. StartAsync loads the ledger, starts both loops and then the connection.
 * DisposeAsync cancels the shared token, waits for the job loop and then releases the connection
 * and driver.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;
using RallaTra.Client.Infrastructure;
using RallaTra.Client.Printing;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// Orquestra o ciclo de vida de um terminal individual.
/// Cada terminal do terminals.json recebe sua própria instância independente.
///
/// Fluxo de um JOB:
///   Server → [JOB] → HandleMessageAsync → ProcessadorJobs.AdmitirAsync
///     → JobProcessingLoopAsync → ProcessadorJobs.ProcessarAsync → PrinterDriver
/// </summary>
public class TerminalSession : IAsyncDisposable
{
    private readonly TerminalConfig _config;
    private readonly ImpressoraConfig _impressora;
    private readonly WebSocketConnection _ws;
    private readonly IPrinterDriver _driver;
    private readonly JobLedger _ledger;
    private readonly ProcessadorJobs _processador;
    private readonly ILogger<TerminalSession> _logger;

    /// <summary>
    /// Null until StartAsync runs; DisposeAsync uses null-conditional calls, so disposing a session
    /// that was never started still works.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loopJobs;

    /// <summary>
    /// Filled by HandleMessageAsync with admitted jobs only, and drained only by
    /// JobProcessingLoopAsync.
    /// </summary>
    private readonly ConcurrentQueue<PrintJob> _jobQueue = new();

    // Semáforo sinaliza que há Jobs novos na fila — elimina polling busy-wait
    private readonly SemaphoreSlim _jobSignal = new(0, 1000);

    public string TerminalId => _config.TerminalId;
    public bool IsConnected => _ws.IsConnected;

    public TerminalSession(
        TerminalConfig    config,
        AppSettings       appSettings,
        WebSocketConnection ws,
        IPrinterDriver    driver,
        JobLedger         ledger,
        ILogger<TerminalSession> logger)
    {
        _config    = config;
        // Only this first entry of Impressoras is used, so its PrintMode applies to every job this
        // session prints.
        _impressora = config.Impressoras[0];
        _ws        = ws;
        _driver    = driver;
        _ledger    = ledger;
        _logger    = logger;

        _processador = new ProcessadorJobs(
            ledger,
            appSettings.Resiliencia,
            ws,
            config.TerminalId,
            logger);

        // The handlers are attached here, but nothing is sent or received until StartAsync calls
        // _ws.StartAsync.
        _ws.OnConnected       += HandleConnectedAsync;
        _ws.OnDisconnected    += HandleDisconnectedAsync;
        _ws.OnMessageReceived += HandleMessageAsync;
    }

    // -------------------------------------------------------------------------
    // Ciclo de vida
    // -------------------------------------------------------------------------
    public async Task StartAsync(CancellationToken ct)
    {
        // Linking lets either the caller's token or DisposeAsync's Cancel stop both loops and the
        // connection.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The ledger is loaded before the loops and the connection start, so its contents are in
        // place before any JOB admission or ACK resend uses it.
        await _ledger.LoadAsync();

        // Both loops share the linked token, so cancelling _cts in DisposeAsync stops them along
        // with the connection; the job loop is kept so DisposeAsync can wait for its job.
        _loopJobs = Task.Run(() => JobProcessingLoopAsync(_cts.Token), _cts.Token);
        // This task is discarded, so DisposeAsync cancels it but does not wait for it.
        _ = Task.Run(() => LedgerPurgeLoopAsync(_ledger, _cts.Token), _cts.Token);

        await _ws.StartAsync(_cts.Token);

        _logger.LogInformation("TerminalSession iniciada | Terminal={T}", _config.TerminalId);
    }

    // -------------------------------------------------------------------------
    // Mensagens recebidas do server
    // -------------------------------------------------------------------------
    private async Task HandleMessageAsync(string json)
    {
        // The message type is read first, and the full JSON is then deserialized only into the
        // model for that type.
        var tipo = JsonHelper.GetMessageType(json);

        switch (tipo)
        {
            case MessageType.JOB:
                var job = JsonHelper.Deserialize<PrintJob>(json);
                // A JOB that fails to deserialize is logged and dropped without reaching admission
                // or the queue.
                if (job is null)
                {
                    _logger.LogWarning(
                        "JOB com JSON inválido | Terminal={T}", _config.TerminalId);
                    break;
                }
                // A job that AdmitirAsync rejects is never queued, so the loop does not see it.
                if (await _processador.AdmitirAsync(job))
                {
                    _jobQueue.Enqueue(job);
                    // Releasing only while the count is zero keeps the semaphore from gaining one
                    // permit per job. For example, three jobs that arrive before the loop wakes
                    // produce one Release, and that single wake drains all three from the queue.
                    if (_jobSignal.CurrentCount == 0)
                        _jobSignal.Release();
                }
                break;

            case MessageType.HEARTBEAT:
                // The heartbeat is acknowledged right away, and the terminal id is used as the
                // SessionId.
                _ws.Send(new HbAckMessage { SessionId = _config.TerminalId });
                break;

            case MessageType.REG_OK:
                var regOk = JsonHelper.Deserialize<RegOkMessage>(json);
                _logger.LogInformation(
                    "REG_OK | Terminal={T} | {M}", _config.TerminalId, regOk?.Message);
                break;

            case MessageType.REG_ERROR:
                var regErr = JsonHelper.Deserialize<RegErrorMessage>(json);
                _logger.LogError(
                    "REG_ERROR | Terminal={T} | {R}", _config.TerminalId, regErr?.Reason);
                break;

            case MessageType.ERROR:
                var err = JsonHelper.Deserialize<ErrorMessage>(json);
                _logger.LogError(
                    "ERROR do server | Terminal={T} | Code={C} | {D}",
                    _config.TerminalId, err?.Code, err?.Detail);
                break;

            default:
                _logger.LogWarning(
                    "Tipo inesperado: {T} | Terminal={Tm}", tipo, _config.TerminalId);
                break;
        }
    }

    // -------------------------------------------------------------------------
    // Loop de processamento de Jobs — acorda apenas quando há itens na fila
    // -------------------------------------------------------------------------
    private async Task JobProcessingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The loop blocks here instead of polling. Cancellation while it waits ends the
                // loop.
                await _jobSignal.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Each wake empties the whole queue, because at most one permit stands for any number
            // of queued jobs.
            while (_jobQueue.TryDequeue(out var job))
            {
                // On cancellation the remaining jobs stay in the queue and are not processed.
                if (ct.IsCancellationRequested) break;
                try
                {
                    // Jobs are awaited one after another, so only one job reaches the driver at a
                    // time.
                    await _processador.ProcessarAsync(
                        job, _driver, _impressora.PrintMode, ct);
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop moves on to the next job, so one
                    // failing job does not stop the terminal.
                    _logger.LogError(
                        ex,
                        "Erro inesperado ao processar job {J} | Terminal={T}",
                        job.JobId, _config.TerminalId);
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // Loop de purge do ledger — roda a cada hora
    // -------------------------------------------------------------------------
    internal static async Task LedgerPurgeLoopAsync(JobLedger ledger, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The first purge runs one hour after start, not at start. Cancellation during the
                // delay ends the loop.
                await Task.Delay(TimeSpan.FromHours(1), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await ledger.PurgeExpiredAsync();
        }
    }

    // -------------------------------------------------------------------------
    // Handlers de conexão
    // -------------------------------------------------------------------------
    private async Task HandleConnectedAsync()
    {
        _logger.LogInformation(
            "Terminal conectado | Terminal={T}", _config.TerminalId);

        // Registration is sent on every connect, including reconnects. The result of Send is only
        // logged, not checked.
        var enviado = _ws.Send(new RegistrationMessage
        {
            Tenant  = _config.Tenant,
            Nome    = _config.Nome,
            Chave   = _config.Chave,
            Maquina = Environment.MachineName
        });

        _logger.LogInformation(
            "REGISTRATION enviado | Tenant={T} | Nome={N} | Enviado={S}",
            _config.Tenant, _config.Nome, enviado);

        // Envia ACKs de jobs que ainda não receberam confirmação de entrega
        await _processador.EnviarAcksPendentesAsync();
    }

    private Task HandleDisconnectedAsync()
    {
        _logger.LogWarning(
            "Terminal desconectado | Terminal={T}", _config.TerminalId);
        return Task.CompletedTask;
    }

    // -------------------------------------------------------------------------
    // Dispose
    // -------------------------------------------------------------------------
    public async ValueTask DisposeAsync()
    {
        // Cancel comes before disposing the connection and driver so the loops stop taking new
        // work first, and the job being printed ends before the driver and connection go.
        _cts?.Cancel();
        // SuppressThrowing lets DisposeAsync finish even if the loop task ends cancelled or
        // faulted. A session that was never started waits on an already completed task.
        await (_loopJobs ?? Task.CompletedTask).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _cts?.Dispose();
        // The connection and driver are released only after the job loop has ended, so a job in
        // progress finishes before they go.
        _ws.Dispose();
        _driver.Dispose();
    }
}
