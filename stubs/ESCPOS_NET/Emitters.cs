// Substituto do pacote NuGet ESCPOS_NET, que o registro daqui não serve. Escrito a partir do que
// o RallaTra.Client chama (EscPosNetDriver e PaginaTeste) e do conjunto de comandos ESC/POS;
// só os membros chamados. Cada método devolve os bytes reais do seu comando.
using System.Text;

namespace ESCPOS_NET.Emitters;

/// <summary>Bits do ESC ! (modo de impressão).</summary>
[Flags]
public enum PrintStyle
{
    None = 0,
    FontB = 1,
    Bold = 8,
    DoubleHeight = 16,
    DoubleWidth = 32,
    Underline = 128
}

/// <summary>Valor n do ESC t n (tabela de caracteres).</summary>
public enum CodePage
{
    PC437_USA_STANDARD_EUROPE_DEFAULT = 0,
    PC850_MULTILINGUAL = 2,
    PC860_PORTUGUESE = 3,
    WPC1252 = 16,
    PC858_EURO = 19
}

/// <summary>Modelo do QR Code (GS ( k, função 165).</summary>
public enum TwoDimensionCodeType { QRCODE_MODEL2 = 50 }

/// <summary>Tamanho do módulo do QR Code em pontos (GS ( k, função 167).</summary>
public enum Size2DCode { NORMAL = 4 }

/// <summary>Nível de correção do QR Code (GS ( k, função 169).</summary>
public enum CorrectionLevel2DCode { PERCENT_7 = 48 }

/// <summary>Sistema m do GS k m n (formato com tamanho).</summary>
public enum BarcodeType
{
    UPC_A = 65,
    UPC_E = 66,
    JAN13_EAN13 = 67,
    JAN8_EAN8 = 68,
    CODE39 = 69,
    ITF = 70,
    CODABAR_NW_7 = 71,
    CODE93 = 72,
    CODE128 = 73
}

/// <summary>Conjunto de caracteres inicial do CODE128.</summary>
public enum BarcodeCode { CODE_B = 'B' }

/// <summary>Largura do módulo do código de barras (GS w n).</summary>
public enum BarWidth { Default = 3 }

/// <summary>Posição do texto legível (GS H n).</summary>
public enum BarLabelPrintPosition { Below = 2 }

/// <summary>Emissor de comandos ESC/POS da Epson. O texto sai na página de código selecionada por último.</summary>
public class EPSON
{
    private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;

    private Encoding _codificacao = Codificacao(Emitters.CodePage.PC437_USA_STANDARD_EUROPE_DEFAULT);

    static EPSON() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static Encoding Codificacao(Emitters.CodePage pagina) => Encoding.GetEncoding(pagina switch
    {
        Emitters.CodePage.PC850_MULTILINGUAL => 850,
        Emitters.CodePage.PC860_PORTUGUESE => 860,
        Emitters.CodePage.WPC1252 => 1252,
        Emitters.CodePage.PC858_EURO => 858,
        _ => 437
    });

    public byte[] Initialize() => [Esc, (byte)'@'];

    public byte[] LeftAlign() => [Esc, (byte)'a', 0];

    public byte[] CenterAlign() => [Esc, (byte)'a', 1];

    public byte[] RightAlign() => [Esc, (byte)'a', 2];

    public byte[] SetStyles(PrintStyle estilo) => [Esc, (byte)'!', (byte)estilo];

    public byte[] CodePage(Emitters.CodePage pagina)
    {
        _codificacao = Codificacao(pagina);
        return [Esc, (byte)'t', (byte)pagina];
    }

    public byte[] Print(string texto) => _codificacao.GetBytes(texto);

    public byte[] PrintLine(string texto) => [.. Print(texto), Lf];

    /// <summary>GS V 65 n: avança n linhas e corta total.</summary>
    public byte[] FullCutAfterFeed(int linhas) => [Gs, (byte)'V', 65, (byte)linhas];

    /// <summary>GS V 66 n: avança n linhas e corta parcial.</summary>
    public byte[] PartialCutAfterFeed(int linhas) => [Gs, (byte)'V', 66, (byte)linhas];

    public byte[] SetBarcodeHeightInDots(int pontos) => [Gs, (byte)'h', (byte)pontos];

    public byte[] SetBarWidth(BarWidth largura) => [Gs, (byte)'w', (byte)largura];

    public byte[] SetBarLabelPosition(BarLabelPrintPosition posicao) => [Gs, (byte)'H', (byte)posicao];

    /// <summary>GS k m n dados; o CODE128 leva antes o seletor do conjunto ({B).</summary>
    public byte[] PrintBarcode(BarcodeType tipo, string dados, BarcodeCode conjunto)
    {
        var corpo = Encoding.ASCII.GetBytes(tipo == BarcodeType.CODE128 ? "{" + (char)conjunto + dados : dados);
        if (corpo.Length > 255)
            throw new ArgumentException("Código de barras longo demais.", nameof(dados));
        return [Gs, (byte)'k', (byte)tipo, (byte)corpo.Length, .. corpo];
    }

    /// <summary>GS ( k: modelo, módulo, correção, guarda os dados e imprime o símbolo.</summary>
    public byte[] PrintQRCode(string dados, TwoDimensionCodeType modelo, Size2DCode tamanho, CorrectionLevel2DCode correcao)
    {
        var corpo = Encoding.UTF8.GetBytes(dados);
        var n = corpo.Length + 3;
        if (n > ushort.MaxValue)
            throw new ArgumentException("QR Code longo demais.", nameof(dados));
        return
        [
            Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, (byte)modelo, 0,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)tamanho,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, (byte)correcao,
            Gs, (byte)'(', (byte)'k', (byte)(n & 0xFF), (byte)(n >> 8), 49, 80, 48, .. corpo,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48
        ];
    }
}
