using Microsoft.Extensions.Logging;
using RallaTra.Shared.Models;
using System.Globalization;
using System.Text;

namespace RallaTra.Client.Catracas;

/// <summary>
/// Cérebro do acesso na portaria. Cada leitura da catraca se resolve aqui:
///
///   - Lista local: a credencial já está aqui, libera. O acesso vai pra fila
///                  e é reenviado ao server até ser confirmado.
///                  
///   - Consulta online: quem responde é o server.
///   
///   - Sem resposta na hora: nega e deixa claro no visor.
///                          
/// Cada leitura vira um acesso. Os liberados viram reserva pela janela esperando a catraca, pra não
/// contar várias vezes quem repete a leitura enquanto a catraca está liberada.
/// </summary>
public sealed class Decisor
{
    private readonly Credenciais _lista;
    private readonly FilaAcessos _fila;
    private readonly Func<AcessoConsultaMessage, bool> _consultar;
    private readonly Action _mudou;
    private readonly TimeSpan _prazoOnline;
    private readonly TimeSpan _janelaGiro;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        TaskCompletionSource<AcessoDecisaoMessage>> _consultas = new();
    private readonly Dictionary<long, Reserva> _reservas = new();
    private readonly object _trava = new();

    public Decisor(Credenciais lista, FilaAcessos fila, Func<AcessoConsultaMessage, bool> consultar,
        Action mudou, TimeSpan prazoOnline, TimeSpan janelaGiro, Microsoft.Extensions.Logging.ILogger logger)
    {
        _lista = lista;
        _fila = fila;
        _consultar = consultar;
        _mudou = mudou;
        _prazoOnline = prazoOnline;
        _janelaGiro = janelaGiro;
        _logger = logger;
    }

    public async Task<Resultado> LeituraAsync(long catracaId, string codigo, bool confirmaGiro)
    {
        // Trimming before the empty check means a reading of only spaces is rejected as invalid
        // and never becomes an event or a server query.
        codigo = codigo.Trim();
        var relogio = System.Diagnostics.Stopwatch.StartNew();

        if (codigo.Length == 0) {
            return new Resultado(false, "Leitura invalida", null);
        }

        var hora = DateTimeOffset.UtcNow;
        AcessoEvento evento;

        lock (_trava) {
            // Segurou o botão depois que liberou: a mesma leitura não gera um acesso novo.
            if (_reservas.TryGetValue(catracaId, out Reserva? r) &&
                r.Evento.Codigo == codigo && r.Expira > DateTime.UtcNow) {
                r.Expira = DateTime.UtcNow + _janelaGiro;
                return new Resultado(true, Display(r.Evento.Mensagem), r.Evento.Nome);
            }

            evento = new AcessoEvento {
                EventoId = Guid.NewGuid().ToString("N"),
                CatracaId = catracaId,
                Codigo = codigo,
                Origem = "local",
                Em = hora
            };

            // The reservation is tried before the plain lookup, so a credential with uses left is
            // granted and only one that exists but cannot be reserved falls through to "already
            // used".
            Credencial? visitante = _lista.Reservar(codigo, hora);
            if (visitante is not null) {
                evento.Concedido = true;
                evento.Nome = visitante.Nome;
                evento.Mensagem = visitante.Usos > 0 ? $"Bem-vindo! Restam {visitante.Usos}" : "Bem-vindo";
                Finalizar(evento, confirmaGiro);
                Log(evento, relogio);
                return new Resultado(true, Display(evento.Mensagem), evento.Nome);
            }

            Credencial? conhecido = _lista.Consultar(codigo);
            if (conhecido is not null) {
                evento.Mensagem = conhecido.UsadoEm is { } u
                    ? $"Ja utilizado {u.ToLocalTime():HH:mm}"
                    : "Ja utilizado";
                evento.Nome = conhecido.Nome;
                Finalizar(evento, confirmaGiro);
                Log(evento, relogio);
                return new Resultado(false, Display(evento.Mensagem), conhecido.Nome);
            }
        }

        // Desconhecido: quem decide é o server.
        evento.Origem = "online";

        var consulta = new AcessoConsultaMessage {
            ConsultaId = Guid.NewGuid().ToString("N"),
            CatracaId = catracaId,
            Codigo = codigo
        };

        // Continuations run asynchronously so that completing this wait from the receive path does
        // not run the rest of the reading inline on that thread.
        var espera = new TaskCompletionSource<AcessoDecisaoMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The wait is registered before the query is sent, so an answer that arrives immediately
        // still finds its entry.
        _consultas[consulta.ConsultaId] = espera;

        try {
            // A send that fails, or no answer within the deadline, leaves Concedido false: without
            // a server answer the reading is denied, and the event is still queued.
            if (!_consultar(consulta)) {
                evento.Mensagem = "Sem conexao";
            } else {
                AcessoDecisaoMessage d = await espera.Task.WaitAsync(_prazoOnline);
                evento.Concedido = d.Concedido;
                evento.Mensagem = d.Mensagem ?? (d.Concedido ? "Bem-vindo" : "Acesso negado");
                evento.Nome = d.Nome;
                evento.LeituraId = d.LeituraId;
            }
        } catch (TimeoutException) {
            evento.Mensagem = "Tente de novo";
        } finally {
            // The entry is always removed, so an answer arriving after the deadline finds nothing
            // in AoReceberDecisao and is dropped.
            _consultas.TryRemove(consulta.ConsultaId, out _);
        }

        lock (_trava) {
            Finalizar(evento, confirmaGiro);
        }

        Log(evento, relogio);
        return new Resultado(evento.Concedido, Display(evento.Mensagem), evento.Nome);
    }

    public void AoReceberDecisao(AcessoDecisaoMessage d)
    {
        // Answers whose ConsultaId is unknown, late or repeated are ignored; TrySetResult keeps
        // only the first one.
        if (_consultas.TryGetValue(d.ConsultaId, out TaskCompletionSource<AcessoDecisaoMessage>? tcs)) {
            tcs.TrySetResult(d);
        }
    }

    /// <summary>A catraca informou se girou ou não: fecha a reserva e grava o acesso.</summary>
    public void Giro(long catracaId, bool girou)
    {
        lock (_trava) {
            if (!_reservas.Remove(catracaId, out Reserva? reserva)) {
                return;
            }
            Fechar(reserva.Evento, girou);
        }

        _mudou();
    }

    /// <summary>Chamado pelo ciclo: fecha reservas vencidas contando o acesso sem chance de confirmação.</summary>
    public void VencerReservas()
    {
        var mudou = false;

        lock (_trava) {
            // ToList snapshots the expired entries so the dictionary can be changed inside the
            // loop. An expired reservation is counted as turned, so the use is not given back.
            foreach ((long id, Reserva reserva) in _reservas.Where(kv => kv.Value.Expira <= DateTime.UtcNow).ToList()) {
                _reservas.Remove(id);
                Fechar(reserva.Evento, true);
                mudou = true;
            }
        }

        if (mudou) {
            _mudou();
        }
    }

    // Liberado com confirmação de giro fica reservado pela janela; sem confirmação, conta como girado na hora.
    private void Finalizar(AcessoEvento evento, bool confirmaGiro)
    {
        if (evento.Concedido && confirmaGiro) {
            // A new grant on the same turnstile closes the previous reservation as turned before
            // replacing it, since a turnstile holds only one reservation.
            if (_reservas.Remove(evento.CatracaId, out Reserva? antiga)) {
                Fechar(antiga.Evento, true);
            }

            _reservas[evento.CatracaId] = new Reserva {
                Evento = evento,
                Expira = DateTime.UtcNow + _janelaGiro
            };
        } else if (evento.Concedido) {
            evento.Girou = true;
            evento.GiroEm = evento.Em;
        }

        // Every event is written on decision, granted or denied; Fechar writes it again later with
        // the turn result, replacing it by id.
        _fila.Gravar(evento);
        _mudou();
    }

    private void Fechar(AcessoEvento evento, bool girou)
    {
        evento.Girou = girou;
        evento.GiroEm = DateTimeOffset.UtcNow;

        // Liberou, não passou e a credencial é da lista local: o uso não foi gasto.
        if (!girou && evento.Origem == "local") {
            _lista.Devolver(evento.Codigo);
        }

        _fila.Gravar(evento);
    }

    private void Log(AcessoEvento e, System.Diagnostics.Stopwatch relogio) =>
        _logger.LogInformation("Catraca {K} | {Origem} | {Decisao} | {Mensagem} | {Ms} ms",
            e.CatracaId, e.Origem, e.Concedido ? "liberado" : "negado", e.Mensagem, relogio.ElapsedMilliseconds);

    /// <summary>
    /// Texto para o visor da catraca: tira acentos, caracteres fora do ASCII e de controle,
    /// e corta em 32 caracteres.
    /// </summary>
    public static string Display(string texto)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into base letter plus mark, so "ã" becomes "a" once the
        // mark is dropped. Null becomes an empty string.
        string normal = (texto ?? "").Normalize(NormalizationForm.FormD);

        foreach (char c in normal) {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && c < 128 && !char.IsControl(c)) {
                sb.Append(c);
            }
        }

        string limpo = sb.ToString().Trim();

        // Example: a 40-character message keeps its first 32 characters; the cut happens after the
        // trim.
        return limpo.Length <= 32 ? limpo : limpo[..32];
    }

    public sealed record Resultado(bool Liberar, string Mensagem, string? Nome);

    private sealed class Reserva
    {
        public required AcessoEvento Evento { get; init; }
        public DateTime Expira { get; set; }
    }
}
