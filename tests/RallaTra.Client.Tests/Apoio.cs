/*
 * Provides the test scaffolding: a loopback WebSocket hub that records every message and can
 * answer automatically, a free-port helper, a self-deleting temp folder, a connection factory and
 * a polling assertion helper. The hub's constructor starts an accept loop, and each accepted
 * socket gets its own receive loop. That loop queues the text and passes it to Responder.
 * Automatic replies and sends made by tests all go to the most recently accepted socket through
 * one semaphore. Tests wait with EsperarAsync or Esperar.Ate rather than with fixed delays.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Infrastructure;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

/// <summary>Hub de teste: servidor WebSocket em 127.0.0.1 que guarda o que recebe.</summary>
public sealed class ServidorWs : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<string> _recebidas = new();
    /// <summary>
    /// Replaced on every accepted connection, so after a reconnect EnviarAsync, DerrubarAsync and
    /// automatic replies all target the newest socket.
    /// </summary>
    private WebSocket? _atual;
    private int _conexoes;

    /// <summary>Resposta automática a cada mensagem recebida (null = não responde).</summary>
    public Func<string, BaseMessage?> Responder { get; set; } = _ => null;

    public ServidorWs()
    {
        Porta = PortaLivre();
        _listener.Prefixes.Add($"http://127.0.0.1:{Porta}/clients/");
        _listener.Start();
        _ = Task.Run(AceitarAsync);
    }

    public int Porta { get; }
    public string Url => $"ws://127.0.0.1:{Porta}/clients/";
    public int Conexoes => _conexoes;
    public IReadOnlyCollection<string> Recebidas => _recebidas;

    /// <summary>
    /// Binding port 0 lets the operating system pick an unused port. The listener is stopped at
    /// once so the caller can bind that number itself.
    /// </summary>
    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    private async Task AceitarAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener in DisposeAsync makes GetContextAsync throw, which ends this
            // loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            _atual = ws;
            Interlocked.Increment(ref _conexoes);
            _ = Task.Run(() => ReceberAsync(ws));
        }
    }

    private async Task ReceberAsync(WebSocket ws)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                // Each ReceiveAsync result is stored as one JSON string, decoded from its first
                // Count bytes.
                var json = Encoding.UTF8.GetString(buffer, 0, r.Count);
                _recebidas.Enqueue(json);
                // The reply goes through EnviarAsync, so it reaches _atual, the newest socket, and
                // not necessarily the socket that received the message.
                if (Responder(json) is { } resposta) await EnviarAsync(resposta);
            }
        }
        catch (WebSocketException) { }
    }

    /// <summary>
    /// A WebSocket allows only one pending send at a time, so this semaphore serializes automatic
    /// replies and sends made by tests.
    /// </summary>
    private readonly SemaphoreSlim _envio = new(1, 1);

    public async Task EnviarAsync(BaseMessage mensagem)
    {
        await _envio.WaitAsync();
        try
        {
            await _atual!.SendAsync(Encoding.UTF8.GetBytes(JsonHelper.SerializePolymorphic(mensagem)),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _envio.Release(); }
    }

    /// <summary>Espera a n-ésima mensagem (a partir de 1) do tipo pedido.</summary>
    public async Task<T> EsperarAsync<T>(MessageType tipo, int n = 1, int ms = 10000) where T : BaseMessage
    {
        // Polls every 20 ms until the deadline. n counts from 1, so n = 2 returns achadas[1], even
        // if that message arrived before the call. On timeout the exception lists everything
        // received.
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < limite)
        {
            var achadas = _recebidas.Where(j => JsonHelper.GetMessageType(j) == tipo).ToList();
            if (achadas.Count >= n) return JsonHelper.Deserialize<T>(achadas[n - 1])!;
            await Task.Delay(20);
        }
        throw new TimeoutException($"{tipo} nº {n} não chegou. Recebidas: {string.Join(" | ", _recebidas)}");
    }

    public int Contar(MessageType tipo) => _recebidas.Count(j => JsonHelper.GetMessageType(j) == tipo);

    /// <summary>Fecha a conexão atual pelo lado do servidor; o cliente reconecta.</summary>
    public Task DerrubarAsync() => _atual!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

    public ValueTask DisposeAsync()
    {
        // The current socket is aborted, not closed gracefully, and closing the listener stops the
        // accept loop.
        _atual?.Abort();
        _listener.Close();
        return ValueTask.CompletedTask;
    }
}

/// <summary>Pasta temporária apagada no fim do teste.</summary>
public sealed class PastaTemp : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named directory under the system temp path, so tests
    /// running in parallel don't share files.
    /// </summary>
    public string Caminho { get; } = Directory.CreateTempSubdirectory("rallatra-").FullName;
    public string this[string nome] => Path.Combine(Caminho, nome);
    /// <summary>
    /// An IOException during the recursive delete is swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Caminho, true); } catch (IOException) { } }
}

public static class Log
{
    public static readonly NullLoggerFactory Fabrica = NullLoggerFactory.Instance;

    public static WebSocketConnection Conexao(string url, string id = "teste")
        => new(url, id, 1, 1, NullLogger<WebSocketConnection>.Instance);
}

public static class Esperar
{
    /// <summary>Espera a condição valer, no máximo <paramref name="ms"/> milissegundos.</summary>
    public static Task Ate(Func<bool> condicao, int ms = 15000) => Ate(() => Task.FromResult(condicao()), ms);

    public static async Task Ate(Func<Task<bool>> condicao, int ms = 15000)
    {
        // With ms = 15000 the loop tries up to 600 times, 25 ms apart, and stops early once the
        // condition is true. The condition is then evaluated once more inside Assert.True, so a
        // timeout fails the test instead of returning silently.
        for (var i = 0; i < ms / 25 && !await condicao(); i++) await Task.Delay(25);
        Assert.True(await condicao());
    }
}
