using System.Net;
using System.Reflection;
using System.Text;

namespace RallaTra.Bandeja.Tests;

/// <summary>Serviço de teste: responde /estado, /teste e /atualizar como o cliente responderia.</summary>
public sealed class ServicoDeTeste : IDisposable
{
    private readonly HttpListener _listener = new();
    public int Porta { get; }
    public string? Estado { get; set; }
    public (int Status, string Corpo) Teste { get; set; } = (200, "{\"ok\":true,\"erro\":null}");
    public string Atualizar { get; set; } = "{\"mensagem\":\"\"}";
    public List<string> Pedidos { get; } = [];

    public ServicoDeTeste()
    {
        // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
        // HttpListener can take that same port number.
        var livre = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Porta}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // After Dispose closes the listener, GetContextAsync throws, and returning here
                // ends the serving loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Tests read Pedidos from another thread, so adds are locked. Each entry is
                // method, unescaped path with query, and the tray header value, e.g. "POST
                // /teste?porta=RAW:Térmica 1".
                lock (Pedidos) Pedidos.Add($"{ctx.Request.HttpMethod} {Uri.UnescapeDataString(ctx.Request.Url!.PathAndQuery)} {ctx.Request.Headers["X-Dravonix-Bandeja"]}");
                // A null Estado gives 503 with an empty body, the case the first test expects to
                // show as a stopped service.
                var (status, corpo) = ctx.Request.Url.AbsolutePath switch
                {
                    "/estado" => Estado is null ? (503, "") : (200, Estado),
                    "/teste" => Teste,
                    "/atualizar" => (200, Atualizar),
                    _ => (404, "{}")
                };
                var bytes = Encoding.UTF8.GetBytes(corpo);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A Bandeja de verdade na thread de interface dos testes, com o laço de mensagens do WinForms.
/// O WinForms do Mono tem um só laço por processo: todas as Bandejas dos testes usam o mesmo.
/// </summary>
public sealed class TelaDeTeste : IDisposable
{
    private const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Lazy ensures the UI thread and its loop are created once per process and then shared by
    /// every TelaDeTeste.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Tela = new(() =>
    {
        SynchronizationContext? contexto = null;
        using var pronto = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            // Creating a control on this thread installs the WinForms SynchronizationContext,
            // which is captured before Application.Run blocks the thread.
            var controle = new Control();
            controle.CreateControl();
            contexto = SynchronizationContext.Current;
            pronto.Set();
            Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Waits until the context has been captured, so the value returned is never null.
        pronto.Wait();
        return contexto!;
    });
    private readonly SynchronizationContext _tela = Tela.Value;
    private readonly Bandeja _bandeja;

    /// <summary>Balões mostrados até agora, contados pelo evento do ícone.</summary>
    public int BaloesMostrados { get; private set; }

    public TelaDeTeste(int porta)
    {
        _bandeja = NaTela(() => new Bandeja(porta));
        // The handler is attached on the UI thread, so BaloesMostrados is only incremented there.
        _tela.Send(_ => Icone.BalloonTipShown += (_, _) => BaloesMostrados++, null);
    }

    private T NaTela<T>(Func<T> f)
    {
        T r = default!;
        // Send blocks until f has run on the UI thread, so r is set when it returns.
        _tela.Send(_ => r = f(), null);
        return r;
    }

    /// <summary>Chama um método assíncrono privado da Bandeja na thread da tela.</summary>
    public Task ChamarAsync(string metodo, params object[] args)
    {
        var fim = new TaskCompletionSource<bool>();
        // Post rather than Send, so a tray method that stops on a message box does not block the
        // test thread; the TaskCompletionSource carries completion or the exception back.
        _tela.Post(async _ =>
        {
            try { await (Task)typeof(Bandeja).GetMethod(metodo, Privado)!.Invoke(_bandeja, args)!; fim.SetResult(true); }
            catch (Exception e) { fim.SetException(e); }
        }, null);
        return fim.Task;
    }

    public object Impressora(string nome, string porta)
    {
        var tipo = typeof(Bandeja).GetNestedType("Impressora", BindingFlags.NonPublic)!;
        var imp = Activator.CreateInstance(tipo)!;
        tipo.GetProperty("Nome")!.SetValue(imp, nome);
        tipo.GetProperty("Porta")!.SetValue(imp, porta);
        return imp;
    }

    /// <summary>
    /// The icon lives in the private _icone field and is reached by reflection on every read.
    /// </summary>
    private NotifyIcon Icone => (NotifyIcon)typeof(Bandeja).GetField("_icone", Privado)!.GetValue(_bandeja)!;

    public (string Texto, int Cor) Estado() => NaTela(() =>
    {
        using var bmp = Icone.Icon.ToBitmap();
        // Samples one pixel of the icon bitmap as ARGB so tests can compare it with the expected
        // state colour.
        return (Icone.Text, bmp.GetPixel(24, 24).ToArgb());
    });

    public List<string> Menu() => NaTela(() => Icone.ContextMenuStrip!.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList());

    private List<Form> Janelas(string tipo) => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == tipo).ToList();

    public List<string> Baloes() => NaTela(() => Janelas("BalloonWindow").Select(f => f.Text).ToList());

    /// <summary>Texto da caixa de mensagem aberta (a Bandeja fica parada nela), que é fechada.</summary>
    public async Task<string> FecharMensagemAsync()
    {
        // Polls up to 200 times at 25 ms, about five seconds, before giving up.
        for (var i = 0; i < 200; i++)
        {
            var texto = NaTela(() =>
            {
                var caixa = Janelas("MessageBoxForm").FirstOrDefault();
                if (caixa is null) return null;
                var t = (string)caixa.GetType().GetField("msgbox_text", Privado)!.GetValue(caixa);
                caixa.Close();
                return t;
            });
            if (texto is not null) return texto;
            await Task.Delay(25);
        }
        throw new TimeoutException("nenhuma caixa de mensagem abriu");
    }

    /// <summary>
    /// Runs the private Sair on the UI thread; the shared message loop stays alive for later tests.
    /// </summary>
    public void Dispose() => _tela.Send(_ => typeof(Bandeja).GetMethod("Sair", Privado)!.Invoke(_bandeja, null), null);
}

public class BandejaTests
{
    private const string Impressoras = "\"impressoras\":[{\"nome\":\"Térmica\",\"porta\":\"RAW:Térmica\"},{\"nome\":\"Cozinha\",\"porta\":\"RAW:Cozinha\"}]";

    [Fact]
    public async Task Cor_e_dica_do_icone_seguem_o_estado_do_servico()
    {
        using var servico = new ServicoDeTeste();
        using var tela = new TelaDeTeste(servico.Porta);
        async Task<(string, int)> Com(string? estado)
        {
            servico.Estado = estado;
            await tela.ChamarAsync("AtualizarAsync");
            return tela.Estado();
        }

        Assert.Equal(("RallaTra — serviço parado", Color.Firebrick.ToArgb()), await Com(null));
        Assert.Equal(("RallaTra — sem conexão com o servidor", Color.Firebrick.ToArgb()), await Com("{\"conectado\":false,\"pendente\":true}"));
        Assert.Equal(("RallaTra — código K7X2", Color.DarkOrange.ToArgb()), await Com("{\"conectado\":true,\"pendente\":true,\"codigo_vinculo\":\"K7X2\"}"));
        Assert.Contains("Copiar código (K7X2)", tela.Menu());
        // Repeating the same pending code must not raise a second balloon, so the count stays at
        // 1.
        await Com("{\"conectado\":true,\"pendente\":true,\"codigo_vinculo\":\"K7X2\"}");
        Assert.Equal(["Informe o código K7X2 ao administrador do RallaTra."], tela.Baloes());
        Assert.Equal(1, tela.BaloesMostrados);
        // One of two turnstiles online gives orange; with every one online the next state is
        // green.
        Assert.Equal(("RallaTra — Loja · 1/2 catraca(s)", Color.DarkOrange.ToArgb()),
            await Com("{\"conectado\":true,\"conta\":\"Loja\",\"catracas\":[{\"nome\":\"A\",\"online\":true},{\"nome\":\"B\",\"online\":false}]}"));
        Assert.Equal(("RallaTra — Loja · 1/1 catraca(s)", Color.SeaGreen.ToArgb()),
            await Com("{\"conectado\":true,\"conta\":\"Loja\",\"catracas\":[{\"nome\":\"A\",\"online\":true}]}"));
        Assert.Equal(("RallaTra — Loja · 2 impressora(s)", Color.SeaGreen.ToArgb()), await Com("{\"conectado\":true,\"conta\":\"Loja\"," + Impressoras + "}"));
        Assert.Contains("Imprimir página de teste", tela.Menu());
    }

    [Fact]
    public async Task Teste_de_impressao_avisa_o_envio_ou_mostra_o_erro_do_servico()
    {
        using var servico = new ServicoDeTeste();
        using var tela = new TelaDeTeste(servico.Porta);

        await tela.ChamarAsync("ImprimirTesteAsync", tela.Impressora("Térmica", "RAW:Térmica"));
        Assert.Contains("Teste enviado para Térmica.", tela.Baloes());
        // The trailing 1 is the header value the tray sends with each request.
        Assert.Contains("POST /teste?porta=RAW:Térmica 1", servico.Pedidos);

        servico.Teste = (422, "{\"ok\":false,\"erro\":\"sem papel\"}");
        // Not awaited yet: the tray waits on the error box, which FecharMensagemAsync reads and
        // closes before the call can finish.
        var falha = tela.ChamarAsync("ImprimirTesteAsync", tela.Impressora("Cozinha", "RAW:Cozinha"));
        Assert.Equal("Não imprimiu em Cozinha:\n\nsem papel", await tela.FecharMensagemAsync());
        await falha;
    }

    [Fact]
    public async Task Procurar_atualizacao_mostra_a_mensagem_do_servico()
    {
        using var servico = new ServicoDeTeste { Atualizar = "{\"mensagem\":\"Este computador já está na versão mais nova (1.0.0).\"}" };
        using var tela = new TelaDeTeste(servico.Porta);

        await tela.ChamarAsync("ProcurarAtualizacaoAsync");
        Assert.Contains("Este computador já está na versão mais nova (1.0.0).", tela.Baloes());
        // Confirms the check is a POST carrying the same tray header value.
        Assert.Contains("POST /atualizar 1", servico.Pedidos);
    }
}
