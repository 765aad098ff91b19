using System.Runtime.InteropServices;

namespace RallaTra.Bandeja;

/// <summary>
/// Ponto de entrada do ícone perto do relógio: uma só instância por sessão do Windows.
/// </summary>
internal static class Program
{
    private static readonly string ArquivoLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaTra", "bandeja.log");

    /// <summary>
    /// Diz a este processo qual é o "eu" dele no Windows.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static void Main(string[] args)
    {
        // The Local\ prefix scopes the mutex to the current Windows session. soEu is false when
        // another copy in this session already holds it.
        var exclusividade = new Mutex(true, @"Local\RallaTraBandeja", out var soEu);
        try
        {
            if (!soEu)
            {
                if (!args.Contains("--apos-atualizar"))
                {
                    MessageBox.Show("O RallaTra já está aberto.\n\nO ícone fica perto do relógio do Windows (talvez dentro da setinha ^).",
                        "RallaTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // After an update the old copy still holds the mutex, so it is closed first and
                // then waited for.
                FecharAnteriores();
                // If the mutex is not freed within 15 seconds, this copy exits instead of running
                // alongside the old one.
                if (!Esperar(exclusividade))
                {
                    return;
                }
            }

            SetCurrentProcessExplicitAppUserModelID("RallaTra.Bandeja");
            // The value after "--porta" is the port, e.g. "--porta 9100" gives 9100. With no flag,
            // or the flag last, it is 18089. A non-numeric value throws here.
            var porta = args.SkipWhile(a => a != "--porta").Skip(1).Select(int.Parse).DefaultIfEmpty(18089).First();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions go to ThreadException and are logged instead of closing the
            // icon.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Registrar($"erro: {e.Exception}");
            Application.Run(new Bandeja(porta));
        }
        finally
        {
            exclusividade?.Dispose();
        }
    }

    public static void Registrar(string texto)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoLog)!);
            File.AppendAllText(ArquivoLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}");
        }
        catch
        {
            // o registro nunca derruba o programa
        }
    }

    /// <summary>O ícone antigo — incluindo o Bandeja.old que fica depois de uma atualização.</summary>
    private static void FecharAnteriores()
    {
        var eu = System.Diagnostics.Process.GetCurrentProcess().Id;
        // mesma sessão (usuário) — não derruba o ícone de quem está sentado ao lado
        var minha = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        foreach (var outro in System.Diagnostics.Process.GetProcessesByName("RallaTra.Bandeja")
            .Concat(System.Diagnostics.Process.GetProcessesByName("RallaTra.Bandeja.old")))
        {
            if (outro.Id == eu || outro.SessionId != minha) continue;
            try
            {
                // espera ele fechar por conta própria — é o caminho normal quando a atualização o pediu
                if (!outro.WaitForExit(5000))
                {
                    Registrar($"ícone antigo {outro.Id} não saiu sozinho — fechando à força");
                    outro.Kill();
                }
            }
            catch (Exception e)
            {
                Registrar($"não fechou o ícone antigo {outro.Id}: {e.Message}");
            }
        }
    }

    /// <summary>Dono que morreu sem soltar conta como livre, não como erro.</summary>
    private static bool Esperar(Mutex m)
    {
        try
        {
            return m.WaitOne(TimeSpan.FromSeconds(15));
        }
        catch (AbandonedMutexException)
        {
            // When the owner ended without releasing, the mutex still passes to this thread, so
            // this counts as acquired.
            return true;
        }
    }
}
