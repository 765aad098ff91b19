/*
 * Runs SetupWizard on scripted console answers, then starts a TerminalManager from the file it
 * saved and expects every configured terminal to register with the hub. The test uses
 * terminals.json and the data folder in the program directory, so its collection never runs in
 * parallel with others.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RallaTra.Client.Cli;
using RallaTra.Client.Config;
using RallaTra.Client.Services;
using RallaTra.Shared.Models;

namespace RallaTra.Client.Tests;

[CollectionDefinition(nameof(PastaDoPrograma), DisableParallelization = true)]
public class PastaDoPrograma;

/// <summary>O assistente e o cliente usam o terminals.json ao lado do programa (aqui, a pasta dos testes).</summary>
[Collection(nameof(PastaDoPrograma))]
public class SetupWizardTests
{
    [Fact]
    public async Task Arquivo_salvo_pelo_assistente_inicia_os_terminais_e_destino_invalido_e_pedido_de_novo()
    {
        using var pasta = new PastaTemp();
        File.WriteAllBytes(pasta["p.bin"], []);
        await using var hub = new ServidorWs();
        var terminais = Path.Combine(AppContext.BaseDirectory, "terminals.json");
        // The answers set up two terminals: loja/caixa with key k1 on a FILE: port, and loja/bar
        // with key k2 writing to a folder. The name "#x" is rejected and asked for again.
        string[] respostas =
        [
            "1", "loja", "#x", "loja", "caixa", "k1", hub.Url, "", "", "", "FILE:" + pasta["p.bin"], "", "", "", "", "",
            "1", "loja", "bar", "k2", "", "BAR", "2", "", pasta["virtual"],
            "5", "", "s", ""
        ];
        var saida = new StringWriter();
        // The real console streams are kept and restored in finally, so a failing wizard does not
        // leave later code reading the script.
        var (entradaAntes, saidaAntes) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(string.Join('\n', respostas) + "\n"));
        Console.SetOut(saida);
        try
        {
            Assert.Equal(0, await SetupWizard.RunAsync(editar: false));
        }
        finally
        {
            Console.SetIn(entradaAntes);
            Console.SetOut(saidaAntes);
        }

        var settings = new AppSettings();
        settings.Server.WebSocketUrl = hub.Url;
        var gerente = new TerminalManager(NullLogger<TerminalManager>.Instance, Log.Fabrica, Options.Create(settings));
        try
        {
            Assert.Contains("nome inválido: '#' no início é reservado", saida.ToString());
            await gerente.StartAsync(CancellationToken.None);
            var registros = new[] { await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION),
                                    await hub.EsperarAsync<RegistrationMessage>(MessageType.REGISTRATION, n: 2) };
            // Registrations can arrive in either order, so the formatted tenant, name and key
            // strings are sorted before comparing.
            Assert.Equal(["loja::bar:k2", "loja::caixa:k1"], registros.Select(r => $"{r.Tenant}::{r.Nome}:{r.Chave}").Order());
        }
        finally
        {
            await gerente.StopAsync(CancellationToken.None);
            // terminals.json and the data folder sit in the program directory, so they are removed
            // even when an assertion fails.
            File.Delete(terminais);
            if (Directory.Exists(Path.Combine(AppContext.BaseDirectory, "data"))) Directory.Delete(Path.Combine(AppContext.BaseDirectory, "data"), true);
        }
    }
}
