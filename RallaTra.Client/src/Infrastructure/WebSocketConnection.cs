/*
 * Keeps a WebSocket client connected to one server URL, reconnecting with capped exponential
 * backoff, and reports received text messages and connection changes through async events.
 * StartAsync launches ConnectLoopAsync in the background. Each pass opens a fresh socket in
 * ConnectAsync, which starts a per-connection ReceiveLoopAsync; WaitForDisconnectAsync then polls
 * the socket state until it leaves Open. Send lets one outgoing message through at a time and
 * blocks the caller until the send completes. Dispose marks the close as intentional and cancels
 * both token sources, so the loop exits instead of reconnecting.
 */
using Microsoft.Extensions.Logging;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;
using System.Net.WebSockets;
using System.Text;

namespace RallaTra.Client.Infrastructure;

/// <summary>
/// Gerencia conexão WebSocket com reconexão automática e backoff exponencial.
/// Isolada — não conhece filas, jobs ou dispositivos. Apenas transporta dados.
/// </summary>
public class WebSocketConnection : IDisposable
{
    private readonly ILogger<WebSocketConnection> _logger;
    private readonly string _url;
    private readonly string _terminalId;
    private readonly int _baseDelaySeconds;
    private readonly int _maxDelaySeconds;
    /// <summary>
    /// One slot, so only one SendAsync runs on the socket at a time; Send waits at most
    /// TimeoutEnvio for the slot.
    /// </summary>
    private readonly SemaphoreSlim _envio = new(1, 1);
    /// <summary>
    /// Bounds both the wait for the semaphore and the send itself.
    /// </summary>
    private static readonly TimeSpan TimeoutEnvio = TimeSpan.FromSeconds(10);

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Replaced on every connection, so cancelling it stops only the receive loop of the previous
    /// socket.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private bool _disposed;
    /// <summary>
    /// Set by Dispose so ConnectLoopAsync breaks after the socket drops instead of raising
    /// OnDisconnected and reconnecting.
    /// </summary>
    private bool _intentionalClose;

    /// <summary>Evento: mensagem recebida do server.</summary>
    public event Func<string, Task>? OnMessageReceived;

    /// <summary>Evento: conectou.</summary>
    public event Func<Task>? OnConnected;

    /// <summary>Evento: desconectou.</summary>
    public event Func<Task>? OnDisconnected;

    /// <summary>Indica se está conectado.</summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open;

    public WebSocketConnection(
        string url,
        string terminalId,
        int baseDelaySeconds,
        int maxDelaySeconds,
        ILogger<WebSocketConnection> logger)
    {
        _url = url;
        _terminalId = terminalId;
        _baseDelaySeconds = baseDelaySeconds;
        _maxDelaySeconds = maxDelaySeconds;
        _logger = logger;
    }

    /// <summary>Inicia o loop de conexão com reconexão automática.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Returns at once; callers learn about the connection through OnConnected, not by awaiting
        // this task.
        _ = Task.Run(() => ConnectLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>Loop de conexão com backoff exponencial.</summary>
    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        int attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                _intentionalClose = false;
                attempt++;
                _logger.LogInformation(
                    "Conectando ao server | Terminal={T} | URL={U} | Tentativa={A}",
                    _terminalId, _url, attempt);

                await ConnectAsync(ct);
                // A drop after a successful connection starts the backoff over from the base
                // delay.
                attempt = 0; // resetar delay após conexão bem-sucedida

                // Aguardar até a conexão cair
                await WaitForDisconnectAsync(ct);

                // Disposal or cancellation ends the loop without raising OnDisconnected.
                if (_intentionalClose || ct.IsCancellationRequested)
                    break;

                _logger.LogWarning(
                    "Conexão perdida | Terminal={T} | Reconectando...",
                    _terminalId);

                if (OnDisconnected is not null)
                {
                    try { await OnDisconnected(); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Erro no OnDisconnected | Terminal={T}",
                            _terminalId);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                // A cancellation that is not from the loop token comes from the 15-second connect
                // timeout in ConnectAsync; the loop backs off and retries.
                _logger.LogWarning(
                    "Timeout ao conectar | Terminal={T}",
                    _terminalId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Erro na conexão | Terminal={T}",
                    _terminalId);
            }

            if (ct.IsCancellationRequested) break;

            // Backoff exponencial com teto, calculado em double para não estourar o int; depois
            // de uma conexão que caiu (attempt zerado) a espera é a base, não zero.
            var delay = (int)Math.Min(
                _baseDelaySeconds * Math.Pow(2, Math.Max(attempt, 1) - 1),
                _maxDelaySeconds);

            // With base 1 and max 30, attempts 1 to 6 wait 1, 2, 4, 8, 16 and 30 seconds, because
            // 32 is capped at 30.
            _logger.LogInformation(
                "Aguardando {D}s antes de reconectar | Terminal={T}",
                delay, _terminalId);

            // Cancellation during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
            catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation(
            "Loop de conexão encerrado | Terminal={T}",
            _terminalId);
    }

    /// <summary>Conecta ao server.</summary>
    private async Task ConnectAsync(CancellationToken ct)
    {
        // Cancela o loop da conexão anterior antes de criar nova
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = null;

        // A ClientWebSocket cannot connect a second time, so each attempt disposes the old socket
        // and builds a new one.
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        _ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);

        // Either the loop token or the 15-second timeout aborts the connect; the loop's catch
        // clauses tell the two apart.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct, timeoutCts.Token);

        await _ws.ConnectAsync(new Uri(_url), linked.Token);

        _logger.LogInformation(
            "✅ Conectado | Terminal={T}", _terminalId);

        // Awaited before the receive loop starts, so OnMessageReceived is not raised until this
        // handler finishes; handler errors are logged and leave the connection up.
        if (OnConnected is not null)
        {
            try { await OnConnected(); }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Erro no OnConnected | Terminal={T}",
                    _terminalId);
            }
        }

        // Cancelável por conexão — evita acumular loops parados após reconexão
        _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started without being awaited; ConnectAsync returns while messages are still being
        // received.
        _ = Task.Run(() => ReceiveLoopAsync(_loopCts.Token), _loopCts.Token);
    }

    /// <summary>Loop de recebimento de mensagens.</summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // One 8 KB buffer per connection; longer messages build up in the MemoryStream frame by
        // frame until EndOfMessage.
        var buffer = new byte[8192];

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;

                do
                {
                    result = await _ws!.ReceiveAsync(
                        new ArraySegment<byte>(buffer), ct);

                    // Returning ends this receive loop; the socket has then left Open, so
                    // WaitForDisconnectAsync ends and the connect loop reconnects.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogWarning(
                            "Recebido close do servidor | Terminal={T}",
                            _terminalId);
                        return;
                    }

                    // Binary frames are not buffered; continue jumps to the while test, so the
                    // rest of the message is drained and then dropped below.
                    if (result.MessageType != WebSocketMessageType.Text)
                        continue;

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (result.MessageType != WebSocketMessageType.Text)
                    continue;

                // Decoding only after the last frame keeps multibyte UTF-8 characters that are
                // split across frames intact.
                var json = Encoding.UTF8.GetString(ms.ToArray());

                if (string.IsNullOrWhiteSpace(json))
                    continue;

                if (OnMessageReceived is not null)
                {
                    // Awaited inline, so messages reach the handler one at a time and in arrival
                    // order.
                    try { await OnMessageReceived(json); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Erro ao processar mensagem | Terminal={T}",
                            _terminalId);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (WebSocketException ex) when (
                ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
            {
                // The loop ends quietly here; reconnection comes from WaitForDisconnectAsync
                // seeing the socket leave Open, not from this loop.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Erro no receive loop | Terminal={T}",
                    _terminalId);
                break;
            }
        }
    }

    /// <summary>Aguarda até a conexão cair.</summary>
    private async Task WaitForDisconnectAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested &&
               _ws?.State == WebSocketState.Open)
        {
            // Polls every 500 ms; cancellation throws from Task.Delay and ends ConnectLoopAsync
            // through its cancellation catch.
            await Task.Delay(500, ct);
        }
    }

    /// <summary>
    /// Envia mensagem ao server de forma thread-safe.
    /// Se outro envio estiver em andamento, aguarda a vez até o timeout.
    /// </summary>
    public bool Send(BaseMessage message)
    {
        // Reports failure with false instead of throwing, so callers must check the result.
        if (_ws?.State != WebSocketState.Open)
        {
            _logger.LogWarning(
                "Send falhou — não conectado | Terminal={T} | Tipo={Tp}",
                _terminalId, message.Type);
            return false;
        }

        // Blocks the calling thread for up to 10 seconds while another send holds the slot.
        if (!_envio.Wait(TimeoutEnvio))
        {
            _logger.LogWarning(
                "Send desistiu — envio anterior travado | Terminal={T} | Tipo={Tp}",
                _terminalId, message.Type);
            return false;
        }

        try
        {
            var json = JsonHelper.SerializePolymorphic(message);
            var bytes = Encoding.UTF8.GetBytes(json);

            using var timeoutCts = new CancellationTokenSource(TimeoutEnvio);
            // Waits synchronously, so a slow socket holds the caller and every other sender for up
            // to TimeoutEnvio.
            _ws.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                true,
                timeoutCts.Token)
                .GetAwaiter()
                .GetResult();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Erro ao enviar | Terminal={T} | Tipo={Tp}",
                _terminalId, message.Type);
            return false;
        }
        finally
        {
            // Always released, even when serialization or the send fails, so a failed send does
            // not block later ones.
            _envio.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Set before cancelling so the connect loop treats the drop as deliberate.
        _intentionalClose = true;

        _cts?.Cancel();
        _loopCts?.Cancel();
        _cts?.Dispose();
        _loopCts?.Dispose();

        if (_ws?.State == WebSocketState.Open)
        {
            try
            {
                 // CloseOutputAsync sends the close frame without waiting for the server's reply;
                 // any error is ignored because the socket is disposed next anyway.
                 _ws.CloseOutputAsync(
                     WebSocketCloseStatus.NormalClosure,
                    "Client encerrando.",
                    CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }
            catch { }
        }

        _ws?.Dispose();
    }
}
