// Substituto simples do leitor facial Topdata: o leitor é um aparelho e não é refeito aqui.
// Como ele, liga-se ao cliente (ws://127.0.0.1:<PortaTopdataFacial>/pub/chat), registra-se com o
// número de série (cmd "reg") e, para cada código digitado, manda um registro "sendlog" com a hora
// e o qrcode. "velho CODIGO" manda um registro de um minuto atrás. Mostra tudo o que recebe
// (a resposta com access e message, e o setdevinfo).
// Uso: dotnet run --project stubs/TopdataFacial -- [--url ws://127.0.0.1:7792/pub/chat] [--sn SERIE]
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

string Opcao(string nome, string padrao) => args.SkipWhile(a => a != nome).Skip(1).FirstOrDefault() ?? padrao;

var url = Opcao("--url", "ws://127.0.0.1:7792/pub/chat");
var sn = Opcao("--sn", "FACIAL01");
using var ws = new ClientWebSocket();
await ws.ConnectAsync(new Uri(url), CancellationToken.None);
Console.WriteLine($"facial {sn}: conectado em {url}");

async Task EnviarAsync(JsonObject msg)
{
    await ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
    Console.WriteLine($"-> {msg.ToJsonString()}");
}

_ = Task.Run(async () =>
{
    var buffer = new byte[64 * 1024];
    while (ws.State == WebSocketState.Open)
    {
        var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
        if (r.MessageType == WebSocketMessageType.Close) break;
        Console.WriteLine($"<- {Encoding.UTF8.GetString(buffer, 0, r.Count)}");
    }
    Console.WriteLine("facial: desconectado");
    Environment.Exit(0);
});

await EnviarAsync(new JsonObject { ["cmd"] = "reg", ["sn"] = sn });
var indice = 0;
while (await Console.In.ReadLineAsync() is { } linha)
{
    var partes = linha.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (partes.Length == 0) continue;
    var velho = partes[0] == "velho" && partes.Length > 1;
    var hora = DateTime.Now.AddSeconds(velho ? -60 : 0).ToString("yyyy-MM-dd HH:mm:ss");
    await EnviarAsync(new JsonObject
    {
        ["cmd"] = "sendlog", ["sn"] = sn, ["count"] = 1, ["logindex"] = indice++,
        ["record"] = new JsonArray(new JsonObject { ["enrollid"] = 0, ["time"] = hora, ["qrcode"] = partes[velho ? 1 : 0] })
    });
}
await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
