// Substituto simples da catraca Control iD: a catraca é um aparelho com API HTTP e não é refeita
// aqui. Este programa atende as chamadas que o RallaTra.Client faz (login, objetos em memória,
// configuração, sessão, ações) e, por comandos digitados, age como a catraca:
//   qrcode CODIGO | cartao CODIGO  → manda a leitura ao endereço (hostname) que o cliente configurou
//   giro | desistencia             → manda o giro ou a desistência ao caminho de monitoramento
// Uso: dotnet run --project stubs/ControlId -- [--porta 8081] [--usuario admin] [--senha admin]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

// Two loops share in-memory state. A background task reads console lines and posts JSON to
// addresses taken from the stored devices table and the monitoring configuration. The main loop
// answers each HTTP request by passing its route, its session query value and its parsed body to
// Atender. Atender, Callback and Monitoramento all take the same lock, so tables and configuration
// are read and changed one at a time. Every route except login needs a session that login
// returned.
string Opcao(string nome, string padrao) => args.SkipWhile(a => a != nome).Skip(1).FirstOrDefault() ?? padrao;

var porta = int.Parse(Opcao("--porta", "8081"));
var usuario = Opcao("--usuario", "admin");
var senha = Opcao("--senha", "admin");
var sessoes = new HashSet<string>();
var tabelas = new Dictionary<string, List<JsonObject>>();
var configuracao = new JsonObject();
var proximoId = 1L;
var trava = new object();
using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
listener.Start();
Console.WriteLine($"controlid: ouvindo http://127.0.0.1:{porta}/ (usuário {usuario})");

_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } linha)
    {
        var partes = linha.Trim().Split(' ', 2);
        try
        {
            var (url, corpo) = partes[0] switch
            {
                "qrcode" => (Callback() + "/new_qrcode.fcgi", new JsonObject { ["qrcode_value"] = partes[1], ["portal_id"] = 1 }),
                "cartao" => (Callback() + "/new_card.fcgi", new JsonObject { ["card_value"] = partes[1], ["portal_id"] = 1 }),
                "giro" => (Monitoramento(), Evento("TURN")),
                "desistencia" => (Monitoramento(), Evento("GIVE UP")),
                _ => (null, null)
            };
            if (url is null) { Console.WriteLine("comandos: qrcode COD | cartao COD | giro | desistencia"); continue; }
            var resposta = await http.PostAsync(url, new StringContent(corpo!.ToJsonString(), Encoding.UTF8, "application/json"));
            Console.WriteLine($"-> {url}: {(int)resposta.StatusCode} {await resposta.Content.ReadAsStringAsync()}");
        }
        catch (Exception ex) { Console.WriteLine($"-> falhou: {ex.Message}"); }
    }
});

while (true)
{
    var ctx = await listener.GetContextAsync();
    var rota = ctx.Request.Url!.AbsolutePath.Trim('/');
    var texto = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
    Console.WriteLine($"<- {rota} {texto}");
    var corpo = JsonNode.Parse(texto.Length == 0 ? "{}" : texto) as JsonObject ?? new JsonObject();
    int status;
    JsonNode resposta;
    lock (trava) (status, resposta) = Atender(rota, ctx.Request.QueryString["session"], corpo);
    var bytes = Encoding.UTF8.GetBytes(resposta.ToJsonString());
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}

(int, JsonNode) Atender(string rota, string? sessao, JsonObject corpo)
{
    if (rota == "login.fcgi")
    {
        if ((string?)corpo["login"] != usuario || (string?)corpo["password"] != senha)
            return (401, new JsonObject { ["error"] = "Invalid login or password" });
        var nova = Guid.NewGuid().ToString("N");
        sessoes.Add(nova);
        return (200, new JsonObject { ["session"] = nova });
    }
    if (sessao is null || !sessoes.Contains(sessao))
        return (401, new JsonObject { ["error"] = "Invalid session" });

    var objetos = (string?)corpo["objects"] ?? "";
    var tabela = tabelas.TryGetValue(objetos, out var t) ? t : tabelas[objetos] = [];
    var onde = corpo["where"]?[objetos] as JsonObject;
    bool Casa(JsonObject o) => onde is null || onde.All(c => o[c.Key]?.ToJsonString() == c.Value?.ToJsonString());

    switch (rota)
    {
        case "session_is_valid.fcgi":
            return (200, new JsonObject { ["session_is_valid"] = true });
        case "load_objects.fcgi":
            return (200, new JsonObject { [objetos] = new JsonArray(tabela.Where(Casa).Select(o => o.DeepClone()).ToArray()) });
        case "create_objects.fcgi":
            var ids = new JsonArray();
            foreach (var valor in corpo["values"]!.AsArray().OfType<JsonObject>())
            {
                var novo = (JsonObject)valor.DeepClone();
                novo["id"] ??= proximoId++;
                tabela.Add(novo);
                ids.Add(novo["id"]!.DeepClone());
            }
            return (200, new JsonObject { ["ids"] = ids });
        case "modify_objects.fcgi":
            var mudados = tabela.Where(Casa).ToList();
            foreach (var o in mudados)
                foreach (var (campo, valor) in corpo["values"]!.AsObject()) o[campo] = valor?.DeepClone();
            return (200, new JsonObject { ["changes"] = mudados.Count });
        case "destroy_objects.fcgi":
            var apagados = tabela.Where(Casa).ToList();
            tabela.RemoveAll(apagados.Contains);
            // Apagar um usuário apaga os QR Codes dele, como no aparelho.
            if (objetos == "users" && tabelas.TryGetValue("qrcodes", out var qrs))
                qrs.RemoveAll(q => apagados.Any(u => u["id"]?.ToJsonString() == q["user_id"]?.ToJsonString()));
            return (200, new JsonObject { ["changes"] = apagados.Count });
        case "set_configuration.fcgi":
            foreach (var (grupo, valores) in corpo) configuracao[grupo] = valores?.DeepClone();
            return (200, new JsonObject());
        case "execute_actions.fcgi":
            Console.WriteLine($"   catraca: {corpo["actions"]?.ToJsonString()}");
            return (200, new JsonObject());
        default:
            return (404, new JsonObject { ["error"] = "not found" });
    }
}

string Callback()
{
    lock (trava)
        return tabelas.GetValueOrDefault("devices")?.Select(d => (string?)d["hostname"]).LastOrDefault(h => !string.IsNullOrEmpty(h))
            ?? throw new InvalidOperationException("nenhum servidor configurado (devices.hostname)");
}

string Monitoramento()
{
    lock (trava)
    {
        var m = configuracao["monitoring"] ?? throw new InvalidOperationException("monitoramento não configurado");
        return $"http://{m["server_host"]}:{m["server_port"]}/{m["server_path"]}/catra_event";
    }
}

static JsonObject Evento(string nome) => new() { ["event"] = new JsonObject { ["name"] = nome, ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() } };
