/*
 * Runs an interactive console loop that builds a list of terminal configurations in memory and
 * writes it as terminals.json beside the executable. RunAsync can first load the existing file,
 * then repeatedly shows a summary and a menu. Adding or editing a terminal goes through
 * ConfigurarTerminal, which asks for tenant and name until ChaveDestino accepts them, then the key
 * and broker URL, then exactly one printer through ConfigurarImpressora and its driver-specific
 * helpers. Nothing is written until the user picks save and confirms, and an existing file is
 * first copied to a timestamped backup.
 */
using System.Text.Json;
using RallaTra.Client.Config;
using RallaTra.Client.Printing.EscPos;
using RallaTra.Shared.Models;
using RallaTra.Shared.Infrastructure;

namespace RallaTra.Client.Cli;

/// <summary>
/// Assistente interativo de configuração de terminais.
///
/// Escuta no broker = um destino: tenant::nome. Cada terminal é UMA impressora.
/// </summary>
public static class SetupWizard
{
    /// <summary>
    /// The path is built from the application base directory, not the working directory, so loading
    /// and saving always use the file next to the executable wherever the program is launched from.
    /// </summary>
    private static readonly string _terminaisPath = Path.Combine(AppContext.BaseDirectory, "terminals.json");

    /// <summary>
    /// With editar false the list starts empty even if terminals.json exists, so saving then
    /// replaces the file, after the backup, with only the terminals entered now.
    /// </summary>
    public static async Task<int> RunAsync(bool editar)
    {
        ExibirBanner();

        var terminais = new List<TerminalConfig>();

        if (editar && File.Exists(_terminaisPath))
        {
            // A failed load returns an empty list, so the count can be 0 here and the menu then
            // offers only add and quit.
            terminais = await CarregarExistentesAsync();
            CliHelpers.Ok($"{terminais.Count} terminal(is) carregado(s) para edição.");
        }
        else if (editar)
        {
            CliHelpers.Aviso("terminals.json não encontrado. Iniciando configuração do zero.");
        }

        // The loop is left only by the returns of options 5 and 0; every other choice redraws the
        // summary and the menu.
        while (true)
        {
            ExibirResumo(terminais);
            CliHelpers.Secao("O que deseja fazer?");
            Console.WriteLine("    1. Adicionar terminal (uma impressora)");
            if (terminais.Count > 0)
            {
                Console.WriteLine("    2. Editar terminal existente");
                Console.WriteLine("    3. Remover terminal");
                Console.WriteLine("    4. Visualizar JSON gerado");
                Console.WriteLine("    5. Salvar e sair");
            }
            Console.WriteLine("    0. Sair sem salvar");
            Console.WriteLine();

            Console.Write("  → Opção: ");
            // A null ReadLine, such as at the end of redirected input, is treated as "0", so the
            // wizard quits, or asks for confirmation when terminals exist.
            var opcao = Console.ReadLine()?.Trim() ?? "0";

            switch (opcao)
            {
                case "1":
                    terminais.Add(ConfigurarTerminal(null));
                    break;

                // The when guards send options 2 to 5 to the default branch while the list is
                // empty, matching the entries hidden from the menu.
                case "2" when terminais.Count > 0:
                    EditarTerminal(terminais);
                    break;

                case "3" when terminais.Count > 0:
                    RemoverTerminal(terminais);
                    break;

                case "4" when terminais.Count > 0:
                    ExibirPreviewJson(terminais);
                    break;

                case "5" when terminais.Count > 0:
                    // SalvarAsync also returns normally when the user declines its confirmation,
                    // so the wizard still exits with 0 after reporting that nothing was saved.
                    await SalvarAsync(terminais);
                    return 0;

                case "0":
                    // With no terminals there is nothing to lose, so quitting skips the
                    // confirmation.
                    if (terminais.Count == 0 || CliHelpers.Confirmar("Sair sem salvar?"))
                        return 0;
                    break;

                default:
                    CliHelpers.Erro("Opção inválida.");
                    break;
            }
        }
    }

    // ── Assistente de um terminal (uma impressora) ─────────────────────────

    private static TerminalConfig ConfigurarTerminal(TerminalConfig? existente)
    {
        CliHelpers.Titulo(existente is null ? "NOVO TERMINAL" : $"EDITAR: {existente.TerminalId}");

        // A new object is built and the existing one is read only for prompt defaults, so
        // properties not asked here take the TerminalConfig defaults.
        var terminal = new TerminalConfig();

        CliHelpers.Secao("Identificação do destino");

        // tenant e nome formam o destino do broker (tenant::nome).
        ChaveDestino chaveDestino;
        string erroDestino;
        // Both prompts repeat until TryCriar accepts the pair; on failure its message is shown and
        // the same defaults are offered again.
        while (true)
        {
            terminal.Tenant = CliHelpers.LerObrigatorio("tenant (empresa/instalação, ex: cybemex)", existente?.Tenant);
            terminal.Nome = CliHelpers.LerObrigatorio("nome do destino (ex: COZINHA, BAR, CAIXA)", existente?.Nome);

            if (ChaveDestino.TryCriar(terminal.Tenant, terminal.Nome, out chaveDestino, out erroDestino))
            {
                // The stored values come back from chaveDestino, so any normalisation TryCriar
                // applies is what gets saved, and TerminalId is its ToString form, tenant::nome
                // per the class summary.
                terminal.Tenant = chaveDestino.Tenant;
                terminal.Nome = chaveDestino.Nome;
                terminal.TerminalId = chaveDestino.ToString();
                break;
            }

            CliHelpers.Erro(erroDestino);
        }

        terminal.Chave = CliHelpers.LerObrigatorio("chave do tenant (o técnico sabe)", existente?.Chave);

        CliHelpers.Info($"Destino: {terminal.TerminalId} — é este texto que o sistema usa para imprimir aqui.");

        CliHelpers.Secao("Endereço do broker rallaTra");
        CliHelpers.Info("Deixe vazio para usar o valor global do appsettings.json");
        CliHelpers.Info("Formato: ws://192.168.1.10:8080/clients · wss://dravonix.suaempresa.com/clients");

        var serverUrl = CliHelpers.LerOpcional(
            "server_url (opcional)",
            existente?.ServerUrl ?? string.Empty);

        // Empty input stores null so this terminal falls back to the global broker address; the
        // prompt's default is the existing URL, or empty for a new terminal.
        if (string.IsNullOrEmpty(serverUrl))
        {
            terminal.ServerUrl = null;
            CliHelpers.Info("Usará o valor global do appsettings.json.");
        }
        else if (!serverUrl.StartsWith("ws://") && !serverUrl.StartsWith("wss://"))
        {
            terminal.ServerUrl = "ws://" + serverUrl;
            CliHelpers.Aviso($"URL deve começar com ws:// ou wss:// — corrigido para: {terminal.ServerUrl}");
        }
        else
        {
            terminal.ServerUrl = serverUrl;
        }

        // Only the first existing printer serves as defaults, and the result always holds exactly
        // one printer, so extra printers in a loaded terminal are not kept after editing.
        terminal.Impressoras = [ConfigurarImpressora(existente?.Impressoras.FirstOrDefault(), terminal.Nome)];

        return terminal;
    }

    private static ImpressoraConfig ConfigurarImpressora(ImpressoraConfig? existente, string nomeDestino)
    {
        CliHelpers.Secao("Impressora");

        // For a new terminal the printer name defaults to the destination name, so destination
        // COZINHA suggests printer COZINHA.
        var impressora = new ImpressoraConfig
        {
            Nome = CliHelpers.LerObrigatorio("Nome da impressora (ex: ELGIN-COZINHA)", existente?.Nome ?? nomeDestino),
            Driver = CliHelpers.Menu("Driver", WizardOptions.Drivers, existente?.Driver ?? "escpos"),
        };

        CliHelpers.Info("Modo padrão para jobs que não dizem o print_mode (quem manda ESC/POS pronto usa escpos).");
        impressora.PrintMode = CliHelpers.Menu("Modo de impressão", WizardOptions.PrintModes, existente?.PrintMode ?? "tags");

        // Only the value "virtual" takes the file-output path; every other driver value gets the
        // ESC/POS port, paper and cut questions.
        impressora.Config = impressora.Driver == "virtual"
            ? ConfigurarVirtual(existente?.Config)
            : ConfigurarEscPos(existente?.Config);

        return impressora;
    }

    private static ImpressoraDriverConfig ConfigurarEscPos(ImpressoraDriverConfig? existente)
    {
        var cfg = new ImpressoraDriverConfig();

        CliHelpers.Secao("Porta");
        cfg.Porta = LerPorta(existente?.Porta);

        cfg.Colunas = CliHelpers.Menu("Largura em colunas", WizardOptions.ColunasComuns, existente?.Colunas ?? 48);
        cfg.PaginaCodigo = CliHelpers.Menu("Página de código", WizardOptions.PaginasCodigo, existente?.PaginaCodigo ?? "pc850");

        CliHelpers.Secao("Corte (modos tags e text)");
        cfg.CortarPapel = CliHelpers.LerBool("Cortar papel ao fim?", existente?.CortarPapel ?? true);
        // The question stores "parcial" or "total"; its default is yes only when the existing
        // value was "parcial", so new printers default to a full cut.
        cfg.TipoCorte = CliHelpers.LerBool("Corte parcial (em vez de total)?", existente?.TipoCorte == "parcial") ? "parcial" : "total";
        // Defaults to 4 lines, with 0 and 20 passed as the bounds.
        cfg.LinhasEntreCupons = CliHelpers.LerInteiro("Linhas de avanço antes do corte", existente?.LinhasEntreCupons ?? 4, 0, 20);

        // Driver serial — só pede device se a porta não tiver prefixo (RAW:, TCP:, FILE:) nem for /dev/usb/ (ex: /dev/ttyS0, COM3)
        var portaSerial = !cfg.Porta.Contains(':') && !cfg.Porta.StartsWith("/dev/usb/", StringComparison.Ordinal);
        if (portaSerial)
        {
            cfg.Device = ConfigurarSerial(existente?.Device);
        }
        else
        {
            // Non-serial ports keep the previous serial settings, or the DeviceConfig defaults,
            // without asking.
            cfg.Device = existente?.Device ?? new DeviceConfig();
        }

        return cfg;
    }

    /// <summary>
    /// Pede a porta em menu, já lendo as impressoras que o Windows reconhece,
    /// e só cai em texto livre se a pessoa não escolher nenhuma.
    /// </summary>
    private static string LerPorta(string? existente)
    {
        var instaladas = WizardOptions.ImpressorasDoWindows();
        // An empty list skips the menu and goes straight to the free-text prompt.
        if (instaladas.Count > 0)
        {
            // Label and stored value are both RAW: followed by the spooler name.
            var opcoes = instaladas.Select(n => ($"RAW:{n}", $"RAW:{n}")).ToList();
            // The empty value marks the free-text entry and is checked after the menu returns.
            opcoes.Add(("Outra porta (TCP:, COM, FILE:) — digitar", ""));

            // The existing port is preselected only when it is one of the listed RAW: entries;
            // otherwise the first printer is, so a saved TCP: or COM port is reached through the
            // free-text entry, where it is the default.
            var padrao = existente is not null && opcoes.Any(o => o.Item2 == existente) ? existente : opcoes[0].Item2;
            var escolha = CliHelpers.Menu("Impressoras instaladas no Windows", opcoes, padrao);

            if (escolha.Length > 0) return escolha;
        }

        CliHelpers.Info("Formatos: " + WizardOptions.ExemploPorta());
        return CliHelpers.LerObrigatorio("Porta", existente);
    }

    private static DeviceConfig ConfigurarSerial(DeviceConfig? existente)
    {
        CliHelpers.Secao("Configuração serial");

        // Defaults are 115200 baud, no parity, one stop bit, no flow control and a 5-second write
        // timeout bounded to 1 to 60.
        return new DeviceConfig
        {
            Baud = CliHelpers.Menu("Baud rate", WizardOptions.BaudRates, existente?.Baud ?? "Baud115200"),
            Parity = CliHelpers.Menu("Paridade", WizardOptions.Paridades, existente?.Parity ?? "None"),
            Stop = CliHelpers.Menu("Stop bits", WizardOptions.StopBits, existente?.Stop ?? "Stop1"),
            Handshake = CliHelpers.Menu("Controle de fluxo", WizardOptions.Handshakes, existente?.Handshake ?? "None"),
            Timeout = CliHelpers.LerInteiro("Timeout de escrita (segundos)", existente?.Timeout ?? 5, 1, 60),
        };
    }

    private static ImpressoraDriverConfig ConfigurarVirtual(ImpressoraDriverConfig? existente)
    {
        CliHelpers.Secao("Configuração Virtual");
        CliHelpers.Info("O driver virtual salva cada impressão em um arquivo.");

        // Only OutputPath is set, so the ESC/POS fields of a virtual printer keep the
        // ImpressoraDriverConfig defaults.
        return new ImpressoraDriverConfig
        {
            OutputPath = CliHelpers.LerOpcional("Pasta de output", existente?.OutputPath ?? "output/virtual"),
        };
    }

    // ── Edição / remoção ───────────────────────────────────────────────────

    private static void EditarTerminal(List<TerminalConfig> terminais)
    {
        // Each menu entry shows the TerminalId and returns the terminal object itself; the first
        // terminal is the default.
        var opcoes = terminais.Select(t => (t.TerminalId, t)).ToList();
        var escolhido = CliHelpers.Menu("Selecione o terminal para editar", opcoes, terminais[0]);
        // IndexOf finds the chosen entry so the rebuilt terminal replaces it in the same position.
        var idx = terminais.IndexOf(escolhido);
        terminais[idx] = ConfigurarTerminal(escolhido);
    }

    private static void RemoverTerminal(List<TerminalConfig> terminais)
    {
        var opcoes = terminais.Select(t => (t.TerminalId, t)).ToList();
        var escolhido = CliHelpers.Menu("Selecione o terminal para remover", opcoes, terminais[0]);

        // Declining leaves the list unchanged.
        if (CliHelpers.Confirmar($"Remover terminal '{escolhido.TerminalId}'?"))
        {
            terminais.Remove(escolhido);
            CliHelpers.Ok($"Terminal '{escolhido.TerminalId}' removido.");
        }
    }

    // ── Salvar ─────────────────────────────────────────────────────────────

    private static async Task SalvarAsync(List<TerminalConfig> terminais)
    {
        // The preview pauses for Enter before the save question is asked.
        ExibirPreviewJson(terminais);

        if (!CliHelpers.Confirmar("Salvar este arquivo como terminals.json?"))
        {
            CliHelpers.Aviso("Não salvo.");
            return;
        }

        if (File.Exists(_terminaisPath))
        {
            // ChangeExtension replaces ".json", giving terminals.backup_yyyyMMdd_HHmmss.json in
            // local time in the same folder.
            var backup = Path.ChangeExtension(_terminaisPath, $".backup_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            File.Copy(_terminaisPath, backup);
            CliHelpers.Info($"Backup criado: {backup}");
        }

        // The whole list is serialised and overwrites the file, so removed terminals disappear
        // from it.
        var json = JsonHelper.SerializePretty(terminais);
        await File.WriteAllTextAsync(_terminaisPath, json);

        Console.WriteLine();
        CliHelpers.Ok($"terminals.json salvo em: {_terminaisPath}");

        foreach (var t in terminais)
        {
            var url = string.IsNullOrEmpty(t.ServerUrl) ? "(global appsettings)" : t.ServerUrl;
            var imp = t.Impressoras.FirstOrDefault();
            Console.WriteLine($"    • {t.TerminalId} → {url}  [{imp?.Driver} {imp?.Config.Porta}]");
        }

        Console.WriteLine();
        CliHelpers.Info("Execute sem --setup para iniciar o client normalmente.");
        CliHelpers.Pausar("Pressione Enter para continuar...");
    }

    // ── Exibição ───────────────────────────────────────────────────────────

    private static void ExibirBanner()
    {
        Console.Clear();
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("""

  ██████╗ ██████╗ ██╗ ██████╗ ███╗   ██╗
 ██╔═══██╗██╔══██╗██║██╔═══██╗████╗  ██║
 ██║   ██║██████╔╝██║██║   ██║██╔██╗ ██║
 ██║   ██║██╔══██╗██║██║   ██║██║╚██╗██║
 ╚██████╔╝██║  ██║██║╚██████╔╝██║ ╚████║
  ╚═════╝ ╚═╝  ╚═╝╚═╝ ╚═════╝ ╚═╝  ╚═══╝

  rallaTra — Configuração de Terminais
  ==========================================
""");
        Console.ResetColor();
        CliHelpers.Info("Use Enter para aceitar o valor padrão [entre colchetes].");
        CliHelpers.Info("Um terminal = um destino (tenant::nome) = uma impressora.");
    }

    private static void ExibirResumo(List<TerminalConfig> terminais)
    {
        if (terminais.Count == 0)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("\n  Nenhum terminal configurado ainda.");
            Console.ResetColor();
            return;
        }

        CliHelpers.Secao($"Terminais configurados ({terminais.Count})");

        foreach (var t in terminais)
        {
            var url = string.IsNullOrEmpty(t.ServerUrl) ? "← global" : t.ServerUrl;
            var imp = t.Impressoras.FirstOrDefault();

            Console.ForegroundColor = ConsoleColor.White;
            Console.Write($"  • {t.TerminalId,-30}");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            // Virtual printers show their output folder and all others their port; the URL column
            // reads "← global" when none is set.
            Console.WriteLine($" {imp?.Driver,-8} {(imp?.Driver == "virtual" ? imp.Config.OutputPath : imp?.Config.Porta)}  [{url}]");
        }

        Console.ResetColor();
    }

    private static void ExibirPreviewJson(List<TerminalConfig> terminais)
    {
        CliHelpers.Titulo("PREVIEW — terminals.json");
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine(JsonHelper.SerializePretty(terminais));
        Console.ResetColor();
        CliHelpers.Pausar("Pressione Enter para continuar...");
    }

    private static async Task<List<TerminalConfig>> CarregarExistentesAsync()
    {
        try
        {
            var json = await File.ReadAllTextAsync(_terminaisPath);
            // A read or parse failure, or a JSON null, is shown before edit mode starts from zero.
            return JsonHelper.Deserialize<List<TerminalConfig>>(json)
                ?? throw new JsonException("não é uma lista de terminais válida.");
        }
        catch (Exception ex)
        {
            CliHelpers.Erro($"Não foi possível ler {_terminaisPath}: {ex.Message}");
            CliHelpers.Aviso("Salvar substitui o arquivo pelos terminais configurados agora (o atual vai para o backup).");
            // Any exception during reading or parsing ends here, and the empty list lets edit mode
            // continue as a fresh configuration.
            return [];
        }
    }
}
