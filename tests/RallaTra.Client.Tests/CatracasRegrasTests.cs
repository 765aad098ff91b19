/*
 * Exercises the access rules in isolation. Decisor decides reads against the local credential list
 * or a simulated server. Credenciais applies versioned loads and reserves uses, FilaAcessos hands
 * out events in batches, and ControlId merges request fields and maps directions. Each test builds
 * its objects over files in a temp folder, so persistence is checked by reloading from the same
 * path. Cena wires Decisor to an in-memory send callback instead of a network connection.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Catracas;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

public class DecisorTests
{
    private sealed class Cena : IDisposable
    {
        public PastaTemp Pasta { get; } = new();
        public Credenciais Lista { get; }
        public FilaAcessos Fila { get; }
        public Decisor Decisor { get; }
        public List<AcessoConsultaMessage> Consultas { get; } = [];
        public Func<AcessoConsultaMessage, AcessoDecisaoMessage?> Servidor { get; set; } = _ => null;
        public bool Conectado { get; set; } = true;

        public Cena(TimeSpan? janela = null)
        {
            Lista = new Credenciais(Pasta["c.json"], NullLogger.Instance);
            Fila = new FilaAcessos(Pasta["f.json"], NullLogger.Instance);
            Decisor = new Decisor(Lista, Fila, c =>
            {
                Consultas.Add(c);
                // The decision is delivered on a separate task, so Decisor receives it after the
                // send callback has returned. The callback records the query even when
                // disconnected and returns Conectado as the outcome of the send.
                if (Conectado && Servidor(c) is { } d) _ = Task.Run(() => Decisor!.AoReceberDecisao(d));
                return Conectado;
            }, () => { }, TimeSpan.FromSeconds(1), janela ?? TimeSpan.FromSeconds(30), NullLogger.Instance);
            // ANA starts with 2 uses and BETO with 0, which the tests below rely on.
            Lista.Aplicar(new CredenciaisMessage { CargaCheia = true, ContaId = 1, Versao = 1, Itens =
                [new() { Codigo = "ANA", Nome = "Ana", Usos = 2 }, new() { Codigo = "BETO", Nome = "Beto", Usos = 0 }] });
        }

        /// <summary>
        /// ParaEnviar hands out each event only once until it is resent (see FilaAcessosTests), so
        /// each call here returns only the events produced since the previous call.
        /// </summary>
        public List<AcessoEvento> Eventos() => Fila.ParaEnviar(100);
        public void Dispose() => Pasta.Dispose();
    }

    [Fact]
    public async Task Lista_local_libera_contando_os_usos_e_repetir_na_janela_nao_gera_acesso_novo()
    {
        using var c = new Cena();
        // The padded code is trimmed to ANA, and 2 uses minus 1 gives "Restam 1". The second read
        // inside the 30 s window returns the same result without spending a use, adding an event
        // or querying the server.
        Assert.Equal(new Decisor.Resultado(true, "Bem-vindo! Restam 1", "Ana"), await c.Decisor.LeituraAsync(1, " ANA ", true));
        Assert.Equal(new Decisor.Resultado(true, "Bem-vindo! Restam 1", "Ana"), await c.Decisor.LeituraAsync(1, "ANA", true));
        Assert.Single(c.Eventos());
        Assert.Equal(1, c.Lista.Consultar("ANA")!.Usos);
        Assert.Empty(c.Consultas);
    }

    [Fact]
    public async Task Credencial_sem_usos_e_ja_utilizada_e_leitura_vazia_e_invalida()
    {
        using var c = new Cena();
        var r = await c.Decisor.LeituraAsync(1, "BETO", true);
        Assert.Equal((false, "Ja utilizado", "Beto"), (r.Liberar, r.Mensagem, r.Nome));
        // Whitespace-only input is invalid and carries no name. Only one event comes out of these
        // two reads.
        Assert.Equal(new Decisor.Resultado(false, "Leitura invalida", null), await c.Decisor.LeituraAsync(1, "  ", true));
        Assert.Single(c.Eventos());
    }

    [Fact]
    public async Task Desconhecido_vai_ao_servidor_que_libera_ou_nega_e_sem_resposta_nega()
    {
        using var c = new Cena();
        c.Servidor = q => new AcessoDecisaoMessage { ConsultaId = q.ConsultaId, Concedido = q.Codigo == "OK", Nome = "Zé", LeituraId = "L1" };
        // Codes missing from the local list are sent to the server. Its Concedido decides the
        // result, and its Nome is returned whether access is granted or denied.
        Assert.Equal(new Decisor.Resultado(true, "Bem-vindo", "Zé"), await c.Decisor.LeituraAsync(3, "OK", false));
        Assert.Equal(new Decisor.Resultado(false, "Acesso negado", "Zé"), await c.Decisor.LeituraAsync(3, "NAO", false));
        c.Servidor = _ => null;
        // When the server never answers, the read resolves to "Tente de novo". When the callback
        // reports no connection, it resolves to "Sem conexao". All four codes still reach the
        // callback, in order.
        Assert.Equal("Tente de novo", (await c.Decisor.LeituraAsync(3, "MUDO", false)).Mensagem);
        c.Conectado = false;
        Assert.Equal("Sem conexao", (await c.Decisor.LeituraAsync(3, "FORA", false)).Mensagem);

        var eventos = c.Eventos();
        Assert.All(eventos, e => Assert.Equal("online", e.Origem));
        var liberado = eventos.Single(e => e.Codigo == "OK");
        // The granted event carries the server's LeituraId and is marked as turned.
        Assert.Equal((true, "L1", true), (liberado.Concedido, liberado.LeituraId, liberado.Girou));
        Assert.Equal(["OK", "NAO", "MUDO", "FORA"], c.Consultas.Select(q => q.Codigo));
    }

    [Fact]
    public async Task Giro_fecha_a_reserva_e_desistencia_devolve_o_uso()
    {
        using var c = new Cena();
        await c.Decisor.LeituraAsync(1, "ANA", true);
        // Giro on the same turnstile closes the open reservation, and true records it as turned.
        c.Decisor.Giro(1, true);
        Assert.True(c.Eventos().Single().Girou);

        // This read spends ANA's last use (1 to 0). Giro(1, false) gives that use back and records
        // an event that did not turn. A later Giro with no open reservation records nothing.
        await c.Decisor.LeituraAsync(1, "ANA", true);
        Assert.Equal(0, c.Lista.Consultar("ANA")!.Usos);
        c.Decisor.Giro(1, false);
        Assert.Equal(1, c.Lista.Consultar("ANA")!.Usos);
        Assert.False(c.Eventos().Single().Girou);
        c.Decisor.Giro(1, true);
        Assert.Empty(c.Eventos());
    }

    [Fact]
    public async Task Reserva_vencida_conta_como_girada_e_a_mesma_leitura_vira_acesso_novo()
    {
        using var c = new Cena(TimeSpan.FromMilliseconds(50));
        await c.Decisor.LeituraAsync(1, "ANA", true);
        await Task.Delay(80);
        // After 80 ms the reservation is older than the 50 ms window, so VencerReservas records it
        // as turned. The same code is then a new access that spends the second use (2, then 1,
        // then 0). With no use left, the message is plain "Bem-vindo".
        c.Decisor.VencerReservas();
        Assert.True(c.Eventos().Single().Girou);
        Assert.Equal("Bem-vindo", (await c.Decisor.LeituraAsync(1, "ANA", true)).Mensagem);
        Assert.Equal(0, c.Lista.Consultar("ANA")!.Usos);
    }

    [Theory]
    [InlineData("  Atenção: não\tpassa ✓  ", "Atencao: naopassa")]
    [InlineData("0123456789012345678901234567890123456789", "01234567890123456789012345678901")]
    public void Display_tira_acentos_e_nao_ascii_e_corta_em_32(string texto, string visor)
        => Assert.Equal(visor, Decisor.Display(texto));
}

public class CredenciaisTests
{
    [Fact]
    public void Aplicar_carga_cheia_troca_conta_e_so_aceita_versao_mais_nova()
    {
        using var pasta = new PastaTemp();
        var lista = new Credenciais(pasta["c.json"], NullLogger.Instance);
        lista.Aplicar(new() { CargaCheia = true, ContaId = 1, Versao = 10, Itens = [new() { Codigo = "A", Usos = 1, Versao = 10 }, new() { Codigo = "B", Usos = 1, Versao = 10 }] });
        // A delta with list version 8 does not lower the list version 10, but each item is judged
        // by its own version. A (item version 11) replaces its entry. B's removal (item version 9)
        // is older than B's 10 and is ignored, so both items remain.
        lista.Aplicar(new() { ContaId = 1, Versao = 8, Itens = [new() { Codigo = "A", Usos = 5, Versao = 11 }, new() { Codigo = "B", Removido = true, Versao = 9 }] });
        Assert.Equal((10L, 2), (lista.Versao, lista.Total));
        Assert.Equal(5, lista.Consultar("A")!.Usos);

        lista.Aplicar(new() { ContaId = 1, Versao = 12, Itens = [new() { Codigo = "B", Removido = true, Versao = 12 }] });
        Assert.Null(lista.Consultar("B"));
        Assert.Equal(["A"], lista.Validos().Select(c => c.Codigo));

        // A fresh instance loading the saved file sees version 12, account 1 and one item.
        lista.SalvarSeMudou();
        var outra = new Credenciais(pasta["c.json"], NullLogger.Instance);
        outra.Carregar();
        Assert.Equal((12L, 1L, 1), (outra.Versao, outra.ContaId, outra.Total));

        // A load for another account replaces everything even though its version 3 is lower, so A
        // is gone.
        outra.Aplicar(new() { ContaId = 2, Versao = 3, Itens = [new() { Codigo = "C", Usos = 1 }] });
        Assert.Equal((3L, 2L), (outra.Versao, outra.ContaId));
        Assert.Null(outra.Consultar("A"));
    }

    [Fact]
    public void Reservar_gasta_um_uso_e_Devolver_o_repoe()
    {
        using var pasta = new PastaTemp();
        var lista = new Credenciais(pasta["c.json"], NullLogger.Instance);
        lista.Aplicar(new() { CargaCheia = true, Itens = [new() { Codigo = "A", Usos = 1 }] });
        var agora = DateTimeOffset.UtcNow;
        // Reservar stamps UsadoEm with the given time and takes A's only use. A second reservation
        // then fails and A leaves Validos until Devolver restores the use. An unknown code gives
        // null.
        Assert.Equal(agora, lista.Reservar("A", agora)!.UsadoEm);
        Assert.Null(lista.Reservar("A", agora));
        Assert.Empty(lista.Validos());
        lista.Devolver("A");
        Assert.NotNull(lista.Reservar("A", agora));
        Assert.Null(lista.Reservar("X", agora));
    }
}

public class FilaAcessosTests
{
    /// <summary>
    /// The event time is the given number of seconds after the Unix epoch, so tests control the
    /// ordering.
    /// </summary>
    private static AcessoEvento Ev(string id, int segundos) => new() { EventoId = id, Em = DateTimeOffset.UnixEpoch.AddSeconds(segundos) };

    [Fact]
    public void Sai_do_mais_velho_em_pacotes_reenvia_e_so_confirma_o_que_foi_enviado()
    {
        using var pasta = new PastaTemp();
        var fila = new FilaAcessos(pasta["f.json"], NullLogger.Instance);
        fila.Gravar(Ev("c", 3)); fila.Gravar(Ev("a", 1)); fila.Gravar(Ev("b", 2));

        // Events come out oldest first, regardless of insertion order, two per call. Events
        // already handed out are not returned again until resent.
        Assert.Equal(["a", "b"], fila.ParaEnviar(2).Select(e => e.EventoId));
        Assert.Equal(["c"], fila.ParaEnviar(2).Select(e => e.EventoId));
        Assert.Empty(fila.ParaEnviar(2));

        // This b is recorded after the batches were handed out, so Confirmar does not remove it,
        // and the unknown x is ignored. What remains is c (handed out but unconfirmed) and the new
        // b.
        fila.Gravar(Ev("b", 2));
        fila.Confirmar(["a", "b", "x"]);
        Assert.Equal(2, fila.Pendentes);

        // ReenviarTudo makes every pending event eligible again, and the same two events survive a
        // save and reload.
        fila.ReenviarTudo();
        Assert.Equal(["b", "c"], fila.ParaEnviar(10).Select(e => e.EventoId));

        fila.SalvarSeMudou();
        var depois = new FilaAcessos(pasta["f.json"], NullLogger.Instance);
        depois.Carregar();
        Assert.Equal(["b", "c"], depois.ParaEnviar(10).Select(e => e.EventoId));
    }
}

public class ControlIdRegrasTests
{
    [Fact]
    public void Campos_juntam_query_e_corpo_json_ou_formulario_com_o_corpo_por_cima()
    {
        var query = new NameValueCollection { ["portal_id"] = "2", ["card_value"] = "1" };
        // Body fields override query fields (card_value "1" becomes "123"). JSON keys match
        // regardless of case, and numbers come back as text.
        var json = ControlId.Campos(query, "{\"CARD_VALUE\":123,\"qrcode_value\":\"QR\"}");
        Assert.Equal(("2", "123", "QR"), (json["portal_id"], json["card_value"], json["qrcode_value"]));

        // A form body is URL-decoded, so AB%20C becomes "AB C". With an empty query, a JSON body
        // that fails to parse yields no fields.
        var form = ControlId.Campos(new NameValueCollection(), "uhf_tag=AB%20C&portal_id=3");
        Assert.Equal(("AB C", "3"), (form["uhf_tag"], form["portal_id"]));
        Assert.Empty(ControlId.Campos(new NameValueCollection(), "{ quebrado"));
    }

    [Theory]
    [InlineData("entrada", false, "clockwise")]
    [InlineData("entrada", true, "anticlockwise")]
    [InlineData("saida", false, "anticlockwise")]
    [InlineData("saida", true, "clockwise")]
    [InlineData("ambos", true, "both")]
    public void Allow_vira_o_sentido_quando_a_catraca_e_invertida(string sentido, bool invertida, string allow)
        => Assert.Equal(allow, ControlId.Allow(sentido, invertida));
}
