using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RallaTra.Bandeja;

/// <summary>
/// Ícone na bandeja do sistema. O serviço de impressão mora no computador de cada pessoa e
/// imprime nas impressoras do Windows. O ícone espia o serviço e deixa mais fácil o que às vezes
/// precisa: vincular o computador e testar uma impressora. Não é dono do processo: fechar o
/// ícone não para a impressão.
/// </summary>
internal sealed class Bandeja : ApplicationContext
{
    private sealed class Estado
    {
        [JsonPropertyName("servidor")] public string? Servidor { get; set; }
        [JsonPropertyName("versao")] public string? Versao { get; set; }
        [JsonPropertyName("conectado")] public bool Conectado { get; set; }
        [JsonPropertyName("pendente")] public bool Pendente { get; set; }
        [JsonPropertyName("codigo_vinculo")] public string? CodigoVinculo { get; set; }
        [JsonPropertyName("conta")] public string? Conta { get; set; }
        [JsonPropertyName("computador")] public string? Computador { get; set; }
        [JsonPropertyName("erro")] public string? Erro { get; set; }
        [JsonPropertyName("impressoras")] public List<Impressora> Impressoras { get; set; } = new();
        [JsonPropertyName("catracas")] public List<Catraca> Catracas { get; set; } = new();
    }

    private sealed class Impressora
    {
        [JsonPropertyName("nome")] public string Nome { get; set; } = "";
        [JsonPropertyName("porta")] public string Porta { get; set; } = "";
    }

    private sealed class Catraca
    {
        [JsonPropertyName("nome")] public string Nome { get; set; } = "";
        [JsonPropertyName("online")] public bool Online { get; set; }
        [JsonPropertyName("erro")] public string? Erro { get; set; }
    }

    private sealed class RespostaAtualizacao
    {
        [JsonPropertyName("mensagem")] public string? Mensagem { get; set; }
    }

    private sealed class RespostaTeste
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("erro")] public string? Erro { get; set; }
    }

    // Versão deste .exe, comparada com a versão anunciada pelo serviço.
    private static readonly Version MinhaVersao = typeof(Bandeja).Assembly.GetName().Version!;

    // Ícone do aplicativo, sobre o qual vai a bolinha de estado. ExtractAssociatedIcon devolve o
    // ícone embutido no .exe; SystemIcons.Application é o genérico, apenas como plano B.
    private static readonly Icon Marca = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)
                                         ?? (Icon)SystemIcons.Application.Clone();

    // O instalador que publica atualizações troca o .exe na pasta; reiniciar o ícone faz
    // rodar o .exe novo.
    private static string ExeInstalado => Path.Combine(Pasta, "RallaTra.Bandeja.exe");

    // Data + tamanho do arquivo: só a data pode não bastar para perceber que o .exe foi trocado.
    private static (DateTime, long) Carimbo(string arquivo)
    {
        var info = new FileInfo(arquivo);
        // A missing file gives default, a zero date and size, which ReabrirSeAtualizado takes to
        // mean "no file".
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : default;
    }

    /// <summary>
    /// This is taken once when the type is loaded, so every later comparison is against the .exe as
    /// it was at start.
    /// </summary>
    private static readonly (DateTime, long) ArquivoAoAbrir = Carimbo(ExeInstalado);

    private readonly NotifyIcon _icone;
    private readonly HttpClient _http;
    private readonly HttpClient _httpLongo; // comandos que o serviço executa de uma vez (testar, atualizar)
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    private readonly Dictionary<Color, Icon> _icones = new();
    // Estado da tela anterior. Sem isto, `MontarMenu` recriava o ToolStrip a cada 3 s — o Windows
    // via o menu reconstruído e reposicionava a janelinha que estava aberta.
    private string _assinatura = "";
    private Estado? _estado;
    private string? _codigoAvisado;

    public Bandeja(int porta)
    {
        // The 2 s timeout keeps the 3 s poll from stacking requests when the service hangs.
        _http = new HttpClient
        {
            BaseAddress = new Uri($"http://127.0.0.1:{porta}"),
            Timeout = TimeSpan.FromSeconds(2),
        };
        // Marca o pedido como vindo do ícone.
        _http.DefaultRequestHeaders.Add("X-Dravonix-Bandeja", "1");

        _httpLongo = new HttpClient
        {
            BaseAddress = _http.BaseAddress,
            // O comando demora o quanto o serviço demora e não pode estourar antes do resultado dele.
            Timeout = TimeSpan.FromMinutes(10),
        };
        _httpLongo.DefaultRequestHeaders.Add("X-Dravonix-Bandeja", "1");

        _icone = new NotifyIcon
        {
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        _icone.DoubleClick += (_, _) => MostrarDetalhes();

        _timer.Tick += async (_, _) =>
        {
            // An exception that escapes a tick is only logged, so the timer keeps running and the
            // next tick tries again after 3 s.
            try { await AtualizarAsync(); }
            catch (Exception ex) { Program.Registrar($"erro no ciclo do ícone: {ex}"); }
        };
        _timer.Start();
        // The first check runs at once, so the icon does not wait 3 s blank. It is not awaited,
        // which means it can overlap the first timer tick.
        _ = AtualizarAsync();
    }

    private async Task AtualizarAsync()
    {
        // Any failure here, such as a timeout, refused connection or bad JSON, reads as a stopped
        // service: a null state paints the icon red and clears the printer menu.
        try { _estado = await _http.GetFromJsonAsync<Estado>("/estado"); }
        catch { _estado = null; }

        // Order matters: the first pattern that matches wins, so a stopped service or a lost
        // connection shows red even when there is a code or turnstiles, and a pending link shows
        // orange before any count is looked at.
        var (cor, texto) = _estado switch
        {
            null => (Color.Firebrick, "RallaTra — serviço parado"),
            { Conectado: false } => (Color.Firebrick, "RallaTra — sem conexão com o servidor"),
            { Pendente: true } e => (Color.DarkOrange, $"RallaTra — código {e.CodigoVinculo}"),
            { Catracas.Count: > 0 } e =>
                (e.Catracas.All(k => k.Online) ? Color.SeaGreen : Color.DarkOrange,
                 $"RallaTra — {e.Conta} · {e.Catracas.Count(k => k.Online)}/{e.Catracas.Count} catraca(s)"),
            var e => (Color.SeaGreen, $"RallaTra — {e.Conta} · {e.Impressoras.Count} impressora(s)"),
        };
        // Each colour is drawn once and cached in _icones, so a change of state swaps the icon
        // without drawing it again; only three colours are ever passed in.
        _icone.Icon = Icone(cor);
        // NotifyIcon.Text aceita só 63 caracteres.
        _icone.Text = texto.Length > 63 ? texto.Substring(0, 63) : texto;

        // O serviço anuncia uma versão mais nova que a minha? Se o .exe na pasta mudou desde que
        // abri (ver `ExeInstalado`), saio e abro o .exe novo.
        if (_estado is { Versao: { Length: > 0 } v } && Version.TryParse(v, out var vServidor)
            && vServidor > MinhaVersao && ReabrirSeAtualizado())
            return;

        // The signature joins the status text and the printer ports. Counts can match while
        // printers differ, so a printer replaced by another still rebuilds the test submenu.
        var assinatura = texto + "|" + string.Join(",", _estado?.Impressoras.Select(i => i.Porta) ?? Enumerable.Empty<string>());
        if (assinatura != _assinatura)
        {
            _assinatura = assinatura;
            MontarMenu(texto);
        }

        // The balloon shows once per code. A new code shows it again, but the same code coming
        // back after a stopped service does not, since _codigoAvisado is never cleared.
        if (_estado?.Pendente == true && _estado.CodigoVinculo is { } codigo && codigo != _codigoAvisado)
        {
            _codigoAvisado = codigo;
            _icone.ShowBalloonTip(15000, "RallaTra — vincular este computador",
                $"Informe o código {codigo} ao administrador do RallaTra.", ToolTipIcon.None);
        }
    }

    private void MontarMenu(string status)
    {
        var menu = _icone.ContextMenuStrip!;
        menu.Items.Clear();

        menu.Items.Add(new ToolStripMenuItem(status) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());

        // Pendente: o código de vínculo tem de ser fácil de passar adiante — clipboard direto.
        if (_estado is { Pendente: true, CodigoVinculo: { } codigo })
            menu.Items.Add($"Copiar código ({codigo})", null, (_, _) => Clipboard.SetText(codigo));

        // Teste de impressão escolhendo a impressora, para saber se está imprimindo (ou não).
        if (_estado?.Impressoras is { Count: > 0 } impressoras)
        {
            var testar = new ToolStripMenuItem("Imprimir página de teste");
            foreach (var imp in impressoras)
                testar.DropDownItems.Add(imp.Nome, null, async (_, _) => await ImprimirTesteAsync(imp));
            menu.Items.Add(testar);
        }

        menu.Items.Add("Procurar atualização", null, async (_, _) => await ProcurarAtualizacaoAsync());
        menu.Items.Add("Detalhes…", null, (_, _) => MostrarDetalhes());
        menu.Items.Add("Abrir pasta de logs", null, (_, _) => AbrirLogs());
        menu.Items.Add("Gerar atalho na área de trabalho", null, (_, _) => GerarAtalho());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Fechar ícone (a impressão continua)", null, (_, _) => Sair());
    }

    /// <summary>Imprime página de teste na impressora escolhida — diz na hora se está imprimindo.</summary>
    private async Task ImprimirTesteAsync(Impressora imp)
    {
        _icone.ShowBalloonTip(3000, "RallaTra", $"Enviando teste para {imp.Nome}…", ToolTipIcon.None);
        try
        {
            // The port is escaped because printer ports can contain characters that would break
            // the query string.
            var r = await (await _httpLongo.PostAsync($"/teste?porta={Uri.EscapeDataString(imp.Porta)}", null))
                .Content.ReadFromJsonAsync<RespostaTeste>();
            // A null or unreadable body counts as a failure, and the warning then shows an empty
            // error.
            if (r is { Ok: true })
            {
                _icone.ShowBalloonTip(5000, "RallaTra", $"Teste enviado para {imp.Nome}.", ToolTipIcon.None);
            }
            else
            {
                MessageBox.Show($"Não imprimiu em {imp.Nome}:\n\n{r?.Erro}",
                    "RallaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"O serviço do RallaTra não respondeu:\n\n{ex.Message}",
                "RallaTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task ProcurarAtualizacaoAsync()
    {
        _icone.ShowBalloonTip(3000, "RallaTra", "Procurando atualização…", ToolTipIcon.None);
        try
        {
            var resposta = await (await _httpLongo.PostAsync("/atualizar", null))
                .Content.ReadFromJsonAsync<RespostaAtualizacao>();
            _icone.ShowBalloonTip(8000, "RallaTra", resposta?.Mensagem ?? "Sem resposta do serviço.", ToolTipIcon.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"O serviço do RallaTra não respondeu:\n\n{ex.Message}",
                "RallaTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Reabre o ícone se o .exe mudou desde que foi aberto
    // (carimbo de data/tamanho do .exe com que o ícone foi aberto, ver `ExeInstalado`).
    private bool ReabrirSeAtualizado()
    {
        var atual = Carimbo(ExeInstalado);
        // A default stamp means the file is missing, perhaps in the middle of being replaced, so
        // there is nothing to reopen yet. The next tick checks again.
        if (atual == default || atual == ArquivoAoAbrir) return false;
        Program.Registrar($"o .exe do ícone foi atualizado — trocando o ícone {MinhaVersao}");
        // The new process starts before Sair, so for a moment two icons may be running; the new
        // one gets the --apos-atualizar argument.
        Process.Start(new ProcessStartInfo(ExeInstalado, "--apos-atualizar") { UseShellExecute = true });
        Sair();
        return true;
    }

    private void MostrarDetalhes()
    {
        var texto = _estado switch
        {
            null => "O serviço do RallaTra (RallaTraClient) não está rodando neste computador.",
            { Pendente: true } e =>
                $"Este computador ainda não está vinculado.\n\nCódigo de vínculo:\n\n        {e.CodigoVinculo}\n\n" +
                "Informe este código ao administrador do RallaTra. Assim que ele vincular, " +
                "as impressoras deste computador ficam disponíveis.",
            var e =>
                $"Conta: {e.Conta}\nComputador: {e.Computador}\nServidor: {(e.Conectado ? "conectado" : "sem conexão")} ({e.Servidor})\n\n" +
                $"Impressoras:\n{string.Join("\n", e.Impressoras.Select(i => "  • " + i.Nome))}" +
                (e.Catracas.Count == 0 ? "" : "\n\nCatracas:\n" +
                    string.Join("\n", e.Catracas.Select(k => $"  • {k.Nome}: {(k.Online ? "online" : "offline")}" +
                        (k.Erro == null ? "" : $" ({k.Erro})")))),
        };
        // The last server error and the version are added whatever the state, so they also show on
        // the pending screen.
        if (_estado?.Erro is { } erro) texto += $"\n\nÚltimo erro do servidor: {erro}";
        if (_estado?.Versao is { Length: > 0 } v) texto += $"\n\nVersão: {v}";
        MessageBox.Show(texto, "RallaTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static string Pasta => Path.GetDirectoryName(Application.ExecutablePath)!;

    private static void AbrirLogs()
    {
        var logs = Path.Combine(Pasta, "logs");
        // If the logs folder does not exist yet, Explorer opens the program folder instead.
        Process.Start(new ProcessStartInfo("explorer.exe", Directory.Exists(logs) ? logs : Pasta)
        { UseShellExecute = true });
    }

    /// <summary>Cria o atalho na área de trabalho — na instalação ele é opcional.</summary>
    private void GerarAtalho()
    {
        try
        {
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RallaTra.lnk");
            // The shortcut is made through the WScript.Shell COM object, which is late bound, so a
            // missing member fails only at run time and lands in the catch.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic atalho = shell.CreateShortcut(lnk);
            atalho.TargetPath = ExeInstalado;
            atalho.WorkingDirectory = Pasta;
            // ",0" selects the first icon embedded in the .exe.
            atalho.IconLocation = ExeInstalado + ",0";
            atalho.Description = "Abre o RallaTra (ícone perto do relógio)";
            atalho.Save();
            _icone.ShowBalloonTip(5000, "RallaTra", "Atalho \"RallaTra\" criado na área de trabalho.", ToolTipIcon.None);
        }
        catch (Exception ex)
        {
            Program.Registrar($"não criou o atalho: {ex}");
            MessageBox.Show($"Não deu para criar o atalho:\n\n{ex.Message}", "RallaTra",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Sair()
    {
        // The timer stops first so no tick touches the icon after it is disposed. Hiding the icon
        // before Dispose keeps it from lingering in the tray.
        _timer.Stop();
        _icone.Visible = false;
        _icone.Dispose();
        // ExitThread ends the message loop, so only the tray icon closes and the print service
        // keeps running.
        ExitThread();
    }

    /// <summary>
    /// Bolinha colorida — verde, laranja, vermelho — somada ao canto do ícone do aplicativo,
    /// para que o ícone do sistema continue sendo o marca e a bolinha só vire o indicativo de
    /// estado.
    /// </summary>
    private Icon Icone(Color cor)
    {
        if (_icones.TryGetValue(cor, out var existente)) return existente;

        // Drawing on 32×32 is enough: the tray scales the icon down, and the dot sits in the lower
        // right corner, with 15 px of white under 11 px of colour, which leaves a 2 px ring.
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Borda branca atrás e cor por cima: o indicativo aparece em fundo claro ou escuro.
            g.DrawIcon(Marca, new Rectangle(0, 0, 32, 32));
            using var fundo = new SolidBrush(Color.White);
            using var ponto = new SolidBrush(cor);
            g.FillEllipse(fundo, 17, 17, 15, 15);
            g.FillEllipse(ponto, 19, 19, 11, 11);
        }
        // GetHicon guarda o handle nativo desta cor para a vida do processo — o ícone é reusado
        // em todas as trocas de estado.
        return _icones[cor] = Icon.FromHandle(bitmap.GetHicon());
    }
}
