/*
 * Drives one network turnstile over its HTTP API. A background loop logs in, registers this
 * machine's LAN address as the device's server and monitoring target, and checks the session every
 * 30 seconds. When contingency is enabled, it also rewrites the device's user and QR-code list
 * whenever the credential list version changes. Requests the device pushes back (code reads, turn
 * events, session checks) arrive through AtenderAsync, which answers with status 200 JSON. Every
 * device call goes through ChamarAsync, which shares one session string and logs in again when the
 * device rejects it; _erro and _vistaEm are written by both paths and read by Estado.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

public sealed partial class ControlId : IDriverCatraca, IAsyncDisposable {
    /// <summary>
    /// One client is shared by all instances, and its 10-second timeout bounds each device call,
    /// including the login.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http =
        new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Contingency user ids are this base plus the credential's index in the valid list, so index
    /// 202 gets id 1_000_000_202.
    /// </summary>
    private const long BaseUsuarios = 1_000_000_000;

    /// <summary>
    /// Users and QR codes are sent in batches of this size: 450 valid codes take batches of 200,
    /// 200 and 50, each sent as two create calls.
    /// </summary>
    private const int LoteCarga = 200;

    /// <summary>
    /// This is the pause between loop passes; Estado counts the device offline after three of these
    /// (90 seconds) without contact.
    /// </summary>
    private static readonly TimeSpan IntervaloSaude = TimeSpan.FromSeconds(30);

    /// <summary>
    /// This is the minimum gap between two contingency-list uploads, even if the list version
    /// changes more often.
    /// </summary>
    private static readonly TimeSpan IntervaloCarga = TimeSpan.FromMinutes(5);

    private readonly Decisor _decisor;
    private readonly Credenciais _lista;
    private readonly int _portaLan;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();

    private string? _sessao;
    /// <summary>
    /// Starting at -1 makes the first comparison differ from any list version of zero or more, so
    /// the first eligible pass uploads.
    /// </summary>
    private long _versaoGravada = -1;
    /// <summary>
    /// Holds the last time the device was heard from; it is updated by incoming requests,
    /// successful session checks and a completed configuration.
    /// </summary>
    private DateTime _vistaEm;
    private string? _erro;
    /// <summary>
    /// Until this is set, each loop pass retries ConfigurarAsync instead of checking the session.
    /// </summary>
    private bool _configurada;
    /// <summary>
    /// It starts at DateTime.MinValue, so the first eligible upload runs at once.
    /// </summary>
    private DateTime _proximaCarga;

    public CatracaConfig Config { get; }

    /// <summary>
    /// Online means contact within the last 90 seconds; Erro shows the latest message recorded by a
    /// failed call or loop pass.
    /// </summary>
    public CatracaEstado Estado =>
        new () { Id = Config.Id, Online = DateTime.UtcNow - _vistaEm < IntervaloSaude * 3, Erro = _erro };

    /// <summary>
    /// With manter false no background loop starts, so this instance never configures the device or
    /// checks its session.
    /// </summary>
    public ControlId(CatracaConfig config, Decisor decisor, Credenciais lista, int portaLan, ILogger logger, bool manter = true) {
        Config = config;
        _decisor = decisor;
        _lista = lista;
        _portaLan = portaLan;
        _logger = logger;
        if (manter) {
            // The loop runs unawaited; DisposeAsync cancels _cts to end it.
            _ = Task.Run(() => ManterAsync(_cts.Token));
        }
    }

    /// <summary>
    /// The port defaults to 80 when the config gives none.
    /// </summary>
    private string Base => $"http://{Config.Endereco}:{Config.Porta ?? 80}";

    public async Task AtenderAsync(HttpListenerContext ctx, string sufixo) {
        // Any incoming request counts as contact for Estado, even one that later fails.
        _vistaEm = DateTime.UtcNow;
        using var leitor = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var corpo = await leitor.ReadToEndAsync();
        object resposta;
        try {
            // The five read routes share one handler, turn events go to Giro, and session checks
            // are always answered as valid. Any other route gets an empty object.
            resposta = sufixo switch {
                "new_qrcode.fcgi" or "new_card.fcgi" or "new_user_identified.fcgi" or "new_uhf_tag.fcgi"
                    or "new_user_id_and_password.fcgi" =>
                    await LeituraAsync(Campos(ctx.Request.QueryString, corpo)),
                "api/notifications/catra_event" => Giro(corpo),
                "session_is_valid.fcgi" => new
                    {
                        session_is_valid = true,
                    },
                _ => new
                    {
                    },
            };
        }
        catch (Exception e) {
            _logger.LogError(e, "Control iD {K}: falha em {S}", Config.Id, sufixo);
            // An exception becomes a denial for portal 1, so the device still receives a
            // well-formed reply.
            resposta = Negar("Falha no sistema", 1);
        }
        await Escrever(ctx.Response, resposta);
    }

    /// <summary>
    /// Builds the denial reply: user 0, no image, no actions, and mensagem as the message.
    /// </summary>
    private static object Negar(string mensagem, int portal) {
        return new
            {
                result = new
                    {
                        @event = 6,
                        user_id = 0,
                        user_name = "",
                        user_image = false,
                        portal_id = portal,
                        actions = Array.Empty<object>(),
                        message = mensagem,
                    },
            };
    }

    /// <summary>
    /// Normalises the event name by uppercasing it, turning underscores into spaces and dropping
    /// "EVENT ", so "event_give_up" becomes "GIVE UP". A name starting with TURN reports a
    /// completed turn (true) to the decisor and one starting with GIVE UP an abandoned one (false);
    /// others are ignored. Every path replies with an empty object.
    /// </summary>
    private object Giro(string corpo) {
        try {
            using var doc = JsonDocument.Parse(corpo);
            var evento = doc.RootElement.TryGetProperty("event", out var e)
                         && e.TryGetProperty("name", out var n) ? n.GetString() : null;
            // A missing event or name becomes an empty string, which matches neither case.
            var nome = (evento ?? "").ToUpperInvariant().Replace('_', ' ').Replace("EVENT ", "").Trim();
            if (nome.StartsWith("TURN")) {
                _decisor.Giro(Config.Id, true);
                return new
                    {
                    };
            }
            if (nome.StartsWith("GIVE UP")) {
                _decisor.Giro(Config.Id, false);
            }
        }
        catch (JsonException) {
            // Malformed JSON is logged and still answered with an empty object.
            _logger.LogWarning("Control iD {K}: catra_event ilegível: {C}", Config.Id, corpo);
        }
        return new
            {
            };
    }

    // Firmware antigo manda query; este manda JSON; qualquer um vale.
    internal static Dictionary<string, string> Campos(System.Collections.Specialized.NameValueCollection query, string corpo) {
        // Keys compare case-insensitively; query values go in first and body fields with the same
        // name overwrite them.
        var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var nome in query.AllKeys.OfType<string>()) {
            campos[nome] = query[nome] ?? "";
        }
        var limpo = corpo.TrimStart();
        if (limpo.StartsWith('{')) {
            try {
                using var doc = JsonDocument.Parse(limpo);
                foreach (var p in doc.RootElement.EnumerateObject()) {
                    // Non-string JSON values keep their raw text, so the number 42 becomes "42"
                    // and a nested object stays as JSON text.
                    campos[p.Name] = p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString()! : p.Value.GetRawText();
                }
            }
            catch (JsonException) { }
        }
        else {
            // A body that does not start with '{' is read as form encoding; an empty body adds
            // nothing.
            var form = System.Web.HttpUtility.ParseQueryString(corpo);
            foreach (var nome in form.AllKeys.OfType<string>()) {
                campos[nome] = form[nome] ?? "";
            }
        }
        return campos;
    }

    /// <summary>
    /// "ambos" maps to both, "saida" to anticlockwise and anything else to clockwise. invertida
    /// swaps the two rotating directions, so "saida" on an inverted unit gives clockwise.
    /// </summary>
    internal static string Allow(string sentido, bool invertida) => sentido switch {
        "ambos" => "both",
        "saida" => invertida ? "clockwise" : "anticlockwise",
        _ => invertida ? "anticlockwise" : "clockwise",
    };

    /// <summary>
    /// ok only means the device sent a 2xx reply; with no earlier error recorded, a generic message
    /// is used.
    /// </summary>
    public async Task<(bool ok, string? erro)> LiberarAsync(string sentido, CancellationToken ct) {
        var r = await ChamarAsync("execute_actions.fcgi", new { actions = new[] { new { action = "catra", parameters = "allow=" + Allow(sentido, Config.Invertida) } } }, ct);
        return r == null ? (false, _erro ?? "A catraca não respondeu.") : (true, null);
    }

    /// <summary>
    /// Each pass either configures or checks the session, then may upload the list. Other
    /// exceptions are stored in _erro and the loop continues, while cancellation ends it.
    /// </summary>
    private async Task ManterAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                if (!_configurada) {
                    _configurada = await ConfigurarAsync(ct);
                }
                else if (await ChamarAsync("session_is_valid.fcgi", new { }, ct) != null) {
                    _vistaEm = DateTime.UtcNow;
                }
                if (_configurada && Config.Contingencia && _lista.Versao != _versaoGravada && DateTime.UtcNow >= _proximaCarga) {
                    // The next slot is set before uploading, so a failed upload is not retried
                    // until five minutes pass.
                    _proximaCarga = DateTime.UtcNow + IntervaloCarga;
                    await GravarListaAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) {
                _erro = e.Message;
                _logger.LogWarning("Control iD {K} ({E}): {Erro}", Config.Id, Config.Endereco, e.Message);
            }
            try {
                await Task.Delay(IntervaloSaude, ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Finds the local address that routes to the device and builds this listener's URL. It reuses
    /// or creates the device's server record tagged with a fixed owner, sets the record's hostname
    /// to that URL, then points identification and monitoring settings at it. A failed required
    /// step returns false so the loop retries on its next pass.
    /// </summary>
    private async Task<bool> ConfigurarAsync(CancellationToken ct) {
        var ip = await IpLocalParaAsync(Config.Endereco, ct);
        var url = $"http://{ip}:{_portaLan}/controlid/{Config.Token}";
        var devices = await ChamarAsync("load_objects.fcgi", new { objects = "devices", where = new { devices = new { owner = "dravonix" } } }, ct);
        if (devices is not { } d) {
            return false;
        }
        long servidor;
        if (d.TryGetProperty("devices", out var lista) && lista.GetArrayLength() > 0) {
            // Only the first matching record is reused.
            servidor = lista[0].GetProperty("id").GetInt64();
            if (await ChamarAsync("modify_objects.fcgi", new { objects = "devices", values = new { hostname = url }, where = new { devices = new { id = servidor } } }, ct) == null) {
                return false;
            }
        }
        else {
            var novo = await ChamarAsync("create_objects.fcgi", new { objects = "devices", values = new[] { new { owner = "dravonix", hostname = url, name = "" } } }, ct);
            if (novo is not { } nd) {
                return false;
            }
            servidor = nd.GetProperty("ids")[0].GetInt64();
        }
        // All setting values are sent as strings; the offline flag follows Config.Contingencia.
        if (await ChamarAsync("set_configuration.fcgi", new
            {
                catra_configuration = new { online = "1", qrcode_read_invert = "0" },
                idclass = new
                {
                    server_id = servidor.ToString(),
                    recovery_time = "3000",
                    max_request_attempts = "3",
                    offline = Config.Contingencia ? "1" : "0",
                },
                monitoring = new
                {
                    server_host = ip.ToString(),
                    server_port = _portaLan.ToString(),
                    server_path = "controlid/" + Config.Token + "/api/notifications",
                    timeout = "3000",
                },
            }, ct) == null) {
            return false;
        }
        // These calls are silent and their results ignored, so a failure here does not stop
        // configuration.
        foreach (var grupo in new[] { "barras", "face_id" }) {
            await ChamarAsync("set_configuration.fcgi", new System.Collections.Generic.Dictionary<string, object> {
                [grupo] = new { push_access_rule_id = "0" },
            }, ct, true);
        }
        if (!Config.Contingencia) {
            // Without contingency, any users left from an earlier upload are removed.
            await ApagarListaAsync(ct);
        }
        _erro = null;
        _vistaEm = DateTime.UtcNow;
        _logger.LogInformation("Control iD {K} ({E}) configurada: leituras em {U}", Config.Id, Config.Endereco, url);
        return true;
    }

    private async Task GravarListaAsync(CancellationToken ct) {
        // The version is read before the list, so changes applied during the upload leave the
        // version different and cause another upload later.
        var versao = _lista.Versao;
        var validos = _lista.Validos();
        // The list is wiped and rebuilt in full; users with registration "dravonix" mark the rows
        // this class owns.
        await ApagarListaAsync(ct);
        for (var i = 0; i < validos.Count; i += LoteCarga) {
            var lote = validos.Skip(i).Take(LoteCarga).Select((c, j) => (ID: BaseUsuarios + i + j, C: c)).ToList();
            // Each user's name is Decisor.Display of the credential's name, or of its code when
            // the name is null.
            if (await ChamarAsync("create_objects.fcgi", new { objects = "users", values = lote.Select(x => new { id = x.ID, name = Decisor.Display(x.C.Nome ?? x.C.Codigo), registration = "dravonix" }) }, ct) == null) {
                // A failed batch returns without recording the version, leaving the device partly
                // filled; a later eligible pass wipes it and starts again.
                return;
            }
            // Each QR code points at the user created with the same id in this batch.
            if (await ChamarAsync("create_objects.fcgi", new { objects = "qrcodes", values = lote.Select(x => new { value = x.C.Codigo, user_id = x.ID }) }, ct) == null) {
                return;
            }
        }
        _versaoGravada = versao;
        _logger.LogInformation("Control iD {K}: lista de contingência com {N} códigos gravada", Config.Id, validos.Count);
    }

    private Task ApagarListaAsync(CancellationToken ct)
        => ChamarAsync("destroy_objects.fcgi", new { objects = "users", where = new { users = new { registration = "dravonix" } } }, ct, silencioso: true);

    /// <summary>
    /// Posts JSON with the session in the query string, logging in first when no session is held. A
    /// 401, or a failed reply mentioning "session" in any case, clears the session and tries once
    /// more; after two attempts it returns null.
    /// </summary>
    private async Task<JsonElement?> ChamarAsync(string rota, object corpo, CancellationToken ct, bool silencioso = false) {
        for (var tentativa = 0; tentativa < 2; tentativa++) {
            if (_sessao == null && !await EntrarAsync(ct)) {
                return null;
            }
            using var resp = await Http.PostAsync($"{Base}/{rota}?session={_sessao}",
                new StringContent(JsonHelper.SerializePolymorphic(corpo), Encoding.UTF8, "application/json"), ct);
            var texto = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized || (texto.Contains("session", StringComparison.OrdinalIgnoreCase) && !resp.IsSuccessStatusCode)) {
                _sessao = null;
                continue;
            }
            // Other non-2xx replies return null and, unless silencioso, record the route, status
            // and body in _erro.
            if (!resp.IsSuccessStatusCode) {
                if (!silencioso) {
                    _erro = $"{rota}: HTTP {(int)resp.StatusCode} {texto}";
                    _logger.LogWarning("Control iD {K}: {Erro}", Config.Id, _erro);
                }
                return null;
            }
            // An empty success body yields an empty object.
            return texto.Length == 0 ? JsonDocument.Parse("{}").RootElement : JsonDocument.Parse(texto).RootElement.Clone();
        }
        return null;
    }

    private async Task<bool> EntrarAsync(CancellationToken ct) {
        // Login and password default to admin/admin when the config has none.
        using var resp = await Http.PostAsJsonAsync($"{Base}/login.fcgi", new { login = Config.Usuario ?? "admin", password = Config.Senha ?? "admin" }, ct);
        if (!resp.IsSuccessStatusCode) {
            _erro = resp.StatusCode == HttpStatusCode.Unauthorized
                ? "Usuário ou senha da catraca recusados."
                : $"login: HTTP {(int)resp.StatusCode}";
            return false;
        }
        var doc = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A success reply without a session property counts as a failed login.
        _sessao = doc.TryGetProperty("session", out var s) ? s.GetString() : null;
        if (_sessao == null) {
            _erro = "login sem sessão na resposta.";
        }
        return _sessao != null;
    }

    private static async Task<IPAddress> IpLocalParaAsync(string endereco, CancellationToken ct) {
        // A host name resolves to its first IPv4 address; with none, First throws and the loop
        // records the error.
        var ip = IPAddress.TryParse(endereco, out var fixo)
            ? fixo
            : (await Dns.GetHostAddressesAsync(endereco, ct)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        // Conectar UDP não manda pacote nenhum: só escolhe a interface de saída.
        using var s = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // The port only serves to choose a route; no packet is sent.
        s.Connect(ip, 80);
        return ((IPEndPoint)s.LocalEndPoint!).Address;
    }

    /// <summary>
    /// Status is always 200, and the length is set before writing so the body is sent with a fixed
    /// size.
    /// </summary>
    private static async Task Escrever(HttpListenerResponse res, object corpo) {
        var bytes = Encoding.UTF8.GetBytes(JsonHelper.SerializePolymorphic(corpo));
        res.StatusCode = 200;
        res.ContentType = "application/json";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    /// <summary>
    /// Signals the loop to stop but does not wait for it to finish.
    /// </summary>
    public async ValueTask DisposeAsync() {
        _cts.Cancel();
        _cts.Dispose();
        await ValueTask.CompletedTask;
    }
}
