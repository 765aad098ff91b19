/*
 * Serves a small JSON status and control API on loopback for the tray. ExecutarAsync starts an
 * HttpListener on the configured port and accepts requests until cancelled, handing each one to
 * AtenderAsync on the thread pool. AtenderAsync rejects any request without the header, then
 * routes GET /estado to the session state, POST /teste to a test print and POST /atualizar to the
 * updater, with 404 for everything else. Every reply goes through Responder as UTF-8 JSON.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using RallaTra.Shared.Infrastructure;

namespace RallaTra.Client.Services;

/// <summary>
/// Status 100% local pra bandeja: loopback na 127.0.0.1:&lt;porta&gt;,
/// só pra processos desta máquina e ainda exige o header <c>X-Dravonix-Bandeja</c>
/// (invisível pro browser numa página da internet → sem preflight → sem CORS → sem
/// ataque cruzado, nem via DNS rebinding). Nenhum dado vai pro servidor.
/// </summary>
public sealed class ApiLocal
{
    /// <summary>
    /// Only the header's presence is checked, so any non-empty value passes.
    /// </summary>
    public const string Header = "X-Dravonix-Bandeja";

    private readonly DispositivoSession _sessao;
    private readonly Atualizador _atualizador;
    private readonly int _porta;
    private readonly ILogger<ApiLocal> _logger;

    public ApiLocal(DispositivoSession sessao, Atualizador atualizador, int porta, ILogger<ApiLocal> logger)
    {
        _sessao = sessao;
        _atualizador = atualizador;
        _porta = porta;
        _logger = logger;
    }

    public async Task ExecutarAsync(CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{_porta}/");
        try
        {
            // If the port is taken, Start throws; the method logs a warning and returns instead of
            // failing, so the tray just gets no status.
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            _logger.LogWarning(ex, "Status local indisponível em 127.0.0.1:{P} (porta ocupada?) — a bandeja não vai mostrar o estado.", _porta);
            return;
        }

        _logger.LogInformation("Status local para a bandeja em http://127.0.0.1:{P}/estado", _porta);

        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // GetContextAsync takes no token, so WaitAsync(ct) is what lets cancellation end the
            // wait and the loop.
            try { ctx = await listener.GetContextAsync().WaitAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _logger.LogDebug(ex, "Falha ao aceitar requisição local."); continue; }

            // Requests are not awaited, so a slow test print or update does not block accepting
            // the next one; AtenderAsync catches its own errors.
            _ = Task.Run(() => AtenderAsync(ctx, ct), ct);
        }
    }

    private async Task AtenderAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var req = ctx.Request;
            // An empty value counts as missing and gets 403.
            if (string.IsNullOrEmpty(req.Headers[Header]))
            {
                await Responder(ctx.Response, 403, new { erro = $"Header {Header} obrigatório." });
                return;
            }

            // Trailing slashes and case are ignored, so "/Estado/" matches "/estado"; the query
            // string is not part of AbsolutePath.
            var path = req.Url?.AbsolutePath.TrimEnd('/').ToLowerInvariant();

            if (path == "/estado" && req.HttpMethod == "GET")
            {
                await Responder(ctx.Response, 200, _sessao.Estado);
                return;
            }

            if (path == "/teste" && req.HttpMethod == "POST")
            {
                // Without a "porta" query parameter an empty string is passed on.
                var resultado = await _sessao.ImprimirTesteAsync(req.QueryString["porta"] ?? "", ct);
                // A failed print returns 422 with the session's error message.
                await Responder(ctx.Response, resultado.Success ? 200 : 422,
                    new { ok = resultado.Success, erro = resultado.ErrorMessage });
                return;
            }

            if (path == "/atualizar" && req.HttpMethod == "POST")
            {
                // A resposta sai antes de o instalador reiniciar o serviço.
                // Passing null makes the updater fetch client.json itself; manual skips the
                // attempt limit and the random delay.
                var resultado = await _atualizador.AtualizarAsync(null, manual: true, ct);
                // Always 200; the text says whether the update started or why it did not.
                await Responder(ctx.Response, 200, new { mensagem = resultado });
                return;
            }

            await Responder(ctx.Response, 404, new { erro = "Não encontrado." });
        }
        catch (Exception ex)
        {
            // Any failure is only logged at Debug, and no error response is written.
            _logger.LogDebug(ex, "Erro no status local.");
        }
    }

    private static async Task Responder(HttpListenerResponse res, int status, object corpo)
    {
        // ContentLength64 uses the byte count, not the string length, because accented text such
        // as "Não" takes more bytes than characters in UTF-8.
        var bytes = Encoding.UTF8.GetBytes(JsonHelper.SerializePolymorphic(corpo));
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }
}
