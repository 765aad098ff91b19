/*
 * Runs a WebSocket endpoint that Topdata facial readers connect to. It tracks which readers are
 * connected and answers their access records with allow or deny. Configurar loads reader configs
 * keyed by Endereco, which is matched against the serial number a reader sends in its "reg"
 * message. Estado reports a reader online while that serial is in the connected map. AtenderAsync
 * serves one connection per call, replying to each JSON message, and passes "sendlog" records to
 * DecidirAsync, which asks the Decisor. Concurrent connections share _conectados, while Configurar
 * replaces _leitores as a whole.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

/// Leitor facial Topdata no padrão "chat" — o leitor conecta no serviço e este envia os eventos de acesso.
public sealed class TopdataFacial
{
    private readonly Decisor _decisor;
    private readonly ILogger _log;
    /// <summary>
    /// Configurar only ever replaces the whole reference, so concurrent readers see either the old
    /// map or the new one. Keys ignore case.
    /// </summary>
    private Dictionary<string, CatracaConfig> _leitores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each serial to the UTC time of its latest "reg". The timestamp lets a closing
    /// connection remove only its own entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _conectados = new(StringComparer.OrdinalIgnoreCase);
    // Evento mais velho que isto (registrado com a catraca parada) não libera — o leitor reenvia os recentes.
    private static readonly TimeSpan Atual = TimeSpan.FromSeconds(30);

    public TopdataFacial(Decisor decisor, ILogger logger)
    {
        _decisor = decisor;
        _log = logger;
    }

    /// <summary>
    /// Configs without Endereco are skipped, so they never appear online. If two addresses differ
    /// only in case, ToDictionary throws ArgumentException before the assignment, and the previous
    /// map stays.
    /// </summary>
    public void Configurar(IEnumerable<CatracaConfig> leitores) =>
        _leitores = leitores.Where(k => k.Endereco != null)
            .ToDictionary(k => k.Endereco!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both Online and Erro come from the same lookup, so a connected reader has Erro null.
    /// </summary>
    public CatracaEstado Estado(CatracaConfig k) => new()
    {
        Id = k.Id,
        Online = k.Endereco != null && _conectados.ContainsKey(k.Endereco),
        Erro = k.Endereco != null && _conectados.ContainsKey(k.Endereco) ? null : "aguardando o leitor conectar",
    };

    public async Task AtenderAsync(HttpListenerContext ctx)
    {
        // Anything other than a WebSocket upgrade to /pub/chat gets 404. TrimEnd also accepts
        // "/pub/chat/".
        if (!ctx.Request.IsWebSocketRequest || ctx.Request.Url?.AbsolutePath.TrimEnd('/') != "/pub/chat")
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        // sn is set only by a "reg" message. registro holds the exact value stored in _conectados
        // so the finally block can match it.
        string? sn = null;
        var registro = default(DateTime);
        // This 64 KiB buffer is reused for every frame. The inner loop appends frames to ms until
        // EndOfMessage, so larger messages are still read whole.
        var buf = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    // On a Close frame, the method returns straight into finally.
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);

                // A valid JSON value that is not an object, or has no cmd, is skipped without a
                // reply. Malformed JSON throws JsonException, which ends the connection through
                // the catch.
                if (JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray())) is not JsonObject msg || (string?)msg["cmd"] is not { } cmd) continue;
                // Every message with a cmd is answered, echoing it as ret, with local time as
                // cloudtime.
                var resposta = new JsonObject { ["ret"] = cmd, ["result"] = true, ["cloudtime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                Decisor.Resultado? d = null;
                if (cmd == "reg")
                {
                    sn = (string?)msg["sn"];
                    // The chained assignment puts the same timestamp in both places. A reconnect
                    // with the same serial overwrites the entry.
                    if (sn != null) _conectados[sn] = registro = DateTime.UtcNow;
                    _log.LogInformation("Topdata facial conectou | SN={S} | Cadastrado={C}", sn, sn != null && _leitores.ContainsKey(sn));
                }
                else if (cmd == "sendlog")
                {
                    resposta["count"] = (int?)msg["count"] ?? 0;
                    resposta["logindex"] = (int?)msg["logindex"] ?? 0;
                    // A serial in the message takes precedence; otherwise the one from this
                    // connection's "reg" is used.
                    d = await DecidirAsync((string?)msg["sn"] ?? sn, msg["record"] as JsonArray);
                    // When DecidirAsync returns null, the reply carries no access or message
                    // fields.
                    if (d != null) { resposta["access"] = d.Liberar; resposta["message"] = d.Mensagem; }
                }
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(resposta.ToJsonString())), WebSocketMessageType.Text, true, CancellationToken.None);
                // This is sent only after the reg reply and only for configured readers.
                // server_verify is 2 when Contingencia is set, otherwise 1.
                if (cmd == "reg" && sn != null && _leitores.TryGetValue(sn, out var k))
                {
                    var conf = new JsonObject { ["cmd"] = "setdevinfo", ["server_verify"] = k.Contingencia ? 2 : 1 };
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(conf.ToJsonString())), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            // Only these exception types end the connection with a warning. Any other type
            // propagates after finally runs.
            _log.LogWarning("Topdata facial {S}: conexão caiu ({Erro})", sn ?? "?", ex.Message);
        }
        finally
        {
            // Só a entrada desta conexão: um leitor que já voltou com o mesmo número de série fica online.
            if (sn != null) _conectados.TryRemove(KeyValuePair.Create(sn, registro));
            ws.Dispose();
        }
    }

    private async Task<Decisor.Resultado?> DecidirAsync(string? sn, JsonArray? registros)
    {
        // Só libera se o registro veio NESTE sendlog e é recente, caso contrário o reenvio do último abriria a catraca.
        if (sn == null || !_leitores.TryGetValue(sn, out var k) || registros is not { Count: 1 } || registros[0] is not JsonObject r) return null;
        // Example: a record timestamped 45 seconds ago exceeds Atual (30 s) and returns null. A
        // missing or unparseable time skips this check, and the record proceeds.
        if (DateTime.TryParse((string?)r["time"], out var t) && DateTime.Now - t > Atual) return null;
        // qrcode is preferred; otherwise enrollid is used as its JSON text. For example, enrollid
        // 0 becomes "0" and is denied below.
        var id = (string?)r["qrcode"] ?? r["enrollid"]?.ToString();
        // A blank id or "0" is denied as "Nao identificado" without calling the Decisor.
        return string.IsNullOrWhiteSpace(id) || id == "0" ? new Decisor.Resultado(false, "Nao identificado", null) : await _decisor.LeituraAsync(k.Id, id, confirmaGiro: false);
    }
}
