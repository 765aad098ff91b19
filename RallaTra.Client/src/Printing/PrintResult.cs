namespace RallaTra.Client.Printing;

/// <summary>
/// Resultado de uma tentativa de impressão.
/// Falhas de impressora são devolvidas como resultado, sem lançar exceções.
/// </summary>
public class PrintResult
{
    /// <summary>
    /// The setters are private init, so Success and ErrorMessage can only be set through Ok and
    /// Fail.
    /// </summary>
    public bool   Success      { get; private init; }
    public string? ErrorMessage { get; private init; }
    public string? PrinterName  { get; init; }
    /// <summary>
    /// Stamped in UTC when the instance is created.
    /// </summary>
    public DateTime AttemptedAt { get; private init; } = DateTime.UtcNow;

    public static PrintResult Ok(string printerName) =>
        new() { Success = true, PrinterName = printerName };

    /// <summary>
    /// The printer name is optional here, so a failure may carry a null name.
    /// </summary>
    public static PrintResult Fail(string error, string? printerName = null) =>
        new() { Success = false, ErrorMessage = error, PrinterName = printerName };

    public override string ToString() =>
        Success
            ? $"OK [{PrinterName}]"
            : $"FAIL [{PrinterName}]: {ErrorMessage}";
}
