/*
 * Holds the local credential list: items keyed by code, a list version and an account id, all
 * guarded by one lock. Aplicar merges server messages, Reservar and Devolver take and give back
 * uses, and Validos yields the snapshot the turnstile driver uploads. Methods returning
 * credentials hand out copies, so callers cannot change stored items. Changes set a dirty flag, so
 * SalvarSeMudou writes the whole list only when needed, and Carregar restores it from disk.
 */
using System.Text.Json.Serialization;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

// A lista de credenciais: a Control iD recebe uma cópia dela gravada em users + qrcodes.
public sealed class Credenciais(string arquivo, ILogger logger) {
    /// <summary>
    /// Codes compare ordinally, so codes differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, Credencial> _itens = new(StringComparer.Ordinal);
    private readonly object _trava = new();
    private long _versao;
    private long _contaId;
    /// <summary>
    /// Set by each change and cleared when a snapshot is taken for saving.
    /// </summary>
    private bool _sujo;

    public long Versao { get { lock (_trava) { return _versao; } } }
    public long ContaId { get { lock (_trava) { return _contaId; } } }
    public int Total { get { lock (_trava) { return _itens.Values.Count(i => !i.Removido); } } }

    /// <summary>
    /// A null read leaves the list as it was. Loaded items replace same-code entries, and loading
    /// alone does not mark the list dirty.
    /// </summary>
    public void Carregar() {
        var salvo = JsonHelper.LerArquivo<Arquivo>(arquivo);
        if (salvo == null) {
            return;
        }
        lock (_trava) {
            _contaId = salvo.ContaId;
            _versao = salvo.Versao;
            foreach (var i in salvo.Itens) {
                _itens[i.Codigo] = i;
            }
        }
        logger.LogInformation("Lista de credenciais carregada do disco | Versao={V} | Itens={N}", salvo.Versao, salvo.Itens.Count);
    }

    public void Aplicar(CredenciaisMessage m) {
        lock (_trava) {
            // A full load or a different account discards all items and resets the version to zero
            // before merging.
            if (m.CargaCheia || m.ContaId != _contaId) {
                _itens.Clear();
                _contaId = m.ContaId;
                _versao = 0;
            }
            foreach (var item in m.Itens) {
                // A code's item is replaced only by a strictly higher item version. Removed items
                // stay stored, so an older version cannot bring them back.
                if (!_itens.TryGetValue(item.Codigo, out var atual) || item.Versao > atual.Versao) {
                    _itens[item.Codigo] = item;
                }
            }
            // Within an account the version never drops: a message at 7 on a stored 9 keeps 9.
            _versao = Math.Max(_versao, m.Versao);
            _sujo = true;
        }
    }

    public Credencial? Reservar(string codigo, DateTimeOffset agora) {
        lock (_trava) {
            // Consumes one use, so an item with Usos 1 drops to 0 and the next call returns null,
            // as do unknown or removed codes.
            if (!_itens.TryGetValue(codigo, out var i) || i.Removido || i.Usos <= 0) {
                return null;
            }
            i.Usos--;
            i.UsadoEm = agora;
            _sujo = true;
            return Copia(i);
        }
    }

    public Credencial? Consultar(string codigo) {
        lock (_trava) {
            return _itens.TryGetValue(codigo, out var i) && !i.Removido ? Copia(i) : null;
        }
    }

    /// <summary>
    /// Unknown or removed codes are ignored.
    /// </summary>
    public void Devolver(string codigo) {
        lock (_trava) {
            if (!_itens.TryGetValue(codigo, out var i) || i.Removido) {
                return;
            }
            i.Usos++;
            _sujo = true;
        }
    }

    public IReadOnlyList<Credencial> Validos() {
        lock (_trava) {
            return _itens.Values.Where(i => !i.Removido && i.Usos > 0).Select(Copia).ToList();
        }
    }

    /// <summary>
    /// The snapshot is taken under the lock and written outside it. On a failed write the dirty
    /// flag is set again, so the next call retries.
    /// </summary>
    public void SalvarSeMudou() {
        Arquivo copia;
        lock (_trava) {
            if (!_sujo) {
                return;
            }
            _sujo = false;
            copia = new Arquivo { ContaId = _contaId, Versao = _versao, Itens = _itens.Values.Select(Copia).ToList() };
        }
        try {
            JsonHelper.SalvarArquivo(arquivo, copia);
        }
        catch (Exception e) {
            lock (_trava) {
                _sujo = true;
            }
            logger.LogError(e, "Falha ao gravar a lista de credenciais em {A}", arquivo);
        }
    }

    private static Credencial Copia(Credencial i) =>
        new () { Codigo = i.Codigo, Nome = i.Nome, Usos = i.Usos, Tipo = i.Tipo, UsadoEm = i.UsadoEm, Removido = i.Removido, Versao = i.Versao };

    /// <summary>
    /// The on-disk layout, with JSON names conta_id, versao and itens.
    /// </summary>
    private sealed class Arquivo {
        [JsonPropertyName("conta_id")]
        public long ContaId { get; set; }

        [JsonPropertyName("versao")]
        public long Versao { get; set; }

        [JsonPropertyName("itens")]
        public List<Credencial> Itens { get; set; } = [];
    }
}
