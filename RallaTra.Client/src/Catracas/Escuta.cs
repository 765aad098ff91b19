/*
 * Ligar is the single switch: switching on starts an HttpListener and a background accept loop,
 * and switching off cancels the shared token and closes the listener. The lock keeps both
 * transitions consistent with Ligada, and Dispose only switches off. Each accepted request runs on
 * its own task, so a slow handler does not hold up the loop.
 */
using Microsoft.Extensions.Logging;
using System.Net;

namespace RallaTra.Client.Catracas;

/// <summary>
/// Servidor HTTP embutido que escuta a rede local no prefixo configurado e repassa
/// cada requisição das catracas para o atendimento.
/// </summary>
public sealed class Escuta : IDisposable
{
    private readonly string _prefixo;
    private readonly Func<HttpListenerContext, Task> _atender;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private readonly object _trava = new();

    public Escuta(string prefixo, Func<HttpListenerContext, Task> atender, Microsoft.Extensions.Logging.ILogger logger)
    {
        _prefixo = prefixo;
        _atender = atender;
        _logger = logger;
    }

    public bool Ligada
    {
        get { lock (_trava) return _listener is not null; }
    }

    /// <summary>
    /// Holds the last start failure, is cleared on a successful start, and is left unchanged when
    /// switching off.
    /// </summary>
    public string? Erro { get; private set; }

    public void Ligar(bool ligada)
    {
        lock (_trava) {
            // Asking for the current state does nothing, so repeated calls neither start a second
            // listener nor close twice.
            if (ligada == Ligada) {
                return;
            }

            if (!ligada) {
                _cts?.Cancel();
                _listener?.Close();
                _listener = null;
                return;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(_prefixo);

            try {
                listener.Start();
            }
            catch (HttpListenerException ex) {
                // On failure the listener stays null, so Ligada stays false and a later
                // Ligar(true) tries again.
                Erro = $"Porta {_prefixo} indisponível: {ex.Message}";
                _logger.LogError("Catracas: não deu para abrir {P} ({Erro}). Serviço sem admin ou porta ocupada?", _prefixo, ex.Message);
                return;
            }

            Erro = null;
            _listener = listener;
            _cts = new CancellationTokenSource();

            CancellationToken ct = _cts.Token;
            // The listener and token are passed as locals, so the loop keeps using them after the
            // fields are nulled or replaced.
            _ = Task.Run(() => AceitarAsync(listener, ct), ct);
            _logger.LogInformation("Catracas: escutando a rede local em {P}", _prefixo);
        }
    }

    private async Task AceitarAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested) {
            HttpListenerContext ctx;

            try {
                ctx = await listener.GetContextAsync().WaitAsync(ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or HttpListenerException) {
                break;
            }

            _ = Task.Run(async () => {
                try {
                    await _atender(ctx);
                }
                catch (Exception ex) {
                    _logger.LogError(ex, "Catracas: erro atendendo {U}", ctx.Request.Url);
                    // Any error from Abort is swallowed so the handler task never faults.
                    try { ctx.Response.Abort(); } catch { }
                }
            }, ct);
        }
    }

    public void Dispose() => Ligar(false);
}
