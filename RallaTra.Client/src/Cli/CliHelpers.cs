namespace RallaTra.Client.Cli;

/// <summary>
/// Helpers de entrada e saída para o wizard interativo CLI.
/// </summary>
internal static class CliHelpers
{
    // ------------------------------------------------------------------
    // Impressão colorida
    // ------------------------------------------------------------------

    internal static void Titulo(string texto)
    {
        Console.ForegroundColor = ConsoleColor.Cyan;
        // Prints a rule of 61 "═" characters above and below the title.
        Console.WriteLine($"\n{new string('═', 61)}");
        Console.WriteLine($"  {texto}");
        Console.WriteLine(new string('═', 61));
        Console.ResetColor();
    }

    internal static void Secao(string texto)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        // The trailing rule shrinks as the title grows so lines line up; Math.Max keeps one dash
        // for titles of 50 characters or more.
        Console.WriteLine($"\n── {texto} {new string('─', Math.Max(1, 50 - texto.Length))}");
        Console.ResetColor();
    }

    internal static void Ok(string texto)
    {
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine($"  ✅ {texto}");
        Console.ResetColor();
    }

    internal static void Aviso(string texto)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine($"  ⚠\uFE0F  {texto}");
        Console.ResetColor();
    }

    internal static void Erro(string texto)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"  ❌ {texto}");
        Console.ResetColor();
    }

    internal static void Info(string texto)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine($"     {texto}");
        Console.ResetColor();
    }

    // ------------------------------------------------------------------
    // Entradas
    // ------------------------------------------------------------------

    /// <summary>
    /// Lê um valor de texto. Se estiver vazio, usa o padrão.
    /// Sempre retorna um valor não-vazio.
    /// </summary>
    internal static string LerObrigatorio(string prompt, string? padrao = null)
    {
        while (true)
        {
            ExibirPrompt(prompt, padrao);
            var linha = Console.ReadLine()?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(linha)) return linha;
            // An empty default counts as none, so the prompt repeats until something is typed.
            if (!string.IsNullOrEmpty(padrao)) return padrao;
            Erro("Campo obrigatório. Digite um valor.");
        }
    }

    /// <summary>
    /// Lê um valor opcional. Se estiver vazio, retorna o padrão (pode ser string vazia).
    /// </summary>
    internal static string LerOpcional(string prompt, string padrao = "")
    {
        ExibirPrompt(prompt, padrao.Length > 0 ? padrao : null);
        var linha = Console.ReadLine()?.Trim() ?? string.Empty;
        return string.IsNullOrEmpty(linha) ? padrao : linha;
    }

    /// <summary>
    /// Lê um inteiro. Se estiver vazio, usa o padrão.
    /// </summary>
    internal static int LerInteiro(string prompt, int padrao, int min = 1, int max = int.MaxValue)
    {
        while (true)
        {
            ExibirPrompt(prompt, padrao.ToString());
            var linha = Console.ReadLine()?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(linha)) return padrao;
            // Out-of-range or non-numeric input reprompts; the default itself is returned without
            // range checking.
            if (int.TryParse(linha, out var valor) && valor >= min && valor <= max) return valor;
            Erro($"Digite um número entre {min} e {max}.");
        }
    }

    /// <summary>
    /// Lê uma confirmação S/N. Enter confirma o padrão.
    /// </summary>
    internal static bool LerBool(string prompt, bool padrao = true)
    {
        var dica = padrao ? "S/n" : "s/N";
        while (true)
        {
            ExibirPrompt(prompt, dica);
            var linha = Console.ReadLine()?.Trim().ToUpperInvariant() ?? string.Empty;
            if (string.IsNullOrEmpty(linha)) return padrao;
            if (linha == "S" || linha == "SIM") return true;
            // Both "NAO" and "NÃO" are accepted after uppercasing.
            if (linha == "N" || linha == "NAO" || linha == "NÃO") return false;
            Erro("Digite S para sim ou N para não.");
        }
    }

    /// <summary>
    /// Exibe um menu de opções e retorna a escolhida.
    /// </summary>
    internal static T Menu<T>(string titulo, IReadOnlyList<(string Label, T Valor)> opcoes, T padrao)
    {
        // When the default is not among the options, index 0 is highlighted, yet Enter still
        // returns padrao itself.
        var padraoIdx = opcoes
            .Select((o, i) => new { o, i })
            .FirstOrDefault(x => EqualityComparer<T>.Default.Equals(x.o.Valor, padrao))?.i ?? 0;

        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine($"  {titulo}:");
        Console.ResetColor();

        for (var i = 0; i < opcoes.Count; i++)
        {
            Console.ForegroundColor = i == padraoIdx ? ConsoleColor.Green : ConsoleColor.DarkGray;
            Console.Write($"    {i + 1,2}. {opcoes[i].Label}");
            if (i == padraoIdx) Console.Write("  ◄ padrão");
            Console.WriteLine();
        }
        Console.ResetColor();

        while (true)
        {
            ExibirPrompt("Escolha", (padraoIdx + 1).ToString());
            var linha = Console.ReadLine()?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(linha)) return padrao;
            if (int.TryParse(linha, out var n) && n >= 1 && n <= opcoes.Count)
                return opcoes[n - 1].Valor;
            Erro($"Digite um número de 1 a {opcoes.Count}.");
        }
    }

    /// <summary>Pausa e aguarda Enter.</summary>
    internal static void Pausar(string mensagem = "Pressione Enter para continuar...")
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.Write($"\n  {mensagem}");
        Console.ResetColor();
        Console.ReadLine();
    }

    /// <summary>
    /// Pergunta confirmação antes de ação destrutiva.
    /// </summary>
    internal static bool Confirmar(string mensagem)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write($"\n  ⚠\uFE0F  {mensagem} (s/N): ");
        Console.ResetColor();
        var resp = Console.ReadLine()?.Trim().ToUpperInvariant() ?? string.Empty;
        // Anything other than S or SIM, including empty input, is treated as no.
        return resp == "S" || resp == "SIM";
    }

    // ------------------------------------------------------------------
    // Privados
    // ------------------------------------------------------------------

    private static void ExibirPrompt(string prompt, string? padrao)
    {
        Console.ForegroundColor = ConsoleColor.White;
        Console.Write($"  → {prompt}");
        if (!string.IsNullOrEmpty(padrao))
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($" [{padrao}]");
        }
        Console.ForegroundColor = ConsoleColor.White;
        Console.Write(": ");
        Console.ResetColor();
    }
}
