using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RallaTra.Client.Catracas;
using RallaTra.Client.Config;
using RallaTra.Client.Infrastructure;
using RallaTra.Client.Printing;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Services;

/// <summary>
/// Orquestrador de sessões — carrega <c>terminals.json</c>, constrói uma
/// <see cref="TerminalSession"/> por terminal e as executa em paralelo.
/// Sem <c>terminals.json</c>, roda no modo Dispositivo.
///
/// Cada sessão é completamente isolada:
///   - Conexão WS própria, identificada pelo <c>TerminalId</c>
///   - Driver de impressora próprio
///   - Ledger de JOB próprio em arquivo dedicado (<c>JobLedger.CaminhoPara</c>)
///
/// Falha em uma sessão NÃO derruba as demais. A queda do processo inteiro no meio de
/// uma impressão é coberta pelo ledger: entrada <c>Printing</c> recuperada é marcada
/// <c>Interrupted</c> e o server reentrega.
/// </summary>
public class TerminalManager : BackgroundService
{
    private readonly ILogger<TerminalManager> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly AppSettings _settings;
    private readonly List<TerminalSession> _sessions = new();

    // Modo Dispositivo — no lugar das sessões quando não existe terminals.json.
    private DispositivoSession? _dispositivo;
    private GerenciadorCatracas? _catracas;

    public TerminalManager(
        ILogger<TerminalManager> logger,
        ILoggerFactory loggerFactory,
        IOptions<AppSettings> settings)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _settings = settings.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var terminalsJson = Path.Combine(AppContext.BaseDirectory, "terminals.json");
        // The mere absence of terminals.json selects device mode. An empty or invalid file leads
        // to shutdown instead.
        if (!File.Exists(terminalsJson))
        {
            await ExecutarDispositivoAsync(stoppingToken);
            return;
        }

        var configs = await LoadTerminalsAsync();
        if (configs.Count == 0)
        {
            _logger.LogError("Nenhum terminal configurado em terminals.json. Encerrando.");
            return;
        }

        _logger.LogInformation("{N} terminal(is): [{T}]",
            configs.Count, string.Join(", ", configs.Select(c => c.TerminalId)));

        foreach (var config in configs)
        {
            try
            {
                _sessions.Add(BuildSession(config));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Falha ao construir sessão [{T}].", config.TerminalId);
            }
        }

        if (_sessions.Count == 0)
        {
            _logger.LogError("Nenhuma sessão inicializada. Encerrando.");
            return;
        }

        // This waits only for session startup. The sessions run on their own, and the delay below
        // keeps the service alive until stop is requested.
        await Task.WhenAll(_sessions.Select(s => s.StartAsync(stoppingToken)));

        _logger.LogInformation("{N} sessão(ões) ativa(s).", _sessions.Count);
        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException) { }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        _logger.LogInformation("Encerrando TerminalManager...");
        // ExecuteAsync is cancelled and awaited first, so no session is still being added while
        // the list is disposed and cleared.
        await base.StopAsync(ct);
        // Each disposal catches its own exception so that one failing session does not stop the
        // others from closing.
        await Task.WhenAll(_sessions.Select(async s =>
        {
            try { await s.DisposeAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Erro ao encerrar [{T}].", s.TerminalId); }
        }));
        _sessions.Clear();

        if (_dispositivo is not null) await _dispositivo.DisposeAsync();
        if (_catracas is not null) await _catracas.DisposeAsync();
    }

    // ---------- Dispositivo (modo "um aparelho por loja") ----------

    private async Task ExecutarDispositivoAsync(CancellationToken ct)
    {
        var cfg = _settings.Dispositivo;
        var caminho = string.IsNullOrWhiteSpace(cfg.Arquivo)
            ? DispositivoSession.CaminhoPadraoDoSegredo()
            : cfg.Arquivo;

        var conexao = new WebSocketConnection(
            _settings.Server.WebSocketUrl,
            Environment.MachineName,
            _settings.Server.ReconnectBaseDelaySeconds,
            _settings.Server.ReconnectMaxDelaySeconds,
            _loggerFactory.CreateLogger<WebSocketConnection>());

        var ledger = new JobLedger(
            JobLedger.CaminhoPara(AppContext.BaseDirectory, _settings.Resiliencia.LedgerPath, "dispositivo"),
            _settings.Resiliencia.LedgerRetentionHours,
            _loggerFactory.CreateLogger<JobLedger>());

        var atualizador = new Atualizador(_settings, _loggerFactory.CreateLogger<Atualizador>());

        _catracas = new GerenciadorCatracas(
            cfg, conexao,
            Path.GetDirectoryName(Path.GetFullPath(caminho)),
            _loggerFactory);

        _dispositivo = new DispositivoSession(
            _settings, conexao, ledger,
            DispositivoSession.CarregarOuCriarSegredo(caminho),
            _loggerFactory, null, atualizador,
            _catracas);

        await _dispositivo.StartAsync(ct);

        var api = new ApiLocal(_dispositivo, atualizador, cfg.PortaEstadoLocal,
            _loggerFactory.CreateLogger<ApiLocal>());

        // Either task ending with an exception propagates out of ExecuteAsync and skips the
        // infinite wait that follows.
        await Task.WhenAll(
            api.ExecutarAsync(ct),
            _catracas.ExecutarAsync(ct));
        try { await Task.Delay(Timeout.Infinite, ct); }
        catch (OperationCanceledException) { }
    }

    private async Task<List<TerminalConfig>> LoadTerminalsAsync()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "terminals.json");

        if (!File.Exists(path))
        {
            _logger.LogError("terminals.json não encontrado: {P}", path);
            return new List<TerminalConfig>();
        }

        try
        {
            var json = await File.ReadAllTextAsync(path);
            var data = JsonHelper.Deserialize<List<TerminalConfig>>(json);

            if (data is null || data.Count == 0)
            {
                _logger.LogError("terminals.json vazio ou inválido.");
                return new List<TerminalConfig>();
            }

            foreach (var t in data)
                NormalizarIdentidade(t);

            return data.Where(ValidarTerminal).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao ler terminals.json.");
            return new List<TerminalConfig>();
        }
    }

    /// <summary>
    /// Aplica o modelo `tenant:nome` ao par tenant/nome do entry. Entradas sem par
    /// válido ficam como estão.
    /// </summary>
    private void NormalizarIdentidade(TerminalConfig t)
    {
        // When TryCriar fails the entry is left unchanged, and ValidarTerminal then rejects it
        // with the reason it gives.
        if (!ChaveDestino.TryCriar(t.Tenant, t.Nome, out var chave, out _)) return;
        t.Tenant = chave.Tenant;
        t.Nome = chave.Nome;
        t.TerminalId = chave.ToString();
    }

    /// <summary>
    /// Hard filter: só instancia sessões com destino válido, chave de instalação E ao menos
    /// uma impressora configurada. Caso contrário, o terminal fica de fora.
    /// </summary>
    private bool ValidarTerminal(TerminalConfig t)
    {
        if (!ChaveDestino.TryCriar(t.Tenant, t.Nome, out _, out var erroDestino))
        {
            _logger.LogWarning(
                "Terminal ignorado — {Motivo} (Reconfigure via --setup)",
                erroDestino ?? "tenant/nome inválidos.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(t.Chave))
        {
            _logger.LogWarning(
                "Terminal [{T}] sem chave de instalação — ignorado. (Reconfigure via --setup)",
                t.TerminalId);
            return false;
        }

        if (t.Impressoras.Count == 0)
        {
            _logger.LogWarning("Terminal [{T}] sem impressora — ignorado.", t.TerminalId);
            return false;
        }

        // Uma impressora por terminal: avisa que as demais da lista não são usadas.
        if (t.Impressoras.Count > 1)
        {
            _logger.LogWarning(
                "Terminal [{T}] tem {N} impressoras — só a primeira ({I}) é usada. " +
                "Para outra impressora, crie outro terminal com outro nome.",
                t.TerminalId, t.Impressoras.Count, t.Impressoras[0].Nome);
        }

        return true;
    }

    private string ResolveServerUrl(TerminalConfig config)
    {
        // Campo dedicado no terminals.json tem prioridade sobre a URL global.
        if (!string.IsNullOrWhiteSpace(config.ServerUrl))
        {
            _logger.LogInformation(
                "Terminal [{T}] → server_url do terminals.json: {U}",
                config.TerminalId, config.ServerUrl);
            return config.ServerUrl;
        }

        var url = _settings.Server.WebSocketUrl;
        _logger.LogInformation(
            "Terminal [{T}] → server_url global (appsettings): {U}",
            config.TerminalId, url);
        return url;
    }

    private TerminalSession BuildSession(TerminalConfig config)
    {
        var serverUrl = ResolveServerUrl(config);

        var conexao = new WebSocketConnection(
            serverUrl,
            config.TerminalId,
            _settings.Server.ReconnectBaseDelaySeconds,
            _settings.Server.ReconnectMaxDelaySeconds,
            _loggerFactory.CreateLogger<WebSocketConnection>());

        // Only the first printer is used. ValidarTerminal guarantees the list is not empty.
        var driver = PrinterDriverFactory.Criar(config.Impressoras[0], _loggerFactory);

        var ledger = new JobLedger(
            JobLedger.CaminhoPara(AppContext.BaseDirectory, _settings.Resiliencia.LedgerPath, config.TerminalId),
            _settings.Resiliencia.LedgerRetentionHours,
            _loggerFactory.CreateLogger<JobLedger>());

        return new TerminalSession(
            config, _settings, conexao, driver, ledger,
            _loggerFactory.CreateLogger<TerminalSession>());
    }
}
