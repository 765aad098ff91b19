/*
 * Handles print jobs by writing each one to a file rather than sending it to a device. A
 * single-slot semaphore lets one PrintAsync write at a time. ESC/POS and PDF content is
 * base64-decoded and written raw, and other modes are written as text behind a header. Failures
 * are logged and returned as a failed PrintResult instead of thrown.
 */
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;

namespace RallaTra.Client.Printing
{
    public class VirtualPrinterDriver : IPrinterDriver, IDisposable
    {
        private readonly SemaphoreSlim _lock = new(1, 1);
        private readonly ILogger<VirtualPrinterDriver> _logger;
        private readonly ImpressoraConfig _config;
        private bool _disposed;

        public string Nome => _config.Nome;

        public VirtualPrinterDriver(ImpressoraConfig config, ILogger<VirtualPrinterDriver> logger)
        {
            _config = config;
            _logger = logger;

            // Only a configured path is created here. The default folder is created per job.
            var path = _config.Config.OutputPath;
            if (!string.IsNullOrWhiteSpace(path))
                Directory.CreateDirectory(path);
        }

        public async Task<PrintResult> PrintAsync(
            string content, PrintMode mode, string jobId, CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The wait sits outside try, so a cancelled wait throws to the caller without
            // releasing a slot it never took.
            await _lock.WaitAsync(ct);
            try
            {
                var outputDir = _config.Config.OutputPath;
                if (string.IsNullOrWhiteSpace(outputDir))
                    outputDir = Path.Combine("output", "virtual", _config.Nome);

                Directory.CreateDirectory(outputDir);

                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                var ext = mode switch
                {
                    PrintMode.EscPos => "bin",
                    PrintMode.Pdf    => "pdf",
                    _                => "txt"
                };

                // Every character other than letters, digits, '-' and '_' becomes '_', so "job
                // 1/a" becomes "job_1_a".
                var safeJobId = new string(jobId.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
                var fileName  = $"{timestamp}_{_config.Nome}_{safeJobId}.{ext}";
                var fullPath  = Path.Combine(outputDir, fileName);

                if (mode == PrintMode.EscPos || mode == PrintMode.Pdf)
                {
                    // Invalid base64 throws FormatException, which is caught below and returned as
                    // a failed result.
                    var bytes = Convert.FromBase64String(content);
                    await File.WriteAllBytesAsync(fullPath, bytes, ct);
                }
                else
                {
                    var header =
                        $"{new string('=', 60)}\r\n" +
                        $"IMPRESSÃO VIRTUAL — rallaTraClient\r\n" +
                        $"Impressora : {_config.Nome}\r\n" +
                        $"Job        : {jobId}\r\n" +
                        $"Modo       : {mode}\r\n" +
                        $"Data/Hora  : {DateTime.Now:dd/MM/yyyy HH:mm:ss}\r\n" +
                        $"{new string('=', 60)}\r\n";

                    await File.WriteAllTextAsync(fullPath, header + content, ct);
                }

                _logger.LogInformation("VIRTUAL PRINT | Impressora={N} | Arquivo={F}", 
                    _config.Nome, fullPath);
                return PrintResult.Ok(_config.Nome);
            }
            catch (Exception ex)
            {
                // Any failure while the lock is held, including cancellation during the write, is
                // returned as PrintResult.Fail.
                _logger.LogError(ex, "Erro no VirtualPrinter | Impressora={N}", _config.Nome);
                return PrintResult.Fail(ex.Message, _config.Nome);
            }
            finally { _lock.Release(); }
        }

        public void Dispose()
        {
            // Repeat calls do nothing. After disposal, PrintAsync throws ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            _lock.Dispose();
        }
    }
}
