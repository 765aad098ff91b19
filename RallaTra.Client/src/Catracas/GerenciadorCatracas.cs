/*
 * Keeps the turnstile drivers on this computer in step with the list the server sends, and
 * connects them to shared credentials, a disk-backed queue of access events and a Decisor. Server
 * messages enter through AoReceberAsync. A CATRACAS message marks the server as capable, rebuilds
 * the drivers under a semaphore and wakes the sender. ExecutarAsync runs two loops: one sends
 * queued events in batches, the other expires reservations, saves to disk and publishes turnstile
 * status to the tray and the server. The driver dictionary is guarded by _trava because HTTP
 * listeners, both loops and message handling reach it from different threads.
 */
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;
using RallaTra.Client.Infrastructure;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

/// <summary>
/// Recebe do servidor a relação de catracas deste computador, sobe os drivers certos e cuida das decisões,
/// dos eventos de acesso e do estado de cada uma.
/// </summary>
public sealed class GerenciadorCatracas : IAsyncDisposable
{
    private readonly DispositivoSettings _cfg;
    private readonly WebSocketConnection _ws;
    private readonly ILogger _logger;
    /// <summary>
    /// Starts at zero, and Sinalizar releases it only when its count is zero, so several wakeups
    /// that arrive before the sender runs collapse into one pass.
    /// </summary>
    private readonly SemaphoreSlim _sinal = new(0);
    /// <summary>
    /// A binary gate that serialises ConfigurarAsync.
    /// </summary>
    private readonly SemaphoreSlim _configurando = new(1, 1);
    /// <summary>
    /// Keyed by catraca Id and read or written only under _trava.
    /// </summary>
    private readonly Dictionary<long, IDriverCatraca> _drivers = new();
    private readonly object _trava = new();
    private readonly Escuta _lan;
    private readonly Escuta _facialEscuta;
    private readonly TopdataFacial _facial;
    private Topdata? _topdata;
    /// <summary>
    /// Batch size for event sending; a batch that comes back exactly this full makes the sender
    /// signal itself to fetch the rest.
    /// </summary>
    private const int LoteEventos = 100;

    /// <summary>
    /// O servidor só manda a lista de catracas quando entende o protocolo delas. Enquanto ele não avisar,
    /// nenhuma consulta é mandada e os eventos ficam na fila.
    /// </summary>
    private volatile bool _servidorSuporta;

    /// <summary>As catracas deste computador e como estão, para a bandeja mostrar sem precisar perguntar.</summary>
    public Action<List<CatracaLocal>>? AoMudarEstado { get; set; }

    /// <summary>
    /// Null at start, so the first status pass always notifies the tray.
    /// </summary>
    private string? _ultimoBandeja;
    /// <summary>
    /// Holds the last signature the server accepted; resetting it to empty forces the next status
    /// message out on the following maintenance pass.
    /// </summary>
    private string _ultimoEstado = "";

    public Credenciais Lista { get; }
    public FilaAcessos Fila { get; }
    public Decisor Decisor { get; }

    public GerenciadorCatracas(DispositivoSettings cfg, WebSocketConnection ws,
        string pastaDados, ILoggerFactory loggerFactory)
    {
        var ip = cfg.HostCatracas;
        _cfg = cfg;
        _ws = ws;
        _logger = loggerFactory.CreateLogger<GerenciadorCatracas>();
        Lista = new Credenciais(Path.Combine(pastaDados, "credenciais.json"), _logger);
        Fila = new FilaAcessos(Path.Combine(pastaDados, "acessos_pendentes.json"), _logger);

        // The query delegate sends nothing and returns false until a CATRACAS message has arrived
        // on the current connection, and also when Send fails.
        Decisor = new Decisor(Lista, Fila,
            consulta => _servidorSuporta && _ws.Send(consulta),
            Sinalizar,
            TimeSpan.FromMilliseconds(cfg.PrazoOnlineMs),
            TimeSpan.FromSeconds(cfg.JanelaGiroSegundos),
            _logger);

        // Both listeners bind to HostCatracas and are created here, but ConfigurarAsync switches
        // them on or off through Ligar.
        _lan = new Escuta($"http://{ip}:{cfg.PortaCatracas}/", AtenderLanAsync, _logger);
        _facial = new TopdataFacial(Decisor, _logger);
        _facialEscuta = new Escuta($"http://{ip}:{cfg.PortaTopdataFacial}/", _facial.AtenderAsync, _logger);

        // Persisted state is loaded at construction, so ListaGuardada can report the stored
        // version before any server contact.
        Lista.Carregar();
        Fila.Carregar();
    }

    public (long Versao, long ContaId) ListaGuardada => (Lista.Versao, Lista.ContaId);

    public async Task ExecutarAsync(CancellationToken ct)
    {
        // Both loops run until ct is cancelled; cancellation is swallowed below, and finally saves
        // whatever is still unsaved.
        var tarefas = new[]
        {
            Task.Run(() => EnviarEventosAsync(ct), ct),
            Task.Run(() => ManutencaoAsync(ct), ct)
        };
        try
        {
            await Task.WhenAll(tarefas);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Lista.SalvarSeMudou();
            Fila.SalvarSeMudou();
        }
    }

    /// <summary>Conectou ao servidor: o que já tinha mandado pode ter se perdido no caminho.</summary>
    public void AoConectar()
    {
        // Clearing the flag holds back queries, event batches and status messages until the server
        // sends CATRACAS again on this connection.
        _servidorSuporta = false;
        Fila.ReenviarTudo();
    }

    public async Task AoReceberAsync(MessageType tipo, string json)
    {
        switch (tipo)
        {
            case MessageType.CATRACAS:
            {
                var m = JsonHelper.Deserialize<CatracasMessage>(json);
                if (m is null) break;
                // Set before configuring, so drivers built in ConfigurarAsync can send queries at
                // once.
                _servidorSuporta = true;
                await ConfigurarAsync(m.Catracas);
                Sinalizar(); // eventos que esperavam na fila podem ir agora
                // The flag was set before configuring, so drivers built in ConfigurarAsync can
                // send queries at once; resetting _ultimoEstado makes the next maintenance pass
                // send the state right away.
                _ultimoEstado = ""; // e o próximo aviso de estado sai na hora
                break;
            }
            case MessageType.CREDENCIAIS:
            {
                var m = JsonHelper.Deserialize<CredenciaisMessage>(json);
                if (m is not null) Lista.Aplicar(m);
                break;
            }
            case MessageType.ACESSO_DECISAO:
            {
                var m = JsonHelper.Deserialize<AcessoDecisaoMessage>(json);
                if (m is not null) Decisor.AoReceberDecisao(m);
                break;
            }
            case MessageType.ACESSO_EVENTO_OK:
            {
                var m = JsonHelper.Deserialize<AcessoEventoOkMessage>(json);
                if (m is not null)
                {
                    // The acknowledged ids go to Fila.Confirmar, and signalling lets the next
                    // batch go without the five-second wait.
                    Fila.Confirmar(m.EventoIds);
                    Sinalizar();
                }
                break;
            }
            case MessageType.CATRACA_LIBERAR:
            {
                var m = JsonHelper.Deserialize<CatracaLiberarMessage>(json);
                if (m is null) break;
                // Not awaited, so a slow opening does not hold up message handling; LiberarAsync
                // catches driver failures itself.
                _ = LiberarAsync(m);
                break;
            }
        }
    }

    /// <summary>Abertura remota pedida pelo servidor: a resposta volta para ele com o resultado.</summary>
    private async Task LiberarAsync(CatracaLiberarMessage m)
    {
        IDriverCatraca? driver;
        // The lookup happens under the lock, but the opening runs outside it, so a slow device
        // does not block other threads that need _drivers.
        lock (_trava) _drivers.TryGetValue(m.CatracaId, out driver);

        (bool ok, string? erro) resultado;
        try
        {
            // An id that is not in _drivers gets a failure reply rather than no reply, and every
            // reply carries PedidoId so the server can match it.
            resultado = driver is null
                ? (false, "Catraca não está neste computador.")
                : await driver.LiberarAsync(m.Sentido, CancellationToken.None);
        }
        catch (Exception e)
        {
            resultado = (false, e.Message);
        }

        _logger.LogInformation("Abertura remota | Catraca={K} | Sentido={S} | Ok={Ok} | {Erro}",
            m.CatracaId, m.Sentido, resultado.ok, resultado.erro);

        _ws.Send(new CatracaLiberadaMessage
        {
            PedidoId = m.PedidoId,
            Ok = resultado.ok,
            Erro = resultado.erro
        });
    }

    // ============================================================ montar os drivers

    internal async Task ConfigurarAsync(List<CatracaConfig> catracas)
    {
        // Só uma configuração de cada vez, ou dois drivers poderiam disputar a mesma catraca.
        await _configurando.WaitAsync();
        try
        {
            // Drivers to drop are collected under the lock and disposed after it is released,
            // because an await cannot run inside a lock.
            var paraFechar = new List<IDriverCatraca>();
            lock (_trava)
            {
                // O que mudou de jeito ou sumiu da lista sai...
                foreach (var (id, d) in _drivers.ToList())
                {
                    var nova = catracas.FirstOrDefault(k => k.Id == id);
                    // Configs are compared by their serialised JSON. Any field difference, such as
                    // a new token or port, closes the old driver and builds a new one, while an
                    // identical config keeps the running driver.
                    if (nova is null || JsonHelper.Serialize(nova) != JsonHelper.Serialize(d.Config))
                    {
                        paraFechar.Add(d);
                        _drivers.Remove(id);
                    }
                }
                // ...e o que é novo ou mudou entra. O que ficou igual continua como está.
                foreach (var k in catracas.Where(k => !_drivers.ContainsKey(k.Id)))
                {
                    // An unknown manufacturer yields null and is not stored, so it is missing from
                    // Estados and a remote opening answers that the catraca is not on this
                    // computer.
                    var d = Criar(k);
                    if (d is not null) _drivers[k.Id] = d;
                }
            }
            foreach (var d in paraFechar)
                await d.DisposeAsync();

            var topdata = catracas.Where(k => k.Fabricante == "topdata").ToList();
            // The shared Topdata helper is created on first need and then handed the full Topdata
            // list on each configuration. When none remain it is disposed and set to null, which
            // TopdataInner sees through its lambda.
            if (topdata.Count > 0)
                (_topdata ??= new Topdata(Decisor, Lista, _cfg.PortaTopdata, _logger)).Configurar(topdata);
            else if (_topdata is not null)
            {
                await _topdata.DisposeAsync();
                _topdata = null;
            }

            _facial.Configurar(catracas.Where(k => k.Fabricante == "topdata_facial"));
            // Each listener is on only while at least one catraca of its make is configured.
            _lan.Ligar(catracas.Any(k => k.Fabricante == "controlid"));
            _facialEscuta.Ligar(catracas.Any(k => k.Fabricante == "topdata_facial"));

            _logger.LogInformation("Catracas deste computador: {L}",
                catracas.Count == 0 ? "nenhuma" : string.Join(", ", catracas.Select(k => $"{k.Nome} ({k.Fabricante})")));
        }
        finally
        {
            _configurando.Release();
        }
    }

    private IDriverCatraca? Criar(CatracaConfig k) => k.Fabricante switch
    {
        "controlid" => new ControlId(k, Decisor, Lista, _cfg.PortaCatracas, _logger, true),
        "topdata" => new TopdataInner(k, () => _topdata),
        "topdata_facial" => new FacialDriver(k, _facial),
        _ => null
    };

    private async Task AtenderLanAsync(System.Net.HttpListenerContext ctx)
    {
        // /controlid/<token>/<ação>
        var partes = (ctx.Request.Url?.AbsolutePath ?? "").Trim('/').Split('/', 3);
        // For a path like /controlid/abc/evento the parts are controlid, abc and evento. Because
        // Split is limited to 3 parts, any further slashes stay inside the action.
        ControlId? driver = null;
        if (partes.Length >= 2 && partes[0] == "controlid")
        {
            var token = partes[1];
            lock (_trava) driver = _drivers.Values.OfType<ControlId>().FirstOrDefault(d => d.Config.Token == token);
        }

        if (driver is not null)
        {
            await driver.AtenderAsync(ctx, partes.Length > 2 ? partes[2] : "");
            return;
        }
        // An unknown token or any other path still gets a 200 with an empty JSON object.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync("{}"u8.ToArray());
        ctx.Response.Close();
    }

    public List<CatracaLocal> Estados()
    {
        // Builds the snapshot under the lock and sorts it by Nome.
        lock (_trava)
            return _drivers.Values
                .Select(d =>
                {
                    var e = d.Estado;
                    return new CatracaLocal
                    {
                        Id = d.Config.Id,
                        Nome = d.Config.Nome,
                        Fabricante = d.Config.Fabricante,
                        Online = e.Online,
                        // Sem erro do driver, vale o da escuta da porta.
                        Erro = e.Erro ?? (d.Config.Fabricante == "controlid" ? _lan.Erro : d.Config.Fabricante == "topdata_facial" ? _facialEscuta.Erro : null)
                    };
                })
                .OrderBy(c => c.Nome)
                .ToList();
    }

    private static readonly TimeSpan IntervaloEstado = TimeSpan.FromSeconds(30);

    // ============================================================ envio e manutenção

    private void Sinalizar()
    {
        // The count check and the release are separate steps.
        if (_sinal.CurrentCount == 0) _sinal.Release();
    }

    private async Task EnviarEventosAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The sender wakes on a signal or after five seconds. A cancellation during the wait
            // throws, which ends the loop, and ExecutarAsync catches it.
            await _sinal.WaitAsync(TimeSpan.FromSeconds(5), ct);
            if (!_servidorSuporta || !_ws.IsConnected) continue;

            var lote = Fila.ParaEnviar(LoteEventos);
            if (lote.Count == 0) continue;

            // A failed send hands the queue back to ReenviarTudo. A full batch signals again, so
            // 250 pending events go out as 100, 100 and 50 without the five-second pauses.
            if (!_ws.Send(new AcessoEventoMessage { Eventos = lote }))
                Fila.ReenviarTudo();
            else if (lote.Count == LoteEventos)
                Sinalizar();
        }
    }

    private async Task ManutencaoAsync(CancellationToken ct)
    {
        // MinValue makes the first pass save to disk and send status immediately.
        var proximoEstado = DateTime.MinValue;
        var proximaGravacao = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); }
            catch (OperationCanceledException) { break; }

            try
            {
                Decisor.VencerReservas();
                _topdata?.TalvezEnviarLista();

                // Lista e fila mudam o tempo todo (cada registro entrando põe um evento na fila): gravar
                // a cada mudança desgastava o disco à toa. Grava de 2 em 2 segundos; e o encerramento
                // grava de novo o que ainda não tiver ido.
                if (DateTime.UtcNow >= proximaGravacao)
                {
                    proximaGravacao = DateTime.UtcNow.AddSeconds(2);
                    Lista.SalvarSeMudou();
                    Fila.SalvarSeMudou();
                }

                // A bandeja mostra o estado das catracas deste computador; e, quando mudou, o servidor
                // também fica sabendo (um ponto de status para cada uma).
                var estados = Estados();
                // Each catraca becomes Id:Online:Erro, for example 7:True: with no error, joined
                // by a bar, so any change in presence, connectivity or error text changes the
                // signature.
                var assinatura = string.Join('|', estados.Select(e => $"{e.Id}:{e.Online}:{e.Erro}"));
                if (assinatura != _ultimoBandeja)
                {
                    _ultimoBandeja = assinatura;
                    AoMudarEstado?.Invoke(estados);
                }
                // Status goes out when the signature changed or every 30 seconds. The signature
                // and the timer advance only when Send returns true, so a failed send is tried
                // again on the next one-second pass.
                if ((assinatura != _ultimoEstado || DateTime.UtcNow >= proximoEstado) && _servidorSuporta
                    && _ws.Send(new CatracasEstadoMessage
                        { Catracas = estados.Select(e => new CatracaEstado { Id = e.Id, Online = e.Online, Erro = e.Erro }).ToList() }))
                {
                    _ultimoEstado = assinatura;
                    proximoEstado = DateTime.UtcNow + IntervaloEstado;
                }
            }
            catch (Exception e)
            {
                // Logging here keeps one failing pass from ending the loop.
                _logger.LogError(e, "Catracas: falha na manutenção");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The listeners are closed before the drivers they route requests to are removed.
        _lan.Dispose();
        _facialEscuta.Dispose();
        List<IDriverCatraca> drivers;
        lock (_trava)
        {
            drivers = _drivers.Values.ToList();
            _drivers.Clear();
        }
        foreach (var d in drivers)
            await d.DisposeAsync();
        if (_topdata is not null) await _topdata.DisposeAsync();
        Lista.SalvarSeMudou();
        Fila.SalvarSeMudou();
    }

    /// <summary>
    /// Topdata: as catracas dividem um só auxiliar; o driver de cada uma só repassa para ele enquanto
    /// ele existir.
    /// </summary>
    private sealed class TopdataInner : IDriverCatraca
    {
        /// <summary>
        /// Returns the manager's current Topdata helper, which is null once it has been disposed.
        /// </summary>
        private readonly Func<Topdata?> _viva;

        public TopdataInner(CatracaConfig config, Func<Topdata?> viva)
        {
            Config = config;
            _viva = viva;
        }

        public CatracaConfig Config { get; }
        /// <summary>
        /// Without the helper, a state carrying only the Id is reported.
        /// </summary>
        public CatracaEstado Estado => _viva()?.Estado(Config) ?? new CatracaEstado { Id = Config.Id };

        public Task<(bool ok, string? erro)> LiberarAsync(string sentido, CancellationToken ct) =>
            _viva()?.LiberarAsync(Config, sentido, ct) ?? Task.FromResult((false, (string?)"Auxiliar da Topdata parado."));

        /// <summary>
        /// Nothing to release, because the shared helper is disposed by the manager.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class FacialDriver : IDriverCatraca
    {
        private readonly TopdataFacial _facial;

        public FacialDriver(CatracaConfig config, TopdataFacial facial)
        {
            Config = config;
            _facial = facial;
        }

        public CatracaConfig Config { get; }
        public CatracaEstado Estado => _facial.Estado(Config);
        /// <summary>
        /// Remote opening always fails for this make, with an explanatory message.
        /// </summary>
        public Task<(bool ok, string? erro)> LiberarAsync(string sentido, CancellationToken ct)
            => Task.FromResult((false, (string?)"Abertura remota do leitor facial ainda não suportada."));

        /// <summary>
        /// The TopdataFacial instance belongs to the manager, so this driver releases nothing.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
