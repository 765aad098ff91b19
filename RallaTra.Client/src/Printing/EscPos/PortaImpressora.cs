/*
 * Sends an already-built print job to a printer: raw ESC/POS bytes over TCP, through the Windows
 * spooler, to a device file, or to a serial port, depending on the prefix of the configured port
 * text. On Windows it can also turn a PDF into pages with PDFium and draw them into a GDI printer
 * context. Both spooler paths then watch the queued job until it leaves the queue, and delete it
 * if the printer reports a problem or a deadline passes. It can also list installed printers and
 * read a printer's driver name and paper sizes to pick a test-page type. The Winspool, Gdi and
 * Pdfium classes wrap the native calls.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RallaTra.Client.Config;

namespace RallaTra.Client.Printing.EscPos;

/// <summary>
/// Entrega os bytes ESC/POS na porta configurada para a impressora:
/// TCP: (rede), RAW: (spooler do Windows), FILE: ou /dev/usb/ (Linux) e
/// COMn / /dev/tty* (serial com os parâmetros de Device).
/// </summary>
public static class PortaImpressora
{
    /// <summary>
    /// Picks one writer from the port text and passes it the bytes; only the TCP and spooler paths
    /// are asynchronous, and only they observe the cancellation token.
    /// </summary>
    public static async Task EscreverAsync(
        ImpressoraDriverConfig cfg,
        byte[] dados,
        string nomeJob,
        CancellationToken ct = default)
    {
        // Trim runs before the empty check, so a port made only of spaces is rejected the same way
        // as an empty one.
        var porta = cfg.Porta.Trim();
        // The device timeout is clamped to at least one second: a configured 0 or a negative value
        // becomes 1 s, while 5 stays 5 s.
        var timeout = TimeSpan.FromSeconds(Math.Max(1, cfg.Device.Timeout));

        if (string.IsNullOrEmpty(porta))
            throw new InvalidOperationException("Porta da impressora não configurada no terminals.json.");

        // The three prefixes are matched without regard to case; "/dev/usb/" is matched
        // case-sensitively and passed on whole. Any other text, such as "COM3" or "/dev/ttyS0",
        // falls through to the serial writer.
        if (Prefixo(porta, "TCP:", out var tcp))
            await EscreverTcpAsync(tcp, dados, timeout, ct);
        else if (Prefixo(porta, "RAW:", out var raw))
            await EscreverSpoolerAsync(raw, dados, nomeJob, ct);
        else if (Prefixo(porta, "FILE:", out var arq))
            EscreverArquivo(arq, dados);
        else if (porta.StartsWith("/dev/usb/", StringComparison.Ordinal))
            EscreverArquivo(porta, dados);
        else
            EscreverSerial(porta, cfg.Device, dados, timeout);
    }

    /// <summary>
    /// Reports whether the port starts with the prefix and returns the trimmed rest; for example
    /// "tcp: impressora:9100" with "TCP:" yields "impressora:9100".
    /// </summary>
    private static bool Prefixo(string porta, string prefixo, out string resto)
    {
        var casou = porta.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase);
        // When there is no match the out value is empty rather than null, so callers can use it
        // without a null check.
        resto = casou ? porta[prefixo.Length..].Trim() : string.Empty;
        return casou;
    }

    private static async Task EscreverTcpAsync(
        string destino, byte[] dados, TimeSpan timeout, CancellationToken ct)
    {
        // host:porta ou só host (9100, padrão de impressora térmica de rede)
        var i = destino.LastIndexOf(':');
        // Splitting at the last colon keeps the host intact: "impressora:9101" gives host
        // "impressora" and port 9101, while "impressora:abc" gives host "impressora" and the
        // default port 9100. A colon in the first position is not treated as a separator.
        var host = i > 0 ? destino[..i] : destino;
        var porta = i > 0 && int.TryParse(destino[(i + 1)..], out var p) ? p : 9100;

        // The linked source fires on either the caller's token or the timer. One timeout therefore
        // covers connect, write and flush together, not each step separately.
        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        tempo.CancelAfter(timeout);

        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, porta, tempo.Token);
            await using var stream = tcp.GetStream();
            await stream.WriteAsync(dados, tempo.Token);
            await stream.FlushAsync(tempo.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Impressora {host}:{porta} não respondeu em {timeout.TotalSeconds:F0}s.");
        }
    }

    // Escrita binária direta: no Linux o spool da CUPS não entrega bem ESC/POS em USB.
    private static void EscreverArquivo(string caminho, byte[] dados)
    {
        // FileMode.Open requires the device or file to already exist and never creates it.
        // FileShare.ReadWrite lets the open succeed while other handles on the same device are
        // open.
        using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        // Device nodes usually cannot seek. For an ordinary file, the seek to the end appends the
        // job instead of overwriting earlier content.
        if (fs.CanSeek) fs.Seek(0, SeekOrigin.End);
        fs.Write(dados);
        fs.Flush();
    }

    /// <summary>
    /// Builds the serial port from the text fields of DeviceConfig and writes synchronously; the
    /// token is not consulted on this path.
    /// </summary>
    private static void EscreverSerial(
        string porta, DeviceConfig dev, byte[] dados, TimeSpan timeout)
    {
        // Labels are stripped before parsing, so "Baud9600" becomes 9600 and "Data8" becomes 8.
        // For stop bits, "Stop2" gives Two, "Stop15" gives OnePointFive, and anything else gives
        // One. Parity and handshake must be enum names, matched without regard to case, or
        // Enum.Parse throws.
        using var serial = new SerialPort(porta)
        {
            BaudRate = int.Parse(Sem(dev.Baud, "Baud")),
            DataBits = int.Parse(Sem(dev.Data, "Data")),
            StopBits = Sem(dev.Stop, "Stop") switch
            {
                "2" => StopBits.Two,
                "15" => StopBits.OnePointFive,
                _ => StopBits.One
            },
            Parity = Enum.Parse<Parity>(dev.Parity, ignoreCase: true),
            Handshake = Enum.Parse<Handshake>(dev.Handshake, ignoreCase: true),
            WriteTimeout = (int)timeout.TotalMilliseconds
        };

        // Open must come before Write. The using declaration closes the port when the method
        // returns, after the flush.
        serial.Open();
        serial.Write(dados, 0, dados.Length);
        serial.BaseStream.Flush();
    }

    /// <summary>
    /// Drops a leading label, ignoring case; a value without the label is returned unchanged, so
    /// "9600" and "Baud9600" parse the same.
    /// </summary>
    private static string Sem(string valor, string prefixo) =>
        valor.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) ? valor[prefixo.Length..] : valor;

    /// <summary>
    /// Opens a printer handle, writes the bytes as one RAW document, then waits for the job to
    /// leave the queue before the outer finally closes the handle.
    /// </summary>
    private static async Task EscreverSpoolerAsync(
        string impressora, byte[] dados, string nomeJob, CancellationToken ct)
    {
        // The platform check comes before any winspool call, so on Linux the caller gets a message
        // that points to the FILE: ports instead of a DLL load error.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "RAW: usa o spooler do Windows. No Linux use FILE:/dev/usb/lp0 ou FILE:/dev/ttyACM0.");

        if (!Winspool.OpenPrinter(impressora, out var printer, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                $"Impressora '{impressora}' não encontrada no Windows.");

        try
        {
            var doc = new Winspool.DocInfo { DocName = nomeJob, DataType = "RAW" };
            // Level 1 matches the three-field DocInfo layout. The "RAW" data type makes the
            // spooler pass the ESC/POS bytes to the port without rendering them.
            var jobId = Winspool.StartDocPrinter(printer, 1, doc);
            if (jobId == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Spooler recusou o job em '{impressora}'.");

            // The flag records whether the page finished writing, so the finally block can tell a
            // completed job from one to delete.
            var gravou = false;
            try
            {
                Winspool.StartPagePrinter(printer);
                // A short write counts as a failure just like a false return: if 60 of 100 bytes
                // are accepted, the exception reports "60 de 100" and the job is deleted.
                if (!Winspool.WritePrinter(printer, dados, dados.Length, out var gravados) ||
                    gravados != dados.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        $"Spooler aceitou {gravados} de {dados.Length} bytes em '{impressora}'.");
                Winspool.EndPagePrinter(printer);
                gravou = true;
            }
            finally
            {
                // This runs in finally, so the document is closed even when the write fails. Only
                // after that does the queue hold a job that can be waited on or deleted, so a
                // failed or partial write is deleted then and never prints after the failure.
                Winspool.EndDocPrinter(printer);
                if (!gravou) Winspool.CancelarJob(printer, jobId);
            }

            // The wait uses the shared PrazoDoSpooler deadline and the same printer handle, which
            // stays open until the wait ends.
            await AguardarFilaAsync(printer, jobId, impressora, PrazoDoSpooler, ct);
        }
        finally
        {
            Winspool.ClosePrinter(printer);
        }
    }

    // EndDocPrinter só enfileira: sem esta espera, cancelar perdia um job que o
    // Windows segurava por falta de papel e ele saía minutos depois.
    // O driver para de ler enquanto a impressora está sem mídia — não é erro de rede.
    private static async Task AguardarFilaAsync(
        IntPtr printer, int jobId, string impressora, TimeSpan prazo, CancellationToken ct)
    {
        // These are job status bits from the JOB_INFO_1 Status field, as read through
        // Winspool.Job.
        const int PAPEROUT = 0x00000040, OFFLINE = 0x00000020;
        const int ERROR = 0x00000002, BLOCKED_DEVQ = 0x00000200, USER_INTERVENTION = 0x00000400;
        const int PRINTED = 0x00000080, COMPLETE = 0x00001000;

        // The deadline is fixed once before polling starts, so it measures total time in the queue
        // and does not restart on each pass.
        var limite = DateTime.UtcNow + prazo;

        while (true)
        {
            var (existe, status, texto) = Winspool.Job(printer, jobId);
            // A job missing from the queue, or one whose status has a printed or complete bit set,
            // is taken as delivered. A failed GetJob also reports the job as missing.
            if (!existe || (status & (PRINTED | COMPLETE)) != 0)
                return; // saiu da fila: o spooler entregou o job

            // Hardware states are checked before the deadline, so a paper-out job fails on the
            // first poll that shows it instead of after the full wait. When several bits are set,
            // the first match wins: PAPEROUT together with OFFLINE reports "sem papel".
            var motivo = (status & PAPEROUT) != 0 ? "sem papel"
                : (status & OFFLINE) != 0 ? "impressora offline"
                : (status & USER_INTERVENTION) != 0 ? "a impressora pede intervenção (tampa, papel, erro)"
                : (status & (ERROR | BLOCKED_DEVQ)) != 0 ? "erro na fila do Windows"
                : DateTime.UtcNow > limite ? $"o job não saiu da fila do Windows em {prazo.TotalSeconds:F0}s"
                : null;

            if (motivo is not null)
            {
                // The job is deleted before the exception is thrown, so the failure does not leave
                // behind a queued job that prints once the printer recovers.
                Winspool.CancelarJob(printer, jobId);
                throw new IOException(
                    $"{motivo} em '{impressora}'{(string.IsNullOrWhiteSpace(texto) ? "" : $" ({texto})")} — job cancelado na fila.");
            }

            // Polls every 250 ms. Cancelling the caller's token ends the wait through the
            // TaskCanceledException thrown by Task.Delay.
            await Task.Delay(250, ct);
        }
    }

    // Como o painel imprimiria a página de teste na impressora marcada (RAW:).
    public static PaginaTeste.Tipo TipoDeTeste(string porta)
    {
        // Any port that is not RAW:, and any port on a non-Windows system, gets the receipt test
        // page without querying the driver.
        if (!Prefixo(porta.Trim(), "RAW:", out var nome) || !OperatingSystem.IsWindows())
            return PaginaTeste.Tipo.Cupom;
        var (driver, tamanhos) = InfoDoWindows(nome);
        return PaginaTeste.TipoPara(nome, driver, tamanhos);
    }

    /// <summary>
    /// If the printer cannot be opened, the port and driver stay null; paper sizes are still
    /// queried with a null port.
    /// </summary>
    internal static (string? driver, List<(double Largura, double Altura)> tamanhos) InfoDoWindows(string impressora)
    {
        string? driver = null, porta = null;

        if (Winspool.OpenPrinter(impressora, out var printer, IntPtr.Zero))
        {
            try
            {
                (porta, driver) = Winspool.PortaEDriver(printer);
            }
            finally
            {
                Winspool.ClosePrinter(printer);
            }
        }

        // DC_PAPERSIZE devolve POINTs (dois LONGs) em décimos de mm.
        var tamanhos = new List<(double Largura, double Altura)>();
        // The first call, with no output buffer, returns how many sizes exist; 0 or a negative
        // result leaves the list empty. Each entry takes 8 bytes, so 5 sizes need a 40-byte
        // buffer.
        var qtd = Winspool.DeviceCapabilities(impressora, porta, 3, IntPtr.Zero, IntPtr.Zero);
        if (qtd > 0)
        {
            var saida = Marshal.AllocHGlobal(qtd * 8);
            try
            {
                // A stored pair of 800 and 2970 becomes 80.0 by 297.0 mm. If the second call
                // fails, the list stays empty.
                if (Winspool.DeviceCapabilities(impressora, porta, 3, saida, IntPtr.Zero) > 0)
                    for (var i = 0; i < qtd; i++)
                        tamanhos.Add((Marshal.ReadInt32(saida, i * 8) / 10.0,
                                      Marshal.ReadInt32(saida, i * 8 + 4) / 10.0));
            }
            finally
            {
                Marshal.FreeHGlobal(saida);
            }
        }

        return (driver, tamanhos);
    }

    // Impressoras que o Windows conhece (local, rede ou virtual) — é o que Device->Printer pode usar.
    public static IReadOnlyList<string> ImpressorasDoWindows()
    {
        // Local printers and network connections are requested together, so shared printers added
        // by the user are listed too.
        const int PRINTER_ENUM_LOCAL = 2, PRINTER_ENUM_CONNECTIONS = 4;

        if (!OperatingSystem.IsWindows())
            return [];

        // The first call passes a zero-size buffer only to learn the byte count needed; its return
        // value is ignored.
        Winspool.EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS,
            null, 4, IntPtr.Zero, 0, out var bytes, out _);
        if (bytes <= 0)
            return [];

        var buffer = Marshal.AllocHGlobal(bytes);
        try
        {
            // The buffer holds the PRINTER_INFO_4 array followed by the strings it points to.
            if (!Winspool.EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS,
                null, 4, buffer, bytes, out _, out var retornados))
                return [];

            // ToList runs inside the try, so every name is copied into a managed string before the
            // finally frees the buffer those pointers refer to.
            var passo = Marshal.SizeOf<Winspool.PrinterInfo4>();
            return Enumerable.Range(0, retornados)
                .Select(i => Marshal.PtrToStructure<Winspool.PrinterInfo4>(buffer + i * passo))
                .Select(p => Marshal.PtrToStringUni(p.PrinterName) ?? string.Empty)
                .Where(n => n.Length > 0)
                .ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Base wait for a job to leave the Windows queue. The PDF path adds 20 s per page, so a 3-page
    /// PDF waits up to 30 + 60 = 90 s.
    /// </summary>
    internal static TimeSpan PrazoDoSpooler = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Imprime o PDF no driver da impressora instalada no Windows (RAW:nome): o PDFium
    /// rasteriza cada página na área imprimível e o GDI manda para o driver, que é quem
    /// opera o papel.
    /// </summary>
    public static async Task ImprimirPdfAsync(
        ImpressoraDriverConfig cfg, byte[] pdf, string nomeJob, CancellationToken ct = default,
        string? arquivoSaida = null)
    {
        // PDFs are accepted only for RAW: ports, because the pages are drawn through the named
        // printer's own driver.
        if (!Prefixo(cfg.Porta.Trim(), "RAW:", out var impressora))
            throw new NotSupportedException(
                "PDF só em impressora instalada no Windows (porta RAW:nome): é o driver dela que desenha as páginas.");

        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("PDF usa o driver da impressora do Windows.");

        // Drawing finishes and closes the GDI document before the printer is opened here; this
        // handle is used only to poll the job.
        var (jobId, qtdPaginas) = Desenhar(impressora, pdf, nomeJob, arquivoSaida);

        if (!Winspool.OpenPrinter(impressora, out var printer, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                $"Impressora '{impressora}' não encontrada no Windows.");

        try
        {
            await AguardarFilaAsync(printer, jobId, impressora, PrazoDoSpooler + TimeSpan.FromSeconds(20) * qtdPaginas, ct);
        }
        finally
        {
            Winspool.ClosePrinter(printer);
        }
    }

    /// <summary>O PDFium não é usado em paralelo: uma trava por processo.</summary>
    private static readonly object TravaPdfium = new();
    /// <summary>
    /// Set once under TravaPdfium, so FPDF_InitLibrary runs at most once per process.
    /// </summary>
    private static bool _pdfiumIniciado;

    /// <summary>
    /// Rasteriza o PDF no DC da impressora sob a trava do PDFium. StartDoc devolve o id
    /// do job na fila, que é positivo; 0 ou negativo é recusa do driver.
    /// </summary>
    private static (int JobId, int Paginas) Desenhar(string impressora, byte[] pdf, string nomeJob, string? arquivoSaida)
    {
        // The lock covers the whole job, from loading the PDF through EndDoc, so two PDF jobs
        // never use PDFium at the same time.
        lock (TravaPdfium)
        {
            if (!_pdfiumIniciado)
            {
                Pdfium.FPDF_InitLibrary();
                _pdfiumIniciado = true;
            }

            var pin = System.Runtime.InteropServices.GCHandle.Alloc(pdf, System.Runtime.InteropServices.GCHandleType.Pinned);
            IntPtr doc = IntPtr.Zero, dc = IntPtr.Zero;

            try
            {
                // Os bytes ficam pinados até FPDF_CloseDocument: o PDFium lê direto da memória.
                doc = Pdfium.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), pdf.Length, null);
                // FPDF_GetLastError is read right after the failed load. Codes 3 and 4 get
                // specific messages; any other code is reported by its number.
                if (doc == IntPtr.Zero)
                {
                    var erro = Pdfium.FPDF_GetLastError();
                    var motivo = erro switch
                    {
                        3 => "o conteúdo não é um PDF válido.",
                        4 => "o PDF é protegido por senha.",
                        _ => $"o PDFium não abriu o PDF (erro {erro})."
                    };
                    throw new InvalidDataException(motivo);
                }

                var paginas = Pdfium.FPDF_GetPageCount(doc);
                if (paginas <= 0)
                    throw new InvalidDataException("o PDF não tem páginas.");

                // The "WINSPOOL" driver string and the printer name give a printer DC that uses
                // the driver's default settings, since no DEVMODE is passed.
                dc = Gdi.CreateDC("WINSPOOL", impressora, null, IntPtr.Zero);
                if (dc == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        $"Impressora '{impressora}' não encontrada no Windows.");

                // HORZRES and VERTRES give the printable area in device pixels, and LOGPIXELSX and
                // LOGPIXELSY give its resolution; both are needed to scale PDF points.
                var areaX = Gdi.GetDeviceCaps(dc, Gdi.HORZRES);
                var areaY = Gdi.GetDeviceCaps(dc, Gdi.VERTRES);
                var dpiX = Gdi.GetDeviceCaps(dc, Gdi.LOGPIXELSX);
                var dpiY = Gdi.GetDeviceCaps(dc, Gdi.LOGPIXELSY);

                // Tamanho must hold the struct size for StartDoc. A non-null Saida sends the
                // spooled output to that file instead of the printer's port.
                var info = new Gdi.DocInfo { Tamanho = Marshal.SizeOf<Gdi.DocInfo>(), Nome = nomeJob, Saida = arquivoSaida };
                var jobId = Gdi.StartDoc(dc, ref info);
                if (jobId <= 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        $"Spooler recusou o job em '{impressora}'.");

                try
                {
                    // Each page is loaded, drawn between StartPage and EndPage, and closed in the
                    // finally block even when the driver rejects it.
                    for (var i = 0; i < paginas; i++)
                    {
                        var pagina = Pdfium.FPDF_LoadPage(doc, i);
                        if (pagina == IntPtr.Zero)
                            throw new InvalidDataException($"a página {i + 1} do PDF está ilegível.");
                        try
                        {
                            if (Gdi.StartPage(dc) <= 0)
                                throw new Win32Exception(Marshal.GetLastWin32Error(),
                                    $"O driver de '{impressora}' recusou a página {i + 1}.");
                            DesenharPagina(dc, pagina, areaX, areaY, dpiX, dpiY);
                            if (Gdi.EndPage(dc) <= 0)
                                throw new Win32Exception(Marshal.GetLastWin32Error(),
                                    $"O driver de '{impressora}' falhou na página {i + 1}.");
                        }
                        finally
                        {
                            Pdfium.FPDF_ClosePage(pagina);
                        }
                    }

                    if (Gdi.EndDoc(dc) <= 0)
                        throw new Win32Exception(Marshal.GetLastWin32Error(),
                            $"O spooler não fechou o job em '{impressora}'.");
                }
                catch
                {
                    // Any failure after StartDoc, including an unreadable page, aborts the GDI
                    // document so no partial job is left to print; the bare throw keeps the
                    // original exception.
                    Gdi.AbortDoc(dc);
                    throw;
                }

                return (jobId, paginas);
            }
            finally
            {
                // Cleanup releases the DC, then the PDFium document, and unpins the bytes last,
                // because PDFium reads them until the document is closed.
                if (dc != IntPtr.Zero) Gdi.DeleteDC(dc);
                if (doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(doc);
                pin.Free();
            }
        }
    }

    /// <summary>
    /// Cabe na área imprimível do driver mantendo a proporção, sem ampliar. A página é
    /// girada quando a orientação do PDF difere da orientação da área imprimível.
    /// </summary>
    private static void DesenharPagina(IntPtr dc, IntPtr pagina, int areaX, int areaY, int dpiX, int dpiY)
    {
        // PDFium reports page size in points, 72 per inch.
        double largura = Pdfium.FPDF_GetPageWidthF(pagina);
        double altura = Pdfium.FPDF_GetPageHeightF(pagina);

        // Rotation happens only when one side is landscape and the other portrait. An A4 portrait
        // page of 595 by 842 on a 2000 by 1000 area is rotated, and its sides are swapped for the
        // size math.
        var rotacao = largura > altura != areaX > areaY;
        if (rotacao) (largura, altura) = (altura, largura);

        // A 144 by 144 pt page at 200 dpi is 400 by 400 px. On a 576 by 800 area the scale is
        // min(1, 1.44, 2) = 1, so the page is not enlarged. A page larger than the area shrinks by
        // whichever ratio is smaller.
        double px = largura * dpiX / 72.0, py = altura * dpiY / 72.0;
        var escala = Math.Min(1.0, Math.Min(areaX / px, areaY / py));
        int w = (int)(px * escala), h = (int)(py * escala);

        // The page is centered horizontally and placed against the top edge; in the 400 px
        // example, x = (576 - 400) / 2 = 88. Rotation value 1 turns the page 90 degrees clockwise.
        // The flags draw annotations and use print-quality rendering.
        Pdfium.FPDF_RenderPage(dc, pagina, (areaX - w) / 2, 0, w, h,
            rotacao ? 1 : 0, Pdfium.FPDF_ANNOT | Pdfium.FPDF_PRINTING);
    }

    /// <summary>
    /// P/Invoke declarations for the print spooler, plus helpers that use the call-once-for-size,
    /// call-again-to-fill pattern.
    /// </summary>
    private static class Winspool
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr handle);

        /// <summary>
        /// The class is marshalled by pointer, as the level-1 DOC_INFO_1 structure expects.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDocPrinter(
            IntPtr handle,
            int level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinters(
            int flags, string? name, int level, IntPtr buffer, int bufferSize, out int needed, out int returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetJob(IntPtr handle, int jobId, int level, IntPtr buffer, int bufferSize, out int needed);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetJob(IntPtr handle, int jobId, int level, IntPtr job, int command);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr handle, int level, IntPtr buffer, int bufferSize, out int needed);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        public static extern int DeviceCapabilities(
            string device, string? port, ushort capability, IntPtr output, IntPtr devMode);

        /// <summary>
        /// Any failure, whether the job is unknown or the second call fails, returns Existe false;
        /// AguardarFilaAsync treats that as a job that has left the queue.
        /// </summary>
        public static (bool Existe, int Status, string? Texto) Job(IntPtr handle, int jobId)
        {
            GetJob(handle, jobId, 1, IntPtr.Zero, 0, out var bytes);
            if (bytes <= 0)
                return (false, 0, null);

            var buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                if (!GetJob(handle, jobId, 1, buffer, bytes, out _))
                    return (false, 0, null);
                var info = Marshal.PtrToStructure<JobInfo1>(buffer);
                return (true, info.Status, Marshal.PtrToStringUni(info.StatusTexto));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// SetJob with level 0 and no structure carries only the delete command; its result is not
        /// checked, so deleting a job that has already gone passes silently.
        /// </summary>
        public static void CancelarJob(IntPtr handle, int jobId)
        {
            const int JOB_CONTROL_DELETE = 5;
            SetJob(handle, jobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE);
        }

        /// <summary>Porta e driver via GetPrinter nível 2 (PRINTER_INFO_2: pPortName e pDriverName).</summary>
        public static (string? Porta, string? Driver) PortaEDriver(IntPtr handle)
        {
            // In PRINTER_INFO_2 the first five fields are pointers: server, printer, share, port
            // and driver names. The reads at 3 and 4 pointer sizes therefore take the port and
            // driver names.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out var bytes);
            if (bytes <= 0)
                return (null, null);

            var buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                if (!GetPrinter(handle, 2, buffer, bytes, out _))
                    return (null, null);
                var porta = Marshal.ReadIntPtr(buffer, 3 * IntPtr.Size);
                var driver = Marshal.ReadIntPtr(buffer, 4 * IntPtr.Size);
                return (Marshal.PtrToStringUni(porta), Marshal.PtrToStringUni(driver));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The field order matches DOC_INFO_1: document name, output file, then data type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocName = string.Empty;
            [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
        }

        /// <summary>
        /// Mirrors JOB_INFO_1, including the trailing SYSTEMTIME fields, so the Status and
        /// StatusTexto offsets are correct; only those two fields are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JobInfo1
        {
            public int JobId;
            public IntPtr PrinterName, MachineName, UserName, Document, Datatype, StatusTexto;
            public int Status, Priority, Position, TotalPages, PagesPrinted;
            public short Ano, Mes, DiaDaSemana, Dia, Hora, Minuto, Segundo, Milissegundo;
        }

        /// <summary>
        /// Mirrors PRINTER_INFO_4. Its size is the stride used to step through the array that
        /// EnumPrinters returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PrinterInfo4
        {
            public IntPtr PrinterName, ServerName;
            public int Attributes;
        }
    }

    private static class Gdi
    {
        /// <summary>
        /// Index values passed to GetDeviceCaps for the printable width and height in pixels and
        /// the horizontal and vertical dots per inch.
        /// </summary>
        public const int HORZRES = 8, VERTRES = 10, LOGPIXELSX = 88, LOGPIXELSY = 90;

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateDC(string driver, string dispositivo, string? saida, IntPtr devMode);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr dc, int indice);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDoc(IntPtr dc, ref DocInfo info);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int StartPage(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int EndPage(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int EndDoc(IntPtr dc);

        [DllImport("gdi32.dll")]
        public static extern int AbortDoc(IntPtr dc);

        /// <summary>
        /// The field order matches the GDI DOCINFO structure: size, document name, output file,
        /// data type, and flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DocInfo
        {
            public int Tamanho;
            public string Nome;
            public string? Saida;
            public string? TipoDados;
            public int Flags;
        }
    }

    private static class Pdfium
    {
        const string Lib = "pdfium";
        /// <summary>
        /// FPDF_ANNOT draws annotations and FPDF_PRINTING selects rendering for print;
        /// DesenharPagina combines both.
        /// </summary>
        public const int FPDF_ANNOT = 0x01, FPDF_PRINTING = 0x800;

        [DllImport(Lib)] public static extern void FPDF_InitLibrary();
        /// <summary>
        /// The password is passed as null, so an encrypted PDF fails to load with the error mapped
        /// to the password message.
        /// </summary>
        [DllImport(Lib)]
        public static extern IntPtr FPDF_LoadMemDocument(
            IntPtr dados, int tamanho, [MarshalAs(UnmanagedType.LPStr)] string? senha);
        [DllImport(Lib)] public static extern uint FPDF_GetLastError();
        [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int indice);
        [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(IntPtr pagina);
        [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(IntPtr pagina);
        [DllImport(Lib)]
        public static extern void FPDF_RenderPage(
            IntPtr dc, IntPtr pagina, int x, int y, int largura, int altura, int rotacao, int flags);
        [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr pagina);
        [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr doc);
    }
}
