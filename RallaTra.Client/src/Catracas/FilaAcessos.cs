using Microsoft.Extensions.Logging;
using RallaTra.Shared.Infrastructure;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Catracas;

/// <summary>
/// Fila gravada em arquivo dos acessos ainda não confirmados pelo server. Todo acesso,
/// liberado ou negado, entra aqui e sai em pacotes, do mais antigo para o mais novo,
/// até o server confirmar o recebimento.
/// </summary>
public sealed class FilaAcessos
{
    private readonly string _arquivo;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Dictionary<string, Item> _itens;
    private readonly object _trava;
    private bool _sujo;

    public FilaAcessos(string arquivo, Microsoft.Extensions.Logging.ILogger logger)
    {
        _arquivo = arquivo;
        _logger = logger;
        // Keys are event ids; ordinal comparison keeps ids distinct byte for byte.
        _itens = new Dictionary<string, Item>(StringComparer.Ordinal);
        _trava = new object();
    }

    public int Pendentes
    {
        get { lock (_trava) return _itens.Count; }
    }

    public void Carregar()
    {
        var gravados = JsonHelper.LerArquivo<List<AcessoEvento>>(_arquivo);
        if (gravados is null) {
            return;
        }

        lock (_trava) {
            foreach (AcessoEvento e in gravados) {
                // After a restart items start as not sent, so everything loaded goes out again;
                // the server may receive an id it already has.
                _itens[e.EventoId] = new Item { Evento = e };
            }
        }

        if (gravados.Count > 0) {
            _logger.LogInformation("{N} acesso(s) ainda não confirmados pelo server", gravados.Count);
        }
    }

    /// <summary>Regrava com o estado atual. Acha pelo id, troca tudo (o giro entra nesse caminho).</summary>
    public void Gravar(AcessoEvento e)
    {
        lock (_trava) {
            // A copy is stored so that later changes by the caller reach the file only through a
            // new Gravar. Rewriting also clears Enviado, so an event updated after being sent goes
            // out again.
            _itens[e.EventoId] = new Item { Evento = Copia(e) };
            _sujo = true;
        }
    }

    /// <summary>O que vai no pacote. Puxa do mais velho e marca como enviado para não repetir se alguém chamar de novo.</summary>
    public List<AcessoEvento> ParaEnviar(int max)
    {
        lock (_trava) {
            List<Item> saida = _itens.Values
                .Where(i => !i.Enviado)
                .OrderBy(i => i.Evento.Em)
                .Take(max)
                .ToList();

            foreach (Item i in saida) {
                i.Enviado = true;
            }

            return saida.Select(i => Copia(i.Evento)).ToList();
        }
    }

    /// <summary>A conexão caiu com coisa no voo: libera para sair no próximo.</summary>
    public void ReenviarTudo()
    {
        lock (_trava) {
            foreach (Item i in _itens.Values) {
                i.Enviado = false;
            }
        }
    }

    /// <summary>O server confirmou o recebimento: remove os que já tinham sido enviados.</summary>
    public void Confirmar(IEnumerable<string> ids)
    {
        lock (_trava) {
            foreach (string id in ids) {
                // Only items still marked as sent are removed: if the event was rewritten after
                // sending, the newer version stays until it is confirmed.
                if (_itens.TryGetValue(id, out Item? item) && item.Enviado) {
                    _itens.Remove(id);
                    _sujo = true;
                }
            }
        }
    }

    public void SalvarSeMudou()
    {
        List<AcessoEvento> foto;

        lock (_trava) {
            if (!_sujo) {
                return;
            }

            // The flag is cleared before writing, outside the lock; on failure it is set again so
            // the next call retries.
            _sujo = false;
            foto = _itens.Values.Select(i => i.Evento).OrderBy(e => e.Em).ToList();
        }

        try {
            JsonHelper.SalvarArquivo(_arquivo, foto);
        }
        catch (Exception ex) {
            lock (_trava) {
                _sujo = true;
            }

            _logger.LogError(ex, "Falha ao gravar a fila de acessos em {A}", _arquivo);
        }
    }

    private static AcessoEvento Copia(AcessoEvento e) => new() {
        EventoId = e.EventoId,
        CatracaId = e.CatracaId,
        Codigo = e.Codigo,
        Origem = e.Origem,
        Concedido = e.Concedido,
        Mensagem = e.Mensagem,
        Nome = e.Nome,
        LeituraId = e.LeituraId,
        Girou = e.Girou,
        Em = e.Em,
        GiroEm = e.GiroEm
    };

    private sealed class Item
    {
        public AcessoEvento Evento { get; set; } = new();
        public bool Enviado { get; set; }
    }
}
