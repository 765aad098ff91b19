// Substituto simples do hub RallaTra: o hub de verdade é um servidor que comanda outras máquinas
// e não é refeito aqui. Este só deixa o cliente trabalhar nesta máquina:
//   - aceita clientes WebSocket (--url, padrão http://127.0.0.1:8080/clients/);
//   - mostra cada mensagem recebida, uma linha cada, com o número da conexão;
//   - manda a todos os clientes cada linha digitada na entrada padrão (uma mensagem JSON),
//     ou só à conexão N quando a linha começa com "#N ";
//   - responde sozinho só onde o cliente espera resposta: REGISTRATION, DEVICE_HELLO,
//     ACESSO_CONSULTA (libera só os códigos de --liberar) e ACESSO_EVENTO.
// Uso: dotnet run --project stubs/Hub -- [--url URL] [--conta NOME] [--liberar COD1,COD2]
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

string Opcao(string nome) => args.SkipWhile(a => a != nome).Skip(1).FirstOrDefault() ?? "";

var url = Opcao("--url") is { Length: > 0 } u ? u : "http://127.0.0.1:8080/clients/";
var conta = Opcao("--conta");
var liberados = Opcao("--liberar").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
var clientes = new ConcurrentDictionary<int, (WebSocket Ws, SemaphoreSlim Trava)>();
var proximo = 0;

var listener = new HttpListener();
var prefixo = url.EndsWith('/') ? url : url + "/";
listener.Prefixes.Add(prefixo);
// O cliente usa ws://localhost:8080/clients por padrão: o mesmo endereço com o outro nome.
if (prefixo.Contains("//127.0.0.1:")) listener.Prefixes.Add(prefixo.Replace("//127.0.0.1:", "//localhost:"));
listener.Start();
Console.WriteLine($"hub: ouvindo {url} | conta={(conta.Length > 0 ? conta : "(pendente)")} | liberar=[{string.Join(",", liberados)}]");

_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } linha)
    {
        if (string.IsNullOrWhiteSpace(linha)) continue;
        // "#N {json}" manda só para a conexão N; sem o prefixo, para todas.
        var destino = linha.StartsWith('#') && int.TryParse(linha[1..].Split(' ')[0], out var n) ? n : (int?)null;
        var mensagem = destino is null ? linha.Trim() : linha[(linha.IndexOf(' ') + 1)..].Trim();
        foreach (var (id, c) in clientes.Where(c => destino is null || c.Key == destino))
            await EnviarAsync(id, c, mensagem);
    }
});

while (true)
{
    var ctx = await listener.GetContextAsync();
    if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
    var id = Interlocked.Increment(ref proximo);
    clientes[id] = (ws, new SemaphoreSlim(1, 1));
    Console.WriteLine($"[#{id}] conectou");
    _ = Task.Run(() => AtenderAsync(id, ws));
}

async Task AtenderAsync(int id, WebSocket ws)
{
    var buffer = new byte[64 * 1024];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);

            var json = Encoding.UTF8.GetString(ms.ToArray());
            Console.WriteLine($"[#{id}] {json}");
            if (Responder(json) is { } resposta && clientes.TryGetValue(id, out var c))
                await EnviarAsync(id, c, JsonHelper.SerializePolymorphic(resposta));
        }
    }
    catch (WebSocketException) { }
    finally
    {
        clientes.TryRemove(id, out _);
        Console.WriteLine($"[#{id}] desconectou");
    }
}

BaseMessage? Responder(string json) => JsonHelper.GetMessageType(json) switch
{
    MessageType.REGISTRATION when JsonHelper.Deserialize<RegistrationMessage>(json) is { } r =>
        new RegOkMessage { Terminals = [$"{r.Tenant}{ChaveDestino.Separador}{r.Nome}"] },
    MessageType.DEVICE_HELLO when JsonHelper.Deserialize<DeviceHelloMessage>(json) is { } h => conta.Length == 0
        ? new DeviceOkMessage { Pendente = true, CodigoVinculo = CodigoDe(h.Segredo) }
        : new DeviceOkMessage
        {
            Conta = conta,
            Computador = h.Maquina,
            Impressoras = h.Impressoras.Select(i => new ImpressoraVinculada { Nome = i.Nome, Porta = i.Porta }).ToList()
        },
    MessageType.ACESSO_CONSULTA when JsonHelper.Deserialize<AcessoConsultaMessage>(json) is { } q =>
        new AcessoDecisaoMessage { ConsultaId = q.ConsultaId, Concedido = liberados.Contains(q.Codigo) },
    MessageType.ACESSO_EVENTO when JsonHelper.Deserialize<AcessoEventoMessage>(json) is { } e =>
        new AcessoEventoOkMessage { EventoIds = e.Eventos.Select(x => x.EventoId).ToList() },
    _ => null
};

// O mesmo segredo dá sempre o mesmo código de vínculo.
static string CodigoDe(string segredo) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(segredo)))[..6];

async Task EnviarAsync(int id, (WebSocket Ws, SemaphoreSlim Trava) c, string json)
{
    await c.Trava.WaitAsync();
    try
    {
        await c.Ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        Console.WriteLine($"[#{id}] <- {json}");
    }
    catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
    finally { c.Trava.Release(); }
}
