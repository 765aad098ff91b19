/*
 * Holds the fixed choice lists and port hints offered by the setup wizard. Each list pairs a label
 * shown in the menu with the value stored in terminals.json, so labels can be reworded while
 * values must stay as they are. Installed printer names come from PortaImpressora.
 */
using System.Runtime.Versioning;
using RallaTra.Client.Printing.EscPos;

namespace RallaTra.Client.Cli;

/// <summary>
/// Opções de múltipla escolha do assistente. As opções seriais
/// (baud, paridade, stop bits, controle de fluxo) são guardadas como string.
/// </summary>
internal static class WizardOptions
{
    /// <summary>
    /// The hint depends on the operating system: Windows shows spooler RAW: names and COM ports,
    /// others show device files and a plain serial path.
    /// </summary>
    internal static string ExemploPorta()
        => OperatingSystem.IsWindows()
            ? "RAW:<impressora do Windows>  |  TCP:192.168.1.10:9100  |  COM3"
            : "FILE:/dev/usb/lp0  |  FILE:/dev/ttyACM0  |  TCP:192.168.1.10:9100  |  /dev/ttyS0";

    /// <summary>Nomes de impressora que o Windows reconhece (spooler).</summary>
    internal static IReadOnlyList<string> ImpressorasDoWindows()
        => PortaImpressora.ImpressorasDoWindows();

    /// <summary>
    /// The wizard compares the driver literally with "virtual"; any other value is set up as an
    /// ESC/POS printer.
    /// </summary>
    internal static readonly IReadOnlyList<(string Label, string Value)> Drivers =
    [
        ("escpos  — impressora física (USB, rede, serial, spooler do Windows)", "escpos"),
        ("virtual — salva em arquivo (testes)",                                 "virtual"),
    ];

    /// <summary>
    /// "tags" is the wizard default when a printer has no saved mode.
    /// </summary>
    internal static readonly IReadOnlyList<(string Label, string Value)> PrintModes =
    [
        ("tags   — texto com tags ACBr <n>negrito</n> (padrão)", "tags"),
        ("escpos — bytes ESC/POS prontos em Base64 (pass-through)", "escpos"),
        ("hex    — bytes ESC/POS em hexadecimal", "hex"),
        ("text   — texto puro sem formatação", "text"),
    ];

    /// <summary>
    /// "pc850" is the wizard default when no code page was saved.
    /// </summary>
    internal static readonly IReadOnlyList<(string Label, string Value)> PaginasCodigo =
    [
        ("pc850  — Multilingual Latin I  (padrão Brasil)", "pc850"),
        ("pc860  — Portuguese",                            "pc860"),
        ("pc437  — OEM United States",                     "pc437"),
        ("pc858  — Euro sign",                             "pc858"),
        ("pc1252 — Windows Latin I",                       "pc1252"),
    ];

    /// <summary>
    /// Values are names such as "Baud9600", not numbers; the wizard default "Baud115200" is one of
    /// these values.
    /// </summary>
    internal static readonly IReadOnlyList<(string Label, string Value)> BaudRates =
    [
        ("9600",   "Baud9600"),
        ("19200",  "Baud19200"),
        ("38400",  "Baud38400"),
        ("57600",  "Baud57600"),
        ("115200 (padrão)", "Baud115200"),
    ];

    internal static readonly IReadOnlyList<(string Label, string Value)> Paridades =
    [
        ("None  — sem paridade (padrão)", "None"),
        ("Even  — par",                   "Even"),
        ("Odd   — ímpar",                 "Odd"),
    ];

    internal static readonly IReadOnlyList<(string Label, string Value)> StopBits =
    [
        ("Stop1  — 1 stop bit (padrão)", "Stop1"),
        ("Stop2  — 2 stop bits",         "Stop2"),
    ];

    internal static readonly IReadOnlyList<(string Label, string Value)> Handshakes =
    [
        ("None                 — sem controle de fluxo (padrão)", "None"),
        ("XOnXOff              — software",                       "XOnXOff"),
        ("RequestToSend        — hardware (RTS/CTS)",             "RequestToSend"),
        ("RequestToSendXOnXOff — hardware + software",            "RequestToSendXOnXOff"),
    ];

    /// <summary>
    /// Values are plain column counts; 48 is the wizard default when none was saved.
    /// </summary>
    internal static readonly IReadOnlyList<(string Label, int Value)> ColunasComuns =
    [
        ("32 colunas — papel 58mm", 32),
        ("42 colunas — papel 80mm fonte maior", 42),
        ("48 colunas — papel 80mm (padrão)", 48),
    ];
}
