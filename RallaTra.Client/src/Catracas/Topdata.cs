/*
 * Drives Topdata turnstile controllers through the EasyInner native library from one dedicated
 * background thread. Callers on other threads only enqueue closures (config changes, panel
 * releases, new code lists) or read published status. The worker thread drains that queue and
 * steps each controller's state machine in turn. Each step connects, configures, polls for a QR or
 * keyboard read, waits for an asynchronous decision from Decisor, opens the gate and waits for the
 * turn or the end of the release. Every failure sends the controller back to reconnection with a
 * full reconfiguration.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

/// <summary>
/// Topdata EasyInner. O client abre a porta de comunicacao e conversa com cada inner pelo
/// endereco dele (NumeroInner), vindo das config. Todo acesso a EasyInner.dll acontece numa
/// unica thread; os pedidos de fora entram por uma fila.
/// </summary>
public sealed class Topdata : IAsyncDisposable
{
    // --------------------------- constantes da EasyInner ---------------------------
    private const byte ConexaoTcpPortaFixa = 2;
    /// <summary>
    /// Values passed straight to EasyInner calls; MaxCodigo serves both as the longest accepted
    /// code and as the width of one display line.
    /// </summary>
    private const byte PadraoLivre = 1;
    private const byte TipoLeitorQrComLetras = 7;
    private const byte AcionaEntradaOuSaida = 1, AcionaEntrada = 2, AcionaSaida = 3;
    private const byte SomenteEntrada = 1, SomenteSaida = 2, EntradaESaida = 3;
    private const byte OrigemTeclado = 1, OrigemLeitor1 = 2, OrigemLeitor2 = 3;
    private const byte OrigemFimAcionamento = 5, OrigemGiro = 6, OrigemQr = 21;
    private const byte HorarioSempreLiberado = 101;
    private const byte TempoAcionamentoSeg = 10;
    public const int MaxCodigo = 16;
    private const byte SegundosParaOffline = 15;
    private static readonly TimeSpan IntervaloPing = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LimiteDecisao = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LimiteAguardaGiro = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan IntervaloLista = TimeSpan.FromMinutes(5);
    private const string MensagemPadrao = "Apresente o QR";

    /// <summary>
    /// Every field below except _estados, _erroGeral and _parar is read or written only on the
    /// worker thread, so the queue is the only way other threads change them.
    /// </summary>
    private readonly Decisor _decisor;
    private readonly Credenciais _lista;
    private readonly int _porta;
    private readonly ILogger _logger;
    /// <summary>
    /// Closures run on the worker thread at the start of each loop pass, in enqueue order.
    /// </summary>
    private readonly ConcurrentQueue<Action> _fila = new();
    /// <summary>
    /// Keyed by the controller address (NumeroInner), not by the turnstile id.
    /// </summary>
    private readonly Dictionary<int, Inner> _inners = new();
    /// <summary>
    /// Concurrent because Estado reads it from caller threads while Avisar replaces entries on the
    /// worker thread.
    /// </summary>
    private readonly ConcurrentDictionary<long, CatracaEstado> _estados = new();
    private readonly Thread _thread;
    private volatile bool _parar;
    private bool _portaAberta;
    /// <summary>
    /// When set, it overrides every per-turnstile status in Estado, so one port or DLL problem is
    /// reported for all turnstiles.
    /// </summary>
    private string? _erroGeral;
    private List<string> _codigos = new();
    /// <summary>
    /// Starts at 0, so a new Inner with ListaEnviada -1 still differs from it and receives a first
    /// list, possibly empty.
    /// </summary>
    private long _versaoCodigos;
    private DateTime _proximaLista;

    public Topdata(Decisor decisor, Credenciais lista, int porta, ILogger logger)
    {
        _decisor = decisor; _lista = lista; _porta = porta; _logger = logger;
        // Background thread, so it does not keep the process alive; it starts at once and idles
        // until Configurar supplies controllers.
        _thread = new Thread(Rodar) { IsBackground = true, Name = "Topdata EasyInner" };
        _thread.Start();
    }

    /// <summary>Chamado a cada snapshot: o driver aplica no seu proprio tempo, nunca em concorrencia.</summary>
    public void Configurar(IEnumerable<CatracaConfig> catracas)
    {
        // Only Topdata entries with an address of 1 or more pass; a null NumeroInner fails the
        // pattern and is dropped. ToList materialises the filter on the caller's thread before
        // queuing.
        var lista = catracas.Where(k => k.Fabricante == "topdata" && k.NumeroInner is >= 1).ToList();
        _fila.Enqueue(() => AplicarConfig(lista));
    }

    public CatracaEstado Estado(CatracaConfig k)
    {
        // Read once into a local so the check and the returned message use the same value even if
        // the worker changes it meanwhile.
        var erro = _erroGeral;
        if (erro is not null) return new CatracaEstado { Id = k.Id, Online = false, Erro = erro };
        // A turnstile with no entry yet, or one removed by AplicarConfig, is reported offline and
        // waiting.
        return _estados.TryGetValue(k.Id, out var e) ? e : new CatracaEstado { Id = k.Id, Online = false, Erro = "aguardando a catraca conectar" };
    }

    public Task<(bool Ok, string? Erro)> LiberarAsync(CatracaConfig k, string sentido, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the worker thread,
        // which must not be blocked by it.
        var espera = new TaskCompletionSource<(bool, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A missing NumeroInner becomes 0, which has no Inner, so LiberarRemoto answers "not
        // configured".
        _fila.Enqueue(() => espera.TrySetResult(LiberarRemoto(k.NumeroInner.GetValueOrDefault(), sentido)));
        // Timeout after 8 seconds or cancellation both turn into a failed tuple instead of an
        // exception; the queued closure still runs later when the worker reaches it.
        return espera.Task.WaitAsync(TimeSpan.FromSeconds(8), ct)
            .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : (false, "A catraca não respondeu."), TaskScheduler.Default);
    }

    /// <summary>
    /// Na contingencia a placa so autoriza codigo que ela tem. Os codigos validos sao
    /// preparados quando a versao da lista muda, no maximo a cada 5 minutos. Codigo com mais
    /// de 16 digitos e ignorado porque o campo da lista so comporta 16.
    /// </summary>
    public void TalvezEnviarLista()
    {
        // Nothing happens unless the version changed and at least 5 minutes passed since the last
        // preparation; the first call passes because _proximaLista starts at its minimum value.
        if (_lista.Versao == _versaoCodigos || DateTime.UtcNow < _proximaLista) return;
        // The next window is set before the queued swap runs, so a second call within 5 minutes is
        // skipped even if the worker has not applied the first one yet.
        _proximaLista = DateTime.UtcNow + IntervaloLista;
        var versao = _lista.Versao;
        // Codes longer than MaxCodigo are dropped here, so a 17-character code never reaches the
        // controllers.
        var codigos = _lista.Validos().Select(c => c.Codigo).Where(c => c.Length <= MaxCodigo).ToList();
        // List and version are swapped together on the worker thread; Polling then resends to each
        // contingency controller whose ListaEnviada differs.
        _fila.Enqueue(() => { _codigos = codigos; _versaoCodigos = versao; });
    }

    // --------------------------- ciclo da porta ---------------------------

    private void Rodar()
    {
        // Each pass: run queued work, open the port if needed, then one Passo per controller with
        // 5 ms between them.
        while (!_parar)
        {
            try
            {
                while (_fila.TryDequeue(out var a)) a();
                // With no controllers the port is neither opened nor polled; the thread just
                // rechecks the queue every 200 ms.
                if (_inners.Count == 0) { Thread.Sleep(200); continue; }
                if (!_portaAberta) AbrirPorta();
                // Iterates over a copy of the values.
                foreach (var c in _inners.Values.ToList())
                {
                    Passo(c);
                    Thread.Sleep(5);
                }
            }
            catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                // Library load failures are kept apart because Passo lets them through; the port
                // flag is left as is and the loop retries after one minute.
                _erroGeral = e is DllNotFoundException
                    ? "EasyInner.dll não encontrada ao lado do RallaTra.Client.exe (SDK Inner Acesso, portal do integrador Topdata)."
                    : $"A EasyInner.dll não carregou neste processo ({e.GetType().Name}: o client precisa ser o x86).";
                _logger.LogError("Topdata: {Erro}", _erroGeral);
                Dormir(TimeSpan.FromMinutes(1));
            }
            catch (Exception e)
            {
                // Other exceptions reaching here come from AbrirPorta or a queued closure, for
                // example a duplicate address in AplicarConfig; the port is marked closed so the
                // next pass reopens it after 10 seconds.
                _erroGeral = $"Porta {_porta}: {e.Message}";
                _logger.LogError("Topdata: {Erro}", _erroGeral);
                _portaAberta = false;
                Dormir(TimeSpan.FromSeconds(10));
            }
        }
        // Closes the port on shutdown and ignores any error, since the thread is ending anyway.
        if (_portaAberta) { try { EasyInner.FecharPortaComunicacao(); } catch { } }
    }

    private void Dormir(TimeSpan tempo)
    {
        // Sleeps in 200 ms slices and checks _parar each time, so DisposeAsync's 3-second Join is
        // not held up by a one-minute wait.
        var ate = DateTime.UtcNow + tempo;
        while (!_parar && DateTime.UtcNow < ate) Thread.Sleep(200);
    }

    private void AbrirPorta()
    {
        // The connection type is set and any previous port closed before opening, so a reopen
        // after an error starts from a closed port.
        EasyInner.DefinirTipoConexao(ConexaoTcpPortaFixa);
        EasyInner.FecharPortaComunicacao();
        var r = EasyInner.AbrirPortaComunicacao(_porta);
        if (r != EasyInner.Ok) throw new InvalidOperationException($"não abriu a porta {_porta} (retorno {r})");
        _portaAberta = true;
        // A successful open clears the general error, letting Estado show per-turnstile status
        // again.
        _erroGeral = null;
        _logger.LogInformation("Topdata: porta {P} aberta, aguardando as catracas", _porta);
    }

    private void AplicarConfig(List<CatracaConfig> catracas)
    {
        // ToDictionary throws on two entries with the same address; the exception goes to Rodar's
        // general handler and this configuration is not applied.
        var novos = catracas.ToDictionary(k => k.NumeroInner!.Value);
        // Controllers no longer listed lose their status entry too, so Estado reports them as
        // waiting.
        foreach (var numero in _inners.Keys.Where(n => !novos.ContainsKey(n)).ToList())
        {
            _estados.TryRemove(_inners[numero].Cfg.Id, out _);
            _inners.Remove(numero);
        }
        foreach (var k in novos.Values)
        {
            if (!_inners.TryGetValue(k.NumeroInner!.Value, out var c))
            {
                // New controllers start with Fase at its default (Conectar) and PrecisaConfigurar
                // true.
                _inners[k.NumeroInner.Value] = new Inner { Cfg = k };
                continue;
            }
            // Only a change in direction, inversion or contingency forces a reconfiguration; other
            // field changes just replace Cfg.
            if (c.Cfg.Sentido != k.Sentido || c.Cfg.Invertida != k.Invertida || c.Cfg.Contingencia != k.Contingencia)
                c.PrecisaConfigurar = true;
            c.Cfg = k;
        }
        // Nenhuma inner pedida: fecha a porta.
        if (_inners.Count == 0 && _portaAberta) { EasyInner.FecharPortaComunicacao(); _portaAberta = false; }
    }

    // --------------------------- maquina do inner ---------------------------

    private void Passo(Inner c)
    {
        try
        {
            // One non-blocking step per call; each handler either returns quickly or moves the
            // controller to another phase.
            switch (c.Fase)
            {
                case Fase.Conectar: Conectar(c); break;
                case Fase.Configurar: ConfigurarInner(c); break;
                case Fase.Polling: Polling(c); break;
                case Fase.AguardaDecisao: AguardaDecisao(c); break;
                case Fase.AguardaGiro: AguardaGiro(c); break;
                // While waiting to reopen after a denial, the controller is still pinged so a lost
                // connection is noticed.
                case Fase.Reabrir: if (DateTime.Now >= c.ReabrirEm) Reabrir(c); else Pingar(c); break;
            }
        }
        catch (Exception e) when (e is not (DllNotFoundException or BadImageFormatException or EntryPointNotFoundException))
        {
            // Library load errors are excluded so they reach Rodar and set the general error;
            // anything else affects only this controller.
            Avisar(c, false, e.Message);
            _logger.LogWarning("Topdata Inner {N}: {Erro} — reconectando", c.Numero, e.Message);
            // Going back to Conectar with PrecisaConfigurar set means a full reconfiguration after
            // reconnecting, starting 5 seconds later.
            c.Fase = Fase.Conectar;
            c.PrecisaConfigurar = true;
            c.ProximaTentativa = DateTime.Now.AddSeconds(5);
        }
    }

    private void Conectar(Inner c)
    {
        // Retry throttle: 5 seconds after an error, 10 seconds after an unanswered probe.
        if (DateTime.Now < c.ProximaTentativa) return;
        byte d = 0, m = 0, a = 0, h = 0, mi = 0, s = 0;
        // Reading the controller's clock serves as the connectivity probe; any non-OK result
        // counts as not connected.
        if (EasyInner.ReceberRelogio(c.Numero, ref d, ref m, ref a, ref h, ref mi, ref s) != EasyInner.Ok)
        {
            Avisar(c, false, $"aguardando a catraca conectar na porta {_porta}");
            c.ProximaTentativa = DateTime.Now.AddSeconds(10);
            return;
        }
        // a catraca conversou = conectada: alinha o relogio dela com a maquina.
        var agora = DateTime.Now;
        // Year is sent as two digits: 2025 % 100 gives 25. The result of this call is not checked.
        EasyInner.EnviarRelogio(c.Numero, (byte)agora.Day, (byte)agora.Month, (byte)(agora.Year % 100), (byte)agora.Hour, (byte)agora.Minute, (byte)agora.Second);
        _logger.LogInformation("Topdata Inner {N} conectado", c.Numero);
        c.FalhasPing = 0;
        // Configuration starts on the next pass, not in this one.
        c.Fase = Fase.Configurar;
    }

    private void ConfigurarInner(Inner c)
    {
        var contingencia = c.Cfg.Contingencia;
        // Operation code from the physical direction: direction "entrada" with Invertida true
        // gives "saida", so SomenteSaida (2).
        var oper = Operacao(c.Cfg.Sentido, c.Cfg.Invertida);
        EasyInner.HabilitarMudancaOnLineOffLine(ConexaoTcpPortaFixa, SegundosParaOffline);
        EasyInner.DefinirConfiguracaoTecladoOnLine(0, 0, 0, 0);
        EasyInner.DefinirEntradasMudancaOnLine(FormaEntrada(oper));
        // Offline reading is enabled only in contingency; otherwise 0 is passed for the reader, so
        // the controller does not authorize offline.
        EasyInner.DefinirEntradasMudancaOffLine(0, contingencia ? oper : (byte)0, 0, 0);
        EasyInner.DefinirMensagemPadraoMudancaOffLine(1, contingencia ? "  MODO OFFLINE  " : "  SEM CONEXAO   ");
        EasyInner.DefinirMensagemPadraoMudancaOnLine(1, Display(MensagemPadrao));
        // Only the two send calls are checked through Exigir; the return values of the Definir and
        // Configurar calls are ignored.
        Exigir(EasyInner.EnviarConfiguracoesMudancaAutomaticaOnLineOffLine(c.Numero), "mudança online/offline");
        EasyInner.DefinirPadraoCartao(PadraoLivre);
        EasyInner.ConfigurarInnerOnLine();
        EasyInner.ConfigurarAcionamento1(Acionamento(c.Cfg.Sentido, c.Cfg.Invertida), TempoAcionamentoSeg);
        EasyInner.ConfigurarAcionamento2(0, 0);
        EasyInner.ConfigurarLeitor1(oper);
        EasyInner.ConfigurarLeitor2(0);
        EasyInner.ConfigurarTipoLeitor(TipoLeitorQrComLetras);
        // Digit lengths 4 through MaxCodigo (16), thirteen values, are registered in the loop
        // below.
        EasyInner.DefinirQuantidadeDigitosCartao(14);
        // Codigo com letras e numeros: de 4 ate MaxCodigo digitos.
        for (byte d = 4; d <= MaxCodigo; d++) EasyInner.InserirQuantidadeDigitoVariavel(d);
        EasyInner.HabilitarTeclado(0, 0);
        EasyInner.RegistrarAcessoNegado(0);
        EasyInner.DefinirFuncaoDefaultLeitoresProximidade(FuncaoDefault(c.Cfg.Sentido, c.Cfg.Invertida));
        EasyInner.ReceberDataHoraDadosOnLine(1);
        // Access-list type 1 only with contingency; EnviarLista later fills that list.
        EasyInner.DefinirTipoListaAcesso((byte)(contingencia ? 1 : 0));
        Exigir(EasyInner.EnviarConfiguracoes(c.Numero), "configurações");
        c.PrecisaConfigurar = false;
        // Resetting to -1 makes Polling resend the contingency list after every reconfiguration,
        // because the controller's list state after the reconfiguration is not relied on.
        c.ListaEnviada = -1;
        _logger.LogInformation("Topdata Inner {N} configurado ({S}{I}{C})", c.Numero, c.Cfg.Sentido,
            c.Cfg.Invertida ? ", invertida" : "", contingencia ? ", com contingência" : "");
        // Status goes online before Reabrir, so if Reabrir throws, Passo marks it offline again.
        Avisar(c, true, null);
        Reabrir(c);
    }

    private void Reabrir(Inner c)
    {
        // A config change queued meanwhile takes priority over reopening.
        if (c.PrecisaConfigurar) { c.Fase = Fase.Configurar; return; }
        // Example of the entry form: SomenteSaida 2 shifted left gives 4, OR 0x80 gives 0x84
        // (132).
        Exigir(EasyInner.EnviarFormasEntradasOnLine(c.Numero, 0, 0, FormaEntrada(Operacao(c.Cfg.Sentido, c.Cfg.Invertida)), 15, 17), "formas de entrada");
        EasyInner.EnviarMensagemPadraoOnLine(c.Numero, 1, Display(MensagemPadrao));
        // Resetting UltimoPing delays the next ping by IntervaloPing.
        c.UltimoPing = DateTime.Now;
        // Clearing the read id makes any decision still in flight be ignored when it arrives.
        c.LeituraId = null;
        c.Decisao = null;
        c.Fase = Fase.Polling;
    }

    private void Polling(Inner c)
    {
        if (c.PrecisaConfigurar) { c.Fase = Fase.Configurar; return; }
        // Sending the list uses this whole step; reading resumes on the next pass.
        if (c.Cfg.Contingencia && c.ListaEnviada != _versaoCodigos) { EnviarLista(c); return; }
        byte complemento = 0, origem = 0, dia = 0, mes = 0, ano = 0, hora = 0, minuto = 0, segundo = 0;
        var codigo = new StringBuilder(64);
        // A non-OK result is treated as "nothing to read"; silence is then detected only by
        // Pingar.
        if (EasyInner.ReceberDadosOnLine_ComLetras(c.Numero, ref origem, ref complemento, codigo, ref dia, ref mes, ref ano, ref hora, ref minuto, ref segundo) != EasyInner.Ok)
        {
            Pingar(c);
            return;
        }
        // Any answer proves the link, so the ping timer restarts.
        c.UltimoPing = DateTime.Now;
        var lido = codigo.ToString().Trim();
        // Turn and release-end events seen here, outside AguardaGiro, are discarded along with
        // empty reads, and the controller is re-armed.
        var podeLer = origem is OrigemTeclado or OrigemLeitor1 or OrigemLeitor2 or OrigemQr;
        if (!podeLer || lido.Length == 0) { Reabrir(c); return; }

        // A fresh id ties the asynchronous decision to this read, so a late answer for an older
        // read cannot be applied.
        var leituraId = Guid.NewGuid().ToString("N");
        c.LeituraId = leituraId;
        c.Decisao = null;
        // The decision deadline is 3 seconds from now; AguardaDecisao checks it on every pass.
        c.DecisaoAte = DateTime.Now + LimiteDecisao;
        c.Fase = Fase.AguardaDecisao;
        var catraca = c.Cfg.Id;
        // The decision runs off the worker thread so other controllers keep being polled; only the
        // result comes back through the queue.
        _ = Task.Run(async () =>
        {
            Decisor.Resultado r;
            try { r = await _decisor.LeituraAsync(catraca, lido, true); }
            catch (Exception e) { _logger.LogError(e, "Topdata Inner {N}: falha decidindo a leitura", c.Numero); r = new Decisor.Resultado(false, "Falha no sistema", null); }
            _fila.Enqueue(() =>
            {
                // The result is stored only if this controller is still waiting for this exact
                // read; after a timeout, reset or new read it is dropped.
                if (c.Fase == Fase.AguardaDecisao && c.LeituraId == leituraId) c.Decisao = r;
            });
        });
    }

    private void AguardaDecisao(Inner c)
    {
        var r = c.Decisao;
        if (r is null)
        {
            // 3s sao o teto de seguranca, nao a demora esperada.
            if (DateTime.Now < c.DecisaoAte) { Pingar(c); return; }
            // A timeout is handled as a denial with "Tente de novo".
            r = new Decisor.Resultado(false, "Tente de novo", null);
            c.LeituraId = null;  // a decisao de verdade, se chegar depois, e descartada
        }

        // Denied: message and long beep, then the Reabrir phase holds the message for 2 seconds
        // before re-arming.
        if (!r.Liberar)
        {
            EasyInner.EnviarMensagemPadraoOnLine(c.Numero, 0, Display(r.Mensagem));
            EasyInner.AcionarBipLongo(c.Numero);
            c.ReabrirEm = DateTime.Now.AddSeconds(2);
            c.Fase = Fase.Reabrir;
            return;
        }
        // linha 1: o aviso; linha 2: o nome do cliente
        EasyInner.EnviarMensagemPadraoOnLine(c.Numero, 0, string.IsNullOrEmpty(r.Nome) ? Display(r.Mensagem) : Linha(r.Mensagem) + Linha(Decisor.Display(r.Nome)));
        EasyInner.AcionarBipCurto(c.Numero);
        // The gate is opened in the physical direction, so an inverted "entrada" opens the exit
        // side.
        var rc = Liberar(c.Numero, Fisico(c.Cfg.Sentido, c.Cfg.Invertida));
        if (rc != EasyInner.Ok)
        {
            // a cancela nao abriu: o giro nao conta.
            _decisor.Giro(c.Cfg.Id, false);
            // Throwing sends the controller through Passo's reconnect path after the decider has
            // been told no turn happened.
            throw new InvalidOperationException($"liberação recusada (retorno {rc})");
        }
        // LiberadoEm starts the 25-second wait for a turn or release-end event.
        c.LiberadoEm = DateTime.Now;
        c.UltimoPing = DateTime.Now;
        c.Fase = Fase.AguardaGiro;
    }

    private void AguardaGiro(Inner c)
    {
        byte complemento = 0, origem = 0, dia = 0, mes = 0, ano = 0, hora = 0, minuto = 0, segundo = 0;
        var codigo = new StringBuilder(64);
        // This uses the call without letters, since only event origins matter here and the code
        // text is not read.
        if (EasyInner.ReceberDadosOnLine(c.Numero, ref origem, ref complemento, codigo, ref dia, ref mes, ref ano, ref hora, ref minuto, ref segundo) == EasyInner.Ok)
        {
            c.UltimoPing = DateTime.Now;
            // 5 = fim do acionamento (a cancela fechou), 6 = giro contado: os dois soltam
            // o controle para a proxima leitura.
            if (origem is OrigemFimAcionamento or OrigemGiro)
            {
                // The decider hears about the turn only for read-driven releases; panel releases
                // clear LeituraId, so they are not reported. Release end counts as "no turn".
                if (c.LeituraId is not null) _decisor.Giro(c.Cfg.Id, origem == OrigemGiro);
                Reabrir(c);
            }
            return;
        }
        // After 25 seconds with no event the controller is re-armed without telling the decider
        // anything.
        if (DateTime.Now - c.LiberadoEm > LimiteAguardaGiro)
        {
            _logger.LogInformation("Topdata Inner {N}: giro sem confirmação, reabrindo", c.Numero);
            Reabrir(c);
            return;
        }
        Pingar(c);
    }

    // --------------------------- comandos remotos ---------------------------

    private (bool Ok, string? Erro) LiberarRemoto(int numero, string sentido)
    {
        // Runs on the worker thread through the queue, so it can read and change the Inner
        // directly.
        if (!_inners.TryGetValue(numero, out var c)) return (false, $"Inner {numero} não configurado.");
        // Refused unless the controller is idle in Polling, so a panel release never interrupts a
        // read, a decision or a pending turn.
        if (c.Fase != Fase.Polling) return (false, "A catraca está ocupada (leitura em curso ou desconectada).");
        try
        {
            EasyInner.EnviarMensagemPadraoOnLine(c.Numero, 0, Display("Liberado pelo painel"));
            // The panel's direction goes through Fisico with this controller's inversion, matching
            // how reads open the gate.
            var rc = Liberar(c.Numero, Fisico(sentido, c.Cfg.Invertida));
            if (rc != EasyInner.Ok) return (false, $"Liberação recusada (retorno {rc}).");
            // A null LeituraId marks the release as coming from the panel, so AguardaGiro does not
            // report its turn to the decider.
            c.LeituraId = null;
            c.LiberadoEm = DateTime.Now;
            c.Fase = Fase.AguardaGiro;
            return (true, null);
        }
        catch (Exception e) when (e is not (DllNotFoundException or BadImageFormatException))
        {
            return (false, e.Message);
        }
    }

    private void Pingar(Inner c)
    {
        // Pings at most every 3 seconds; successful reads also restart the timer, so an active
        // controller is seldom pinged.
        if (DateTime.Now - c.UltimoPing < IntervaloPing) return;
        c.UltimoPing = DateTime.Now;
        if (EasyInner.PingOnLine(c.Numero) == EasyInner.Ok) { c.FalhasPing = 0; return; }
        // Three failed pings in a row, about 9 seconds, throw, and Passo then reconnects the
        // controller.
        if (++c.FalhasPing >= 3) throw new InvalidOperationException("sem resposta ao ping");
    }

    /// <summary>Manda os codigos vigentes como lista de acesso, sempre liberados.</summary>
    private void EnviarLista(Inner c)
    {
        // Each code is inserted with HorarioSempreLiberado before one send; an empty _codigos
        // still sends a list.
        foreach (var codigo in _codigos) EasyInner.InserirUsuarioListaAcesso(codigo, HorarioSempreLiberado);
        Exigir(EasyInner.EnviarListaAcesso(c.Numero), "lista de acesso");
        // The version is recorded only after a successful send; on failure Exigir throws first and
        // the next attempt follows the reconnect.
        c.ListaEnviada = _versaoCodigos;
        _logger.LogInformation("Topdata Inner {N}: lista de contingência com {Q} códigos", c.Numero, _codigos.Count);
    }

    // --------------------------- estado / utilidades ---------------------------

    private void Avisar(Inner c, bool online, string? erro)
    {
        c.Online = online;
        c.Erro = erro;
        // A new status object is stored each time instead of changing the old one, so readers in
        // Estado never see a half-updated status.
        _estados[c.Cfg.Id] = new CatracaEstado { Id = c.Cfg.Id, Online = online, Erro = erro };
    }

    private static void Exigir(byte retorno, string oque)
    {
        // Turns a non-OK library result into an exception, which Passo answers with a reconnect.
        if (retorno != EasyInner.Ok) throw new InvalidOperationException($"falha ao enviar {oque} (retorno {retorno})");
    }

    /// <summary>
    /// "invertida" troca entrada por saida; "ambos" fica como esta.
    /// </summary>
    internal static string Fisico(string sentido, bool invertida) =>
        invertida && sentido != "ambos" ? (sentido == "saida" ? "entrada" : "saida") : sentido;

    /// <summary>
    /// Any value other than "saida" or "ambos" opens the entry side.
    /// </summary>
    private static byte Liberar(int inner, string fisico) => fisico switch
    {
        "saida" => EasyInner.LiberarCatracaSaida(inner),
        "ambos" => EasyInner.LiberarCatracaDoisSentidos(inner),
        _ => EasyInner.LiberarCatracaEntrada(inner),
    };

    /// <summary>
    /// Unknown directions fall back to entry, as in Liberar.
    /// </summary>
    private static byte Operacao(string sentido, bool invertida) => Fisico(sentido, invertida) switch
    {
        "saida" => SomenteSaida,
        "ambos" => EntradaESaida,
        _ => SomenteEntrada,
    };

    /// <summary>
    /// Same mapping rule as Operacao, giving the output codes for the first output.
    /// </summary>
    private static byte Acionamento(string sentido, bool invertida) => Fisico(sentido, invertida) switch
    {
        "saida" => AcionaSaida,
        "ambos" => AcionaEntradaOuSaida,
        _ => AcionaEntrada,
    };

    /// <summary>
    /// The values 10, 11 and 12 are passed to the library as given.
    /// </summary>
    private static byte FuncaoDefault(string sentido, bool invertida) => Fisico(sentido, invertida) switch
    {
        "saida" => 11,
        "ambos" => 12,
        _ => 10,
    };

    /// <summary>
    /// Bit 0x80 is always set, with the operation code shifted one bit left: SomenteEntrada 1 gives
    /// 0x82, EntradaESaida 3 gives 0x86.
    /// </summary>
    private static byte FormaEntrada(byte operacaoLeitor1) => (byte)(0x80 | (operacaoLeitor1 << 1));

    /// <summary>Texto do display: ate 16 caracteres numa linha, ou duas linhas de 16.</summary>
    internal static string Display(string? texto)
    {
        // Null becomes empty, and text of 16 characters or fewer comes back unpadded: "Apresente o
        // QR" (14) is returned as is.
        texto = (texto ?? "").Trim();
        if (texto.Length <= MaxCodigo) return texto;
        // Splits at the last space at or before index 16: for "Acesso liberado hoje" the space at
        // 15 gives "Acesso liberado" and "hoje", each padded to 16.
        var corte = texto.LastIndexOf(' ', MaxCodigo);
        // With no space in the first 17 characters, the text is cut hard at 16; any second line
        // over 16 characters is cut by Linha.
        if (corte <= 0) corte = MaxCodigo;
        return Linha(texto.Substring(0, corte)) + Linha(texto[corte..].Trim());
    }

    private static string Linha(string texto)
    {
        texto = (texto ?? "").Trim();
        // Always returns exactly 16 characters, padding with spaces or cutting, so two calls give
        // aligned display lines.
        return texto.Length <= MaxCodigo ? texto.PadRight(MaxCodigo) : texto[..MaxCodigo];
    }

    public ValueTask DisposeAsync()
    {
        // The flag stops the loop; Join waits up to 3 seconds and the method returns even if the
        // thread is still inside a library call.
        _parar = true;
        _thread.Join(TimeSpan.FromSeconds(3));
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Conectar is the default value, so a new Inner starts by connecting.
    /// </summary>
    private enum Fase { Conectar, Configurar, Polling, AguardaDecisao, AguardaGiro, Reabrir }

    /// <summary>
    /// Per-controller state, owned by the worker thread; the decision task touches it only through
    /// the queue.
    /// </summary>
    private sealed class Inner
    {
        public required CatracaConfig Cfg;
        /// <summary>
        /// Throws if Cfg has no address; Configurar filters those out.
        /// </summary>
        public int Numero => Cfg.NumeroInner!.Value;
        public Fase Fase;
        public bool PrecisaConfigurar = true;
        public DateTime ProximaTentativa = DateTime.MinValue;
        /// <summary>
        /// Starts at creation time, so the first ping waits IntervaloPing.
        /// </summary>
        public DateTime UltimoPing = DateTime.Now;
        public DateTime ReabrirEm;
        public DateTime LiberadoEm;
        public DateTime DecisaoAte;
        public int FalhasPing;
        public string? LeituraId;
        public Decisor.Resultado? Decisao;
        /// <summary>
        /// -1 differs from every version the code produces, so contingency controllers always get a
        /// first list.
        /// </summary>
        public long ListaEnviada = -1;
        public bool Online;
        public string? Erro;
    }
}
