/*
 * Contract for a named, disposable printer driver that prints content in a given PrintMode.
 */
namespace RallaTra.Client.Printing;

public interface IPrinterDriver : IDisposable
{
    string Nome { get; }
    Task<PrintResult> PrintAsync(string content, PrintMode mode, string jobId, CancellationToken ct = default);
}

public enum PrintMode { Tags, EscPos, Hex, Text, Pdf, Teste }
