/*
 * Turns one print job into ESC/POS bytes and sends them to the port set for one printer.
 * PrintAsync takes the shared lock, picks a test page, a decoded raw payload or a built payload by
 * mode, and sends the result through PortaImpressora either as a PDF job or as a raw write. The
 * Tags path feeds AcbrTagParser lines through EmitirLinhaTexto, EmitirQrCode and EmitirBarcode,
 * and they all share a list of byte chunks and a tracked alignment passed by ref, so that an
 * alignment command is only emitted when it changes. Dispose ends the driver, and later PrintAsync
 * calls throw ObjectDisposedException.
 */
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;

namespace RallaTra.Client.Printing.EscPos {
    /// <summary>
    /// Driver ESC/POS baseado em ESCPOS_NET.
    /// Suporta os modos: Text, Tags, EscPos, Hex, Pdf e Teste.
    /// </summary>
    public class EscPosNetDriver : IPrinterDriver, IDisposable {
        /// <summary>
        /// Used by every log call in the driver; the printer name is always included so that logs
        /// from several printers can be told apart.
        /// </summary>
        private readonly ILogger<EscPosNetDriver> _logger;
        /// <summary>
        /// Holds the printer settings read on every job (port, cut settings, columns, code page),
        /// so changes made to this object show up in the next payload built.
        /// </summary>
        private readonly ImpressoraConfig _config;

        public string Nome => _config.Nome;

        /// <summary>
        /// Lets only one job run at a time on this driver instance, so the bytes of two jobs are
        /// never interleaved on the same port.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Set once by Dispose and checked at the start of PrintAsync; it is never cleared.
        /// </summary>
        private bool _disposed;

        public EscPosNetDriver(
            ImpressoraConfig config,
            ILogger<EscPosNetDriver> logger) {
            // The config is kept by reference, not copied.
            _config = config;
            _logger = logger;

            // Habilita a leitura de páginas de código cp1252/latin1
            // Necessário para que Encoding.GetEncoding() reconheça os codepages do Windows
            System.Text.Encoding.RegisterProvider(
                System.Text.CodePagesEncodingProvider.Instance);

            // The check is done here so that PrintAsync can rely on a non-empty port, which is why
            // it uses Porta! without a null check.
            if (string.IsNullOrWhiteSpace(config.Config.Porta))
                throw new InvalidOperationException(
                    $"Impressora '{config.Nome}' sem porta no terminals.json.");

            _logger.LogInformation(
                "EscPosNetDriver pronto | Impressora={N} | Porta={P}",
                config.Nome,
                config.Config.Porta);
        }

        public async Task<PrintResult> PrintAsync(
            string content,
            PrintMode mode,
            string jobId,
            CancellationToken ct = default) {
            // This check comes before waiting on the lock, because Dispose disposes the semaphore
            // and waiting on it after that would fail.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // The wait sits outside the try, so if cancellation happens while waiting, the
            // exception propagates and the finally never releases a lock that was never taken.
            await _lock.WaitAsync(ct);
            try {
                _logger.LogInformation(
                    "Imprimindo | Impressora={N} | Modo={M} | Chars={L}",
                    _config.Nome,
                    mode,
                    content.Length);

                // A test type is looked up only in Teste mode, and it comes from the port setting
                // rather than the content. Every other mode leaves teste null.
                PaginaTeste.Tipo? teste = mode == PrintMode.Teste
                    ? PortaImpressora.TipoDeTeste(_config.Config.Porta!)
                    : null;

                // When a test type exists, each line of the content is handed to
                // PaginaTeste.Montar. In Teste mode with no test type, BuildPayload throws
                // NotSupportedException and the job ends as a Fail result.
                byte[] bytes = teste is { } t
                    ? PaginaTeste.Montar(t, content.Split('\n'))
                    : BuildPayload(content, mode);

                // PDF bytes and the Folha test page take the PDF path. All other payloads,
                // including the other test types, are written to the port as they are. Both calls
                // get the same job label built from jobId.
                if (mode == PrintMode.Pdf || teste == PaginaTeste.Tipo.Folha) {
                    await PortaImpressora.ImprimirPdfAsync(
                        _config.Config,
                        bytes,
                        $"dravonix {jobId}",
                        ct);
                } else {
                    await PortaImpressora.EscreverAsync(
                        _config.Config,
                        bytes,
                        $"dravonix {jobId}",
                        ct);
                }

                // The test type is added to the message only when a test page was printed;
                // otherwise an empty suffix is appended.
                _logger.LogInformation(
                    "Impressão concluída | Impressora={N} | Bytes={B}{T}",
                    _config.Nome,
                    bytes.Length,
                    teste is { } tt ? $" | Teste={tt}" : "");

                return PrintResult.Ok(_config.Nome);
            } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
                _logger.LogError(
                    ex,
                    "Erro na impressão | Impressora={N}",
                    _config.Nome);
                return PrintResult.Fail(ex.Message, _config.Nome);
            } finally {
                // Runs on success, failure and cancellation after the lock was taken, so one
                // failed job cannot block later jobs.
                _lock.Release();
            }
        }

        // ── Constrói payload bruto ────────────────────────────────────────────

        private byte[] BuildPayload(string content, PrintMode mode)
            => mode switch {
                PrintMode.EscPos or PrintMode.Pdf => Convert.FromBase64String(content.Trim()),
                PrintMode.Hex => Convert.FromHexString(
                    string.Concat(content.Where(c => !char.IsWhiteSpace(c)))),
                PrintMode.Text => BuildTextPayload(content),
                PrintMode.Tags => BuildTagsPayload(content),
                _ => throw new NotSupportedException(
                    $"PrintMode '{mode}' não suportado.")
            };

        // ── Modo Text ─────────────────────────────────────────────────────────

        private byte[] BuildTextPayload(string content) {
            // No Initialize is sent in Text mode; the stream begins with the code page command and
            // then the lines.
            var encoder = new EPSON();
            var chunks    = new List<byte[]>
            {
                BuildCodePageCommand(encoder)
            };
            // Lines are split on '\n' and a trailing '\r' is removed, so "A\r\nB" prints "A" and
            // "B" with no stray carriage return. Each line is followed by its own line feed.
            foreach (string line in content.Split('\n'))
                chunks.Add(encoder.PrintLine(line.TrimEnd('\r')));
            // The cut feeds LinhasEntreCupons lines first and is added only when CortarPapel is
            // set.
            if (_config.Config.CortarPapel)
                chunks.Add(encoder.FullCutAfterFeed(
                    _config.Config.LinhasEntreCupons));
            return ByteSplicer.Combine(chunks.ToArray());
        }

        // ── Modo Tags (AcbrTagParser + EPSON) ─────────────────────────────────

        private byte[] BuildTagsPayload(string content) {
            var encoder = new EPSON();
            var chunks  = new List<byte[]>
            {
                // ESC @ volta a tabela de caracteres à de fábrica: a página de código vem depois.
                encoder.Initialize(),
                BuildCodePageCommand(encoder),
                encoder.LeftAlign()
            };

            // The parser gives back typed lines plus a flag saying whether the content already
            // ended with a cut, which is checked at the end.
            var parser  = new AcbrTagParser(content);
            // Rule widths are capped at 48 characters. For example, Colunas 64 gives 48 dashes,
            // and Colunas 42 gives 42.
            int largura = Math.Min(_config.Config.Colunas, 48);
            // Tracks the alignment the printer was last told to use. It starts as left to match
            // the LeftAlign in the preamble, and it lets AplicarAlign skip commands that would
            // repeat it.
            var alinEmissao = LinhaTipo.AlignLeft;

            foreach (var linha in parser.Linhas)
            {
                switch (linha.Tipo)
                {
                    // Rules are always printed left-aligned and full width, whatever alignment
                    // came before.
                    case LinhaTipo.LinhaSimples:
                        AplicarAlign(encoder, chunks, LinhaTipo.AlignLeft, ref alinEmissao);
                        chunks.Add(encoder.PrintLine(new string('-', largura)));
                        continue;

                    case LinhaTipo.LinhaDupla:
                        AplicarAlign(encoder, chunks, LinhaTipo.AlignLeft, ref alinEmissao);
                        chunks.Add(encoder.PrintLine(new string('=', largura)));
                        continue;

                    // Emits only a line feed, and the tracked alignment and styles stay as they
                    // are.
                    case LinhaTipo.PularLinha:
                        chunks.Add(encoder.PrintLine(""));
                        continue;

                    case LinhaTipo.CorteTotal:
                        chunks.Add(encoder.FullCutAfterFeed(
                            _config.Config.LinhasEntreCupons));
                        continue;

                    case LinhaTipo.CorteParcial:
                        chunks.Add(encoder.PartialCutAfterFeed(
                            _config.Config.LinhasEntreCupons));
                        continue;

                    // A generic cut follows the TipoCorte setting: "parcial" in any case gives a
                    // partial cut, and null or any other value gives a full cut.
                    case LinhaTipo.Corte:
                        chunks.Add(
                            _config.Config.TipoCorte?.ToLowerInvariant() == "parcial"
                                ? encoder.PartialCutAfterFeed(_config.Config.LinhasEntreCupons)
                                : encoder.FullCutAfterFeed(_config.Config.LinhasEntreCupons));
                        continue;

                    // Initialize clears printer state including the code page and alignment, so both
                    // are re-sent and the tracked alignment is reset to stay in step.
                    case LinhaTipo.Reset:
                        chunks.Add(encoder.Initialize());
                        chunks.Add(BuildCodePageCommand(encoder));
                        chunks.Add(encoder.LeftAlign());
                        alinEmissao = LinhaTipo.AlignLeft;
                        continue;

                    // An alignment line with no segments only changes alignment, and the change
                    // carries over to the following lines. With segments it falls out of the
                    // switch, the alignment is set, and the text is printed.
                    case LinhaTipo.AlignCenter:
                        if (linha.Segmentos.Count == 0)
                        {
                            AplicarAlign(encoder, chunks, LinhaTipo.AlignCenter, ref alinEmissao);
                            continue;
                        }
                        break;
                    case LinhaTipo.AlignLeft:
                        if (linha.Segmentos.Count == 0)
                        {
                            AplicarAlign(encoder, chunks, LinhaTipo.AlignLeft, ref alinEmissao);
                            continue;
                        }
                        break;
                    case LinhaTipo.AlignRight:
                        if (linha.Segmentos.Count == 0)
                        {
                            AplicarAlign(encoder, chunks, LinhaTipo.AlignRight, ref alinEmissao);
                            continue;
                        }
                        break;

                    // Ignored lines produce no bytes, not even a line feed.
                    case LinhaTipo.Ignorado:
                        continue;
                }

                // Reached by alignment lines with segments and by any line type not handled above,
                // which print with the current alignment.
                if (linha.Tipo is LinhaTipo.AlignLeft or LinhaTipo.AlignCenter or LinhaTipo.AlignRight)
                    AplicarAlign(encoder, chunks, linha.Tipo, ref alinEmissao);

                EmitirLinhaTexto(encoder, chunks, linha.Segmentos, largura, ref alinEmissao);
            }

            // Stops a second cut from being added when the content already ended with one.
            if (_config.Config.CortarPapel && !parser.TinhaCorteFinal)
                chunks.Add(encoder.FullCutAfterFeed(
                    _config.Config.LinhasEntreCupons));

            return ByteSplicer.Combine(chunks.ToArray());
        }

        /// <summary>
        /// Prints one parsed line, switching styles segment by segment and ending the line after
        /// the last text, QR code or barcode segment.
        /// </summary>
        private void EmitirLinhaTexto(
            EPSON e,
            List<byte[]> chunks,
            List<Segmento> segs,
            int colunas,
            ref LinhaTipo alinEmissao) {
            // An empty line still moves the paper by one line.
            if (segs.Count == 0)
            {
                chunks.Add(e.PrintLine(""));
                return;
            }

            // Styles are cumulative within the line and are rebuilt from this local value, so each
            // SetStyles sends the full combined set and not just the one that changed.
            var estilo = PrintStyle.None;
            // For example, [EstiloOn n, Texto "A", EstiloOff n, Texto "B", EstiloOff n] gives 3:
            // "A" is printed without a line feed and "B" with one.
            int ultimoConteudo = UltimoTextoOuBloco(segs);

            for (int i = 0; i < segs.Count; i++)
            {
                var seg = segs[i];
                switch (seg.Tipo)
                {
                    case SegTipo.EstiloOn:
                        var on = MapEstiloOn(seg.Valor);
                        // Unknown style tags are skipped and send no command.
                        if (on == PrintStyle.None) continue;
                        estilo |= on;
                        chunks.Add(e.SetStyles(estilo));
                        break;

                    case SegTipo.EstiloOff:
                        // The same mapping is used to turn a style off. An unknown tag maps to
                        // None, so the style is left unchanged but SetStyles is still sent.
                        var off = MapEstiloOn(seg.Valor);
                        estilo &= ~off;
                        chunks.Add(e.SetStyles(estilo));
                        break;

                    case SegTipo.Reset:
                        estilo = PrintStyle.None;
                        chunks.Add(e.SetStyles(PrintStyle.None));
                        break;

                    case SegTipo.Texto:
                        chunks.Add(i == ultimoConteudo
                             ? e.PrintLine(seg.Valor)
                             : e.Print(seg.Valor));
                        break;

                    case SegTipo.QrCode:
                        // A QR code or barcode that is the last content segment is followed by an
                        // extra line feed, even when its data was empty and nothing was printed.
                        EmitirQrCode(e, chunks, seg.Valor, ref alinEmissao);
                        if (i == ultimoConteudo)
                            chunks.Add(e.PrintLine(""));
                        break;

                    case SegTipo.Barcode:
                        EmitirBarcode(e, chunks, seg.Tag, seg.Valor, ref alinEmissao);
                        if (i == ultimoConteudo)
                            chunks.Add(e.PrintLine(""));
                        break;
                }
            }

            // A line made only of style segments still ends with a line feed.
            if (ultimoConteudo < 0)
                chunks.Add(e.PrintLine(""));

            // Styles are reset at the end of the line, so bold or double size never leaks into the
            // next line.
            if (estilo != PrintStyle.None)
                chunks.Add(e.SetStyles(PrintStyle.None));
        }

        /// <summary>
        /// Emite QR Code ESC/POS a partir da tag {QRCode}.
        /// </summary>
        private void EmitirQrCode(EPSON e, List<byte[]> chunks, string dados, ref LinhaTipo alinEmissao)
        {
            // Blank data only logs a warning, and the alignment is left unchanged.
            if (string.IsNullOrWhiteSpace(dados))
            {
                _logger.LogWarning(
                    "QR Code com dados vazios ignorado | Impressora={N}",
                    _config.Nome);
                return;
            }

            try
            {
                // The QR code is centered and the alignment is then forced to left, and the tracked
                // alignment of BuildTagsPayload follows, so a later centered line centers again.
                chunks.Add(e.CenterAlign());
                // The library builds the QR code from the data string, using Model 2 at normal
                // size with the lowest error correction level.
                chunks.Add(e.PrintQRCode(
                    dados,
                    TwoDimensionCodeType.QRCODE_MODEL2,
                    Size2DCode.NORMAL,
                    CorrectionLevel2DCode.PERCENT_7));
                chunks.Add(e.PrintLine(""));
                chunks.Add(e.LeftAlign());
                alinEmissao = LinhaTipo.AlignLeft;
            }
            catch (Exception ex)
            {
                // Only the first 30 characters of the data are logged. For example, 100 characters
                // of data give dados[..30].
                _logger.LogWarning(ex,
                    "Erro ao emitir QR Code | Dados={D}",
                    dados[..Math.Min(30, dados.Length)]);
            }
        }

        /// <summary>
        /// Emite código de barras ESC/POS.
        /// </summary>
        private void EmitirBarcode(
            EPSON e,
            List<byte[]> chunks,
            string tag,
            string dados,
            ref LinhaTipo alinEmissao)
        {
            // Like the QR path, blank data only logs a warning and changes nothing.
            if (string.IsNullOrWhiteSpace(dados))
            {
                _logger.LogWarning(
                    "Barcode '{T}' com dados vazios ignorado | Impressora={N}",
                    tag, _config.Nome);
                return;
            }

            try
            {
                // The tag is matched without regard to case. All Code128 variants share one type,
                // and any unknown tag also falls back to CODE128.
                var barcodeType = tag.ToLowerInvariant() switch
                {
                    "ean8" => BarcodeType.JAN8_EAN8,
                    "ean13" => BarcodeType.JAN13_EAN13,
                    "upca" => BarcodeType.UPC_A,
                    "upce" => BarcodeType.UPC_E,
                    "code39" => BarcodeType.CODE39,
                    "code93" => BarcodeType.CODE93,
                    "code128" or
                    "code128a" or
                    "code128b" or
                    "code128c" => BarcodeType.CODE128,
                    "codabar" => BarcodeType.CODABAR_NW_7,
                    "msi" => BarcodeType.CODE128,
                    "inter" => BarcodeType.ITF,
                    _ => BarcodeType.CODE128
                };

                // The barcode is centered, 80 dots tall, with its text printed below. Afterwards
                // the alignment is forced back to left and recorded in the tracked value.
                chunks.Add(e.CenterAlign());
                chunks.Add(e.SetBarcodeHeightInDots(80));
                chunks.Add(e.SetBarWidth(BarWidth.Default));
                chunks.Add(e.SetBarLabelPosition(
                    BarLabelPrintPosition.Below));
                chunks.Add(e.PrintBarcode(barcodeType, dados,
                    BarcodeCode.CODE_B));
                chunks.Add(e.PrintLine(""));
                chunks.Add(e.LeftAlign());
                alinEmissao = LinhaTipo.AlignLeft;
            }
            catch (Exception ex)
            {
                // Logs the tag and at most the first 30 characters of the data, and the rest of
                // the line goes on printing.
                _logger.LogWarning(ex,
                    "Erro ao emitir barcode '{T}' | Dados={D}",
                    tag,
                    dados[..Math.Min(30, dados.Length)]);
            }
        }

        /// <summary>
        /// Maps a style tag to ESC ! style bits, ignoring case. Several tags share the same bits;
        /// for example, "c" and "fb" both give FontB, and "n" and "in" both give Bold.
        /// </summary>
        private static PrintStyle MapEstiloOn(string tag) =>
            tag.ToLowerInvariant() switch
            {
                "n" => PrintStyle.Bold,
                "e" => PrintStyle.DoubleWidth,
                "a" => PrintStyle.DoubleHeight | PrintStyle.DoubleWidth,
                "s" => PrintStyle.Underline,
                "c" => PrintStyle.FontB,
                "fb" => PrintStyle.FontB,
                "i" => (PrintStyle)64, // bit 6 do ESC ! (itálico em alguns modelos)
                "in" => PrintStyle.Bold,
                _ => PrintStyle.None
            };

        /// <summary>
        /// Emits an alignment command only when it differs from the tracked one, then updates the
        /// tracked value through the ref. For example, two centered lines in a row send CenterAlign
        /// only once.
        /// </summary>
        private static void AplicarAlign(
            EPSON e,
            List<byte[]> chunks,
            LinhaTipo tipo,
            ref LinhaTipo atual)
        {
            if (tipo == atual) return;

            // Any value other than center or right, including non-alignment types, selects left
            // alignment.
            chunks.Add(tipo switch
            {
                LinhaTipo.AlignCenter => e.CenterAlign(),
                LinhaTipo.AlignRight => e.RightAlign(),
                _ => e.LeftAlign()
            });
            atual = tipo;
        }

        /// <summary>
        /// Scans from the end and returns the index of the last text, QR code or barcode segment,
        /// or -1 if there is none.
        /// </summary>
        private static int UltimoTextoOuBloco(List<Segmento> segs)
        {
            for (int i = segs.Count - 1; i >= 0; i--)
                if (segs[i].Tipo is SegTipo.Texto
                                  or SegTipo.QrCode
                                  or SegTipo.Barcode)
                    return i;
            return -1;
        }

        // ── CodePage dinâmico ─────────────────────────────────────────────────

        private byte[] BuildCodePageCommand(EPSON e) {
            /* Preferir o número do CodePage sobre SelectCharacterTable,
               pois este depende também do tipo de impressora (EscP2). */
            var codePage = _config.Config.PaginaCodigo?.ToLowerInvariant() switch {
                "pc437" => CodePage.PC437_USA_STANDARD_EUROPE_DEFAULT,
                "pc850" => CodePage.PC850_MULTILINGUAL,
                "pc860" => CodePage.PC860_PORTUGUESE,
                "pc858" => CodePage.PC858_EURO,
                "pc1252" => CodePage.WPC1252,
                _ => CodePage.PC850_MULTILINGUAL  // padrão para pt-BR
            };

            // Sent after every Initialize, since ESC @ brings the character table back to the
            // printer default. A null or unknown PaginaCodigo selects PC850.
            return e.CodePage(codePage);
        }

        /// <summary>
        /// Safe to call more than once: only the first call disposes the semaphore.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _lock.Dispose();
        }
    }
}
