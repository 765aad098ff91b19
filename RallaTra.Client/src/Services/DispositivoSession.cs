using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;
using RallaTra.Client.Infrastructure;
using RallaTra.Client.Printing;
using RallaTra.Client.Printing.EscPos;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// Papel <b>dispositivo</b> — modo hardware. A aplicação descobre as impressoras ligadas ao computador, liga-se ao
/// servidor e fica à espera do <b>vínculo</b> feito no painel, mostrando o código de vínculo e o estado.
/// Os jobs chegam sem destino escolhido: o destino é este computador.
/// </summary>
public sealed class DispositivoSession : IAsyncDisposable
{
    private readonly AppSettings _settings;
    private readonly WebSocketConnection _ws;
    private readonly JobLedger _ledger;
    private readonly ProcessadorJobs _processador;
    private readonly Atualizador? _atualizador;
    private readonly Catracas.GerenciadorCatracas? _catracas;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<DispositivoSession> _logger;
    private readonly string _segredo;
    private readonly Func<IReadOnlyList<string>> _impressorasDoSistema;
    private CancellationTokenSource? _cts;

    /// <summary>A fila de uma porta: um canal com um consumidor.</summary>
    private sealed record FilaDaPorta(Channel<PrintJob> Canal, IPrinterDriver Driver);

    private readonly Dictionary<string, FilaDaPorta> _filas = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Task> _consumidores = new();
    private readonly object _trava = new();

    public DispositivoSession(AppSettings settings, WebSocketConnection ws, JobLedger ledger,
        string segredo, ILoggerFactory loggerFactory, Func<IReadOnlyList<string>>? impressorasDoSistema = null, Atualizador? atualizador = null,
        Catracas.GerenciadorCatracas? catracas = null)
    {
        _atualizador = atualizador;
        _catracas = catracas;
        // Turnstile state changes are reflected straight into Estado, so the local screen shows
        // them without polling.
        if (catracas != null) catracas.AoMudarEstado = lista => Estado.Catracas = lista;
        _settings = settings;
        _ws = ws;
        _ledger = ledger;
        _segredo = segredo;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<DispositivoSession>();
        _impressorasDoSistema = impressorasDoSistema ?? PortaImpressora.ImpressorasDoWindows;
        _processador = new ProcessadorJobs(ledger, settings.Resiliencia, ws, $"dispositivo {Environment.MachineName}", _logger);

        Estado.Servidor = settings.Server.WebSocketUrl;
        _ws.OnConnected += AoConectarAsync;
        _ws.OnDisconnected += () => { Estado.Conectado = false; return Task.CompletedTask; };
        _ws.OnMessageReceived += AoReceberAsync;
    }

    public EstadoDispositivo Estado { get; } = new();

    public async Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await _ledger.LoadAsync();

        Estado.Impressoras = Descobrir();
        if (!OperatingSystem.IsWindows())
            _logger.LogWarning("Modo dispositivo descobre impressoras só no Windows. No Linux use terminals.json (--setup).");

        // Both background loops are fire-and-forget and end only through the session token.
        _ = Task.Run(() => DescobertaLoopAsync(_cts.Token), _cts.Token);
        _ = Task.Run(() => TerminalSession.LedgerPurgeLoopAsync(_ledger, _cts.Token), _cts.Token);

        await _ws.StartAsync(_cts.Token);   // loop de reconexão no próprio WebSocketConnection
        _logger.LogInformation("Modo dispositivo | Servidor={S} | Impressoras descobertas: {I}",
            Estado.Servidor, string.Join(", ", Estado.Impressoras.Select(i => i.Nome)));
    }

    /// <summary>
    /// O que este computador tem ligado agora — impressoras do Windows, com a porta RAW de cada.
    /// Ignora as impressoras virtuais (PDF, XPS, OneNote, Fax).
    /// </summary>
    internal List<ImpressoraDescoberta> Descobrir()
        => _impressorasDoSistema()
            .Where(n => !new[] { "PDF", "XPS", "OneNote", "Fax" }.Any(v =>
                n.Contains(v, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => new ImpressoraDescoberta { Nome = n, Porta = $"RAW:{n}" })
            .ToList();

    /// <summary>Redescobre as impressoras a cada intervalo e reenvia o hello quando a lista muda.</summary>
    private async Task DescobertaLoopAsync(CancellationToken ct)
    {
        // The interval never goes below 5 seconds, even when the setting is zero or negative.
        TimeSpan intervalo = TimeSpan.FromSeconds(Math.Max(5, _settings.Dispositivo.IntervaloDescobertaSegundos));

        while (!ct.IsCancellationRequested)
        {
            // The wait comes before the first rediscovery, because StartAsync has already run
            // Descobrir once.
            try { await Task.Delay(intervalo, ct); }
            catch (OperationCanceledException) { break; }

            var agora = Descobrir();
            // The comparison is by port and in order. Descobrir sorts the names, so a mere
            // reordering by the system does not resend the hello; only an added, removed or
            // renamed printer does.
            if (agora.Select(a => a.Porta).SequenceEqual(Estado.Impressoras.Select(i => i.Porta))) continue;

            _logger.LogInformation("Impressoras mudaram: {I}", string.Join(", ", agora.Select(i => i.Nome)));
            Estado.Impressoras = agora;
            EnviarHello();
        }
    }

    private async Task AoConectarAsync()
    {
        Estado.Conectado = true;
        _catracas?.AoConectar();
        // The hello is resent on every reconnection, and the pending ACKs are flushed only after
        // it, so the server knows which device they come from.
        EnviarHello();
        await _processador.EnviarAcksPendentesAsync();
    }

    private void EnviarHello() => _ws.Send(new DeviceHelloMessage
    {
        Segredo = _segredo,
        Maquina = Environment.MachineName,
        Versao = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
        Impressoras = Estado.Impressoras,
        CredenciaisVersao = _catracas?.ListaGuardada.Versao,
        CredenciaisConta = _catracas?.ListaGuardada.ContaId
    });

    private async Task AoReceberAsync(string json)
    {
        switch (JsonHelper.GetMessageType(json))
        {
            case MessageType.DEVICE_OK:
            {
                if (JsonHelper.Deserialize<DeviceOkMessage>(json) is not { } ok) return;
                Estado.Pendente           = ok.Pendente;
                Estado.CodigoVinculo      = ok.CodigoVinculo;
                Estado.Conta              = ok.Conta;
                Estado.Computador         = ok.Computador;
                Estado.Vinculadas         = ok.Impressoras;
                // A DEVICE_OK clears any error shown from an earlier ERROR message.
                Estado.Erro = null;
                if (ok.Pendente) _logger.LogWarning("Aguardando vínculo — informe no painel o código: {C}", ok.CodigoVinculo);
                else _logger.LogInformation("Vinculado | Conta={Conta} | Computador={C} | Impressoras={N}", ok.Conta, ok.Computador, ok.Impressoras.Count);
                break;
            }

            case MessageType.CLIENT_UPDATE:
                if (_atualizador == null) break;
                if (JsonHelper.Deserialize<ClientUpdateMessage>(json) is { } up)
                    _ = _atualizador.AtualizarAsync(up, false, _cts?.Token ?? default);
                break;

            case MessageType.JOB:
                if (JsonHelper.Deserialize<PrintJob>(json) is { } job)
                    await ReceberJobAsync(job);
                break;

            case MessageType.HEARTBEAT:
                // Heartbeats are acknowledged with the machine name as the session id.
                _ws.Send(new HbAckMessage { SessionId = Environment.MachineName });
                break;

            // Catracas — tratadas pelo gerenciador local.
            case MessageType.CATRACAS:
            case MessageType.CREDENCIAIS:
            case MessageType.ACESSO_DECISAO:
            case MessageType.ACESSO_EVENTO_OK:
            case MessageType.CATRACA_LIBERAR:
                if (_catracas != null)
                    await _catracas.AoReceberAsync(JsonHelper.GetMessageType(json)!.Value, json);
                break;

            case MessageType.ERROR:
                var er = JsonHelper.Deserialize<ErrorMessage>(json);
                Estado.Erro = er?.Detail;
                _logger.LogError("ERROR do server | Code={C} | {D}", er?.Code, er?.Detail);
                break;
        }
    }

    /// <summary>
    /// Um job chega com a porta de destino. Se a porta não for de uma impressora instalada neste computador, NACK;
    /// senão é admitido e entra na fila da porta.
    /// </summary>
    internal async Task ReceberJobAsync(PrintJob job)
    {
        // A job is NACKed when its port is null or is not among the printers found in the last
        // discovery. A printer unplugged after the hello is refused here, even though the server
        // still lists it.
        if (job.Porta == null || !Estado.Impressoras.Any(i => string.Equals(i.Porta, job.Porta, StringComparison.OrdinalIgnoreCase)))
        {
            _processador.EnviarNack(job.JobId, $"Impressora '{job.Porta}' não está instalada neste computador.");
            return;
        }
        // Only admitted jobs enter the queue. The unbounded channel makes TryWrite succeed unless
        // the writer has been completed.
        if (await _processador.AdmitirAsync(job))
            Fila(job.Porta).Canal.Writer.TryWrite(job);
    }

    /// <summary>O driver e o canal da porta — criados preguiçosos, um consumidor cada.</summary>
    private FilaDaPorta Fila(string porta)
    {
        // The lock makes sure each port gets exactly one driver and one consumer, even when jobs
        // for a new port arrive concurrently with a test print.
        lock (_trava)
        {
            if (_filas.TryGetValue(porta, out var existente)) return existente;

            var impressora = new ImpressoraConfig
            {
                Nome = porta.StartsWith("RAW:", StringComparison.OrdinalIgnoreCase) ? porta[4..] : porta,
                Driver = "escpos",
                PrintMode = "escpos",
                Config = new ImpressoraDriverConfig { Porta = porta }
            };

            var driver = PrinterDriverFactory.Criar(impressora, _loggerFactory);
            var fila = new FilaDaPorta(Channel.CreateUnbounded<PrintJob>(), driver);
            _filas[porta] = fila;

            // A queue created before StartAsync has no token, so its consumer runs with
            // CancellationToken.None and is not stopped by DisposeAsync.
            var ct = _cts?.Token ?? CancellationToken.None;
            // There is one consumer per port, so jobs for the same printer print one at a time and
            // in arrival order, while different printers print in parallel.
            var consumidor = Task.Run(() => ConsumirAsync(fila, ct), ct);
            // Only consumers with the session's token stop on DisposeAsync, which waits for them.
            if (_cts != null) _consumidores.Add(consumidor);
            return fila;
        }
    }

    private async Task ConsumirAsync(FilaDaPorta fila, CancellationToken ct)
    {
        try
        {
            await foreach (var job in fila.Canal.Reader.ReadAllAsync(ct))
            {
                // A failing job is logged and the loop goes on, so one bad job does not stop its
                // port's queue. Cancellation still ends the loop.
                try { await _processador.ProcessarAsync(job, fila.Driver, "escpos", ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _logger.LogError(ex, "Erro inesperado no job {J} | Porta={P}", job.JobId, fila.Driver.Nome); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Imprime um cupom de teste disparado pela tela local. Vai direto ao driver da porta, fora da fila de jobs,
    /// para o técnico conferir o hardware antes do vínculo.
    /// </summary>
    public async Task<PrintResult> ImprimirTesteAsync(string porta, CancellationToken ct)
    {
        // Only printers from the last discovery are accepted; the server link is not required.
        var impressora = Estado.Impressoras.FirstOrDefault(i => string.Equals(i.Porta, porta, StringComparison.OrdinalIgnoreCase));
        if (impressora == null) return PrintResult.Fail($"Impressora '{porta}' não encontrada neste computador.");

        string[] linhas =
        [
            "Conta: " + (Estado.Conta ?? "(não vinculado)"),
            "Computador: " + Environment.MachineName,
            "Impressora: " + impressora.Nome,
            $"Data/hora: {DateTime.Now:dd/MM/yyyy HH:mm:ss}",
            "RallaTra " + Estado.Versao
        ];
        // The test print goes straight to the port's driver, outside the channel, so it can
        // interleave with a queued job being printed on the same printer.
        return await Fila(porta).Driver.PrintAsync(string.Join('\n', linhas),
            PrintMode.Teste, $"teste-{DateTime.Now:HHmmss}", ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling the linked source stops the discovery loop, the ledger purge loop, the
        // WebSocket reconnection and the queue consumers started with its token; the jobs being
        // printed end before the connection and drivers go.
        _cts?.Cancel();
        Task[] consumidores;
        lock (_trava) consumidores = _consumidores.ToArray();
        await Task.WhenAll(consumidores).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _cts?.Dispose();
        _ws.Dispose();
        // Drivers are disposed under the lock so that no queue is added while the dictionary is
        // being enumerated.
        lock (_trava) foreach (var f in _filas.Values) f.Driver.Dispose();
    }

    /// <summary>O que fica gravado no disco: o segredo deste computador e quando foi criado.</summary>
    private sealed class ArquivoDispositivo
    {
        [JsonPropertyName("segredo")]   public string Segredo { get; set; } = "";
        [JsonPropertyName("criado_em")] public DateTime CriadoEm { get; set; }
    }

    /// <summary>
    /// O segredo deste computador: gerado na primeira execução e gravado no disco,
    /// para a mesma máquina apresentar o mesmo segredo depois de reiniciar.
    /// </summary>
    public static string CarregarOuCriarSegredo(string arquivo)
    {
        var existente = JsonHelper.LerArquivo<ArquivoDispositivo>(arquivo)?.Segredo;
        // A secret shorter than 32 characters, a missing file or an unreadable file all lead to a
        // fresh secret, and the file is overwritten with it.
        if (existente != null && existente.Length >= 32) return existente;

        // 32 random bytes give a 44-character Base64 string; dropping the single '=' pad leaves 43
        // characters, and swapping '+' and '/' for '-' and '_' makes it URL-safe Base64, so the
        // new secret always passes the length check of 32 above.
        var segredo = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        JsonHelper.SalvarArquivo(arquivo, new ArquivoDispositivo { Segredo = segredo, CriadoEm = DateTime.UtcNow });
        return segredo;
    }

    public static string CaminhoPadraoDoSegredo() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RallaTra", "dispositivo.json");
}
