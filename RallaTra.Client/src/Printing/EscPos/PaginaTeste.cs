using System.Globalization;
using System.Text;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;

namespace RallaTra.Client.Printing.EscPos;

/// <summary>
/// Página de teste da bandeja: cupom ESC/POS na impressora de bobina, ou um PDF de uma folha
/// A4 na impressora de folha (que só imprime pelo driver do Windows).
/// </summary>
public static class PaginaTeste
{
    public enum Tipo { Cupom, Folha }

    private const string Titulo = "RallaTra - Página de teste";

    /// <summary>
    /// Folha quando todos os papéis que o driver oferece são folhas (os dois lados com 100 mm ou
    /// mais); cupom quando há bobina, quando o driver não informa papéis, ou no driver
    /// "Generic / Text Only", o de texto puro das impressoras de cupom.
    /// </summary>
    public static Tipo TipoPara(string nome, string? driver, List<(double Largura, double Altura)> tamanhos)
    {
        if (driver?.Contains("Text Only", StringComparison.OrdinalIgnoreCase) == true)
            return Tipo.Cupom;
        return tamanhos.Count > 0 && tamanhos.All(t => Math.Min(t.Largura, t.Altura) >= 100)
            ? Tipo.Folha
            : Tipo.Cupom;
    }

    public static byte[] Montar(Tipo tipo, IReadOnlyList<string> linhas)
        => tipo == Tipo.Folha ? Pdf(linhas) : Cupom(linhas);

    private static byte[] Cupom(IReadOnlyList<string> linhas)
    {
        var e = new EPSON();
        var partes = new List<byte[]>
        {
            e.Initialize(),
            e.CodePage(CodePage.PC850_MULTILINGUAL),
            e.CenterAlign(),
            e.SetStyles(PrintStyle.Bold | PrintStyle.DoubleHeight),
            e.PrintLine(Titulo),
            e.SetStyles(PrintStyle.None),
            e.LeftAlign(),
            e.PrintLine("")
        };
        partes.AddRange(linhas.Select(l => e.PrintLine(l.TrimEnd('\r'))));
        partes.Add(e.FullCutAfterFeed(4));
        return ByteSplicer.Combine(partes.ToArray());
    }

    /// <summary>PDF 1.4 de uma página A4 com o título e as linhas em Helvetica.</summary>
    private static byte[] Pdf(IReadOnlyList<string> linhas)
    {
        static string Literal(string s) => "(" + s.TrimEnd('\r').Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)") + ")";

        var conteudo = new StringBuilder("BT /F1 16 Tf 18 TL 56 790 Td ").Append(Literal(Titulo)).Append(" Tj\n/F1 11 Tf 16 TL T*\n");
        foreach (var l in linhas) conteudo.Append(Literal(l)).Append(" '\n");
        conteudo.Append("ET");
        var fluxo = Encoding.Latin1.GetBytes(conteudo.ToString());

        string[] objetos =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {fluxo.Length} >>\nstream\n"
        ];

        using var pdf = new MemoryStream();
        void Escrever(string s) => pdf.Write(Encoding.Latin1.GetBytes(s));
        var posicoes = new List<long>();
        Escrever("%PDF-1.4\n");
        for (var i = 0; i < objetos.Length; i++)
        {
            posicoes.Add(pdf.Position);
            Escrever($"{i + 1} 0 obj\n{objetos[i]}");
            if (i == objetos.Length - 1) { pdf.Write(fluxo); Escrever("\nendstream"); }
            Escrever("\nendobj\n");
        }
        var xref = pdf.Position;
        Escrever($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (var p in posicoes) Escrever(p.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Escrever($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}
