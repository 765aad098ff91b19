/*
 * Tests the printing stack from tag markup to bytes on disk. AcbrTagParser splits text into lines
 * and segments. EscPosNetDriver turns each print mode into ESC/POS bytes written to a FILE: port.
 * VirtualPrinterDriver saves one file per job. PaginaTeste picks and builds the test page. Driver
 * tests read back the whole port file and compare it byte for byte, so any extra or reordered
 * command byte fails them.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RallaTra.Client.Config;
using RallaTra.Client.Printing;
using RallaTra.Client.Printing.EscPos;

namespace RallaTra.Client.Tests;

public class AcbrTagParserTests
{
    /// <summary>
    /// Single makes every caller also assert that the text yields exactly one line.
    /// </summary>
    private static LinhaToken Linha(string texto) => new AcbrTagParser(texto).Linhas.Single();

    /// <summary>
    /// An empty string still yields one PularLinha line, and &lt;beep&gt; maps to a line feed as
    /// well; a line made only of a command carries no segments.
    /// </summary>
    [Theory]
    [InlineData("<corte>", LinhaTipo.Corte)]
    [InlineData("<br/>", LinhaTipo.PularLinha)]
    [InlineData("<beep>", LinhaTipo.PularLinha)]
    [InlineData("", LinhaTipo.PularLinha)]
    [InlineData("<ce>", LinhaTipo.AlignCenter)]
    public void Linha_so_de_comando_vira_o_comando(string texto, LinhaTipo tipo)
    {
        var linha = Linha(texto);
        Assert.Equal(tipo, linha.Tipo);
        Assert.Empty(linha.Segmentos);
    }

    [Fact]
    public void Corte_marca_o_corte_final_e_comando_junto_de_texto_e_descartado()
    {
        // A <corte> next to text is dropped, leaving a plain text line. A <corte_total> alone on
        // the last line sets TinhaCorteFinal, and without a cut on the last line the flag stays
        // false.
        var p = new AcbrTagParser("<corte>texto\n<corte_total>");
        Assert.Equal(LinhaTipo.Texto, p.Linhas[0].Tipo);
        Assert.Equal([new Segmento(SegTipo.Texto, "texto")], p.Linhas[0].Segmentos);
        Assert.True(p.TinhaCorteFinal);
        Assert.False(new AcbrTagParser("<corte>texto").TinhaCorteFinal);
    }

    [Fact]
    public void Alinhamento_com_texto_e_estilos_viram_segmentos_na_ordem()
    {
        // Style tags become EstiloOn/EstiloOff segments in reading order, and the space between
        // them is its own text segment. The </fb> produces no segment at all.
        var linha = Linha("<ad><n>Total</n> <e>R$ 5</fb>");
        Assert.Equal(LinhaTipo.AlignRight, linha.Tipo);
        Assert.Equal(
            [new(SegTipo.EstiloOn, "n"), new(SegTipo.Texto, "Total"), new(SegTipo.EstiloOff, "n"),
             new(SegTipo.Texto, " "), new(SegTipo.EstiloOn, "e"), new(SegTipo.Texto, "R$ 5")],
            linha.Segmentos);
    }

    [Fact]
    public void Blocos_levam_o_conteudo_e_a_tag()
    {
        // Block content is kept raw, so the <n> inside the QR payload is not parsed. Tag matching
        // ignores case: <EAN13> closed by </ean13> gives tag ean13, and the <fn> after it becomes
        // a Reset segment.
        Assert.Equal([new Segmento(SegTipo.QrCode, "https://x/<n>1", "qrcode")], Linha("<qrcode>https://x/<n>1</qrcode>").Segmentos);
        Assert.Equal([new Segmento(SegTipo.Barcode, "789", "ean13"), new Segmento(SegTipo.Reset, "fn")], Linha("<EAN13>789</ean13><fn>").Segmentos);
    }

    [Fact]
    public void Tags_ignoradas_descartam_o_conteudo_e_texto_solto_fica()
    {
        // The content of <bmp> and <ignorar_tags> is dropped together with the tags, including
        // tags nested inside, and only text after the closing tag remains.
        Assert.Equal([new Segmento(SegTipo.Texto, "resto")], Linha("<bmp>dados</bmp>resto").Segmentos);
        Assert.Equal([new Segmento(SegTipo.Texto, "fim")], Linha("<ignorar_tags><n>x</ignorar_tags>fim").Segmentos);
        // A '<' that never closes into a tag is kept as text, split off as its own segment.
        Assert.Equal([new Segmento(SegTipo.Texto, "a"), new Segmento(SegTipo.Texto, "<b")], Linha("a<b").Segmentos);
    }
}

public class EscPosNetDriverTests
{
    /// <summary>
    /// The port file is created empty first, so the bytes read back hold only what this job wrote.
    /// The optional ajuste runs before the driver is built, so its changes apply to this print.
    /// </summary>
    private static async Task<byte[]> ImprimirAsync(string conteudo, PrintMode modo, Action<ImpressoraDriverConfig>? ajuste = null)
    {
        using var pasta = new PastaTemp();
        File.WriteAllBytes(pasta["p.bin"], []);
        var cfg = new ImpressoraDriverConfig { Porta = "FILE:" + pasta["p.bin"] };
        ajuste?.Invoke(cfg);
        using var driver = new EscPosNetDriver(new ImpressoraConfig { Nome = "P", Config = cfg }, NullLogger<EscPosNetDriver>.Instance);
        var r = await driver.PrintAsync(conteudo, modo, "j");
        Assert.True(r.Success, r.ErrorMessage);
        return File.ReadAllBytes(pasta["p.bin"]);
    }

    /// <summary>
    /// Builds expected bytes: strings are encoded in code page 850, ints and chars become single
    /// bytes, and byte arrays pass through unchanged.
    /// </summary>
    private static byte[] B(params object[] partes) => partes.SelectMany(p => p switch
    {
        string s => Encoding.GetEncoding(850).GetBytes(s),
        int i => [(byte)i],
        char c => [(byte)c],
        _ => (byte[])p
    }).ToArray();

    /// <summary>
    /// Code pages 850 and 860 are not available in .NET without the code pages provider, so it is
    /// registered once before the tests of this class run.
    /// </summary>
    static EscPosNetDriverTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Text mode sends no ESC @ and selects code page byte 2. Each \r\n becomes a single 0x0A, and
    /// the stream ends with the cut GS V 65 4 when CortarPapel keeps its default.
    /// </summary>
    [Fact]
    public async Task Texto_seleciona_a_pagina_de_codigo_imprime_as_linhas_e_corta()
        => Assert.Equal(B(0x1B, 't', 2, "Olá", 0x0A, "b", 0x0A, 0x1D, 'V', 65, 4),
            await ImprimirAsync("Olá\r\nb", PrintMode.Text));

    /// <summary>
    /// PC860 selects code page byte 3 and encodes the text in 860; with CortarPapel false no cut
    /// bytes follow.
    /// </summary>
    [Fact]
    public async Task Texto_na_pagina_860_sem_corte()
        => Assert.Equal(B(0x1B, 't', 3, Encoding.GetEncoding(860).GetBytes("ã"), 0x0A),
            await ImprimirAsync("ã", PrintMode.Text, c => { c.PaginaCodigo = "PC860"; c.CortarPapel = false; }));

    [Fact]
    public async Task Tags_inicializa_antes_da_pagina_de_codigo_e_traduz_estilo_alinhamento_e_corte()
    {
        // Colunas = 4 makes <linha_simples> four dashes. The stream starts with ESC @, then the
        // code page, then a left-align reset. The centered line uses ESC ! 8 for <n>, with ESC ! 0
        // coming after the line feed. The next line returns to the left, and <corte_parcial>
        // becomes GS V 66 4.
        var bytes = await ImprimirAsync("<ce><n>Oi</n>\n<linha_simples>\n<corte_parcial>", PrintMode.Tags, c => c.Colunas = 4);
        Assert.Equal(B(0x1B, '@', 0x1B, 't', 2, 0x1B, 'a', 0,
            0x1B, 'a', 1, 0x1B, '!', 8, "Oi", 0x0A, 0x1B, '!', 0,
            0x1B, 'a', 0, "----", 0x0A,
            0x1D, 'V', 66, 4), bytes);
    }

    [Fact]
    public async Task Tags_qrcode_e_codigo_de_barras_saem_em_comandos_GS_e_a_linha_centrada_seguinte_centra_de_novo()
    {
        // Only presence is checked with IndexOf > 0, since init and alignment bytes come first. In
        // the QR store command, the length byte 5 is the two bytes of "ab" plus three. The CODE128
        // data "{B12" gives the length 4 after GS k 73.
        var bytes = await ImprimirAsync("<ce><qrcode>ab</qrcode>\n<code128>12</code128>\n<ce>fim", PrintMode.Tags, c => c.CortarPapel = false);
        var qr = B(0x1D, '(', 'k', 4, 0, 49, 65, 50, 0, 0x1D, '(', 'k', 3, 0, 49, 67, 4, 0x1D, '(', 'k', 3, 0, 49, 69, 48,
            0x1D, '(', 'k', 5, 0, 49, 80, 48, "ab", 0x1D, '(', 'k', 3, 0, 49, 81, 48);
        var barras = B(0x1D, 'h', 80, 0x1D, 'w', 3, 0x1D, 'H', 2, 0x1D, 'k', 73, 4, "{B12");
        Assert.True(bytes.AsSpan().IndexOf(qr) > 0);
        Assert.True(bytes.AsSpan().IndexOf(barras) > 0);
        // The last line emits ESC a 1 again for its own <ce>.
        Assert.True(bytes.AsSpan().EndsWith(B(0x1B, 'a', 1, "fim", 0x0A)));
    }

    [Fact]
    public async Task Hex_e_escpos_vao_como_bytes()
    {
        // Hex mode reads byte pairs separated by spaces or newlines, in either letter case. EscPos
        // decodes Base64 straight to bytes with no code page mapping, and neither mode adds init
        // or cut bytes.
        Assert.Equal(B(0x1B, '@', 0xFA), await ImprimirAsync("1b 40\nFA", PrintMode.Hex));
        Assert.Equal(B(0xB4, 0x00), await ImprimirAsync(Convert.ToBase64String([0xB4, 0x00]), PrintMode.EscPos));
    }

    [Fact]
    public async Task Hex_invalido_falha_sem_escrever()
    {
        using var pasta = new PastaTemp();
        File.WriteAllBytes(pasta["p.bin"], []);
        // The nested initializer Config = { ... } sets Porta on the Config instance that
        // ImpressoraConfig already holds.
        using var driver = new EscPosNetDriver(new ImpressoraConfig { Nome = "P", Config = { Porta = "FILE:" + pasta["p.bin"] } }, NullLogger<EscPosNetDriver>.Instance);
        // "zz" is not hex, so the job fails, and the still-empty port file shows that nothing was
        // written.
        Assert.False((await driver.PrintAsync("zz", PrintMode.Hex, "j")).Success);
        Assert.Empty(File.ReadAllBytes(pasta["p.bin"]));
    }
}

public class VirtualPrinterDriverTests
{
    [Fact]
    public async Task Grava_um_arquivo_por_job_com_a_extensao_do_modo()
    {
        using var pasta = new PastaTemp();
        using var driver = new VirtualPrinterDriver(
            new ImpressoraConfig { Nome = "V", Driver = "virtual", Config = { OutputPath = pasta["saida"] } }, NullLogger<VirtualPrinterDriver>.Instance);

        // The job id "j/1" reaches the file name as "j_1", after the printer name V.
        Assert.True((await driver.PrintAsync("olá", PrintMode.Tags, "j/1")).Success);
        Assert.True((await driver.PrintAsync(Convert.ToBase64String([1, 2]), PrintMode.EscPos, "j2")).Success);
        Assert.True((await driver.PrintAsync(Convert.ToBase64String("%PDF"u8.ToArray()), PrintMode.Pdf, "j3")).Success);
        // "@@" is not valid Base64, so the PDF job fails and leaves no file, which is why only
        // three files are expected.
        Assert.False((await driver.PrintAsync("@@", PrintMode.Pdf, "j4")).Success);

        // Sorting by name puts the text file of the first job at index 0. It holds a header with
        // the mode and ends with the content as given.
        var arquivos = Directory.GetFiles(pasta["saida"]).OrderBy(f => f).ToList();
        Assert.Equal(3, arquivos.Count);
        Assert.EndsWith("_V_j_1.txt", arquivos[0]);
        Assert.EndsWith("olá", File.ReadAllText(arquivos[0]));
        Assert.Contains("Modo       : Tags", File.ReadAllText(arquivos[0]));
        Assert.Equal([1, 2], File.ReadAllBytes(arquivos.Single(f => f.EndsWith(".bin"))));
        Assert.Equal("%PDF", File.ReadAllText(arquivos.Single(f => f.EndsWith(".pdf"))));
    }
}

public class PaginaTesteTests
{
    [Fact]
    public async Task Teste_numa_porta_que_nao_e_do_spooler_sai_como_cupom_com_as_linhas()
    {
        // This class has no static constructor, so the provider is registered here for code page
        // 850.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var pasta = new PastaTemp();
        File.WriteAllBytes(pasta["p.bin"], []);
        using var driver = new EscPosNetDriver(new ImpressoraConfig { Nome = "P", Config = { Porta = "FILE:" + pasta["p.bin"] } }, NullLogger<EscPosNetDriver>.Instance);

        // PrintMode.Teste on a FILE: port, which is not a spooler port, comes out as a receipt
        // carrying the job's lines.
        Assert.True((await driver.PrintAsync("Conta: Loja\nImpressora: P", PrintMode.Teste, "t")).Success);

        var bytes = File.ReadAllBytes(pasta["p.bin"]);
        // The receipt opens with ESC @ and code page byte 2 and closes with the default cut GS V
        // 65 4, with the title and the given lines in between.
        Assert.Equal(new byte[] { 0x1B, (byte)'@', 0x1B, (byte)'t', 2 }, bytes[..5]);
        var texto = Encoding.GetEncoding(850).GetString(bytes);
        Assert.Contains("RallaTra - Página de teste\n", texto);
        Assert.Contains("\nConta: Loja\nImpressora: P\n", texto);
        Assert.Equal(new byte[] { 0x1D, (byte)'V', 65, 4 }, bytes[^4..]);
    }

    [Theory]
    [InlineData(null, new[] { 210.0, 297.0, 215.9, 279.4 }, PaginaTeste.Tipo.Folha)]
    [InlineData(null, new[] { 210.0, 297.0, 80.0, 3276.0 }, PaginaTeste.Tipo.Cupom)]
    [InlineData("Generic / Text Only", new[] { 215.9, 279.4 }, PaginaTeste.Tipo.Cupom)]
    [InlineData(null, new double[0], PaginaTeste.Tipo.Cupom)]
    public void TipoPara_da_folha_so_quando_todos_os_papeis_sao_folhas(string? driver, double[] medidas, PaginaTeste.Tipo tipo)
    {
        // Chunk(2) pairs the flat list into sizes. {210, 297, 215.9, 279.4} gives two sheet sizes
        // and Folha, while one 80 x 3276 size among them gives Cupom. The driver Generic / Text
        // Only gives Cupom even with a sheet size, and an empty list gives Cupom.
        var tamanhos = medidas.Chunk(2).Select(m => (m[0], m[1])).ToList();
        Assert.Equal(tipo, PaginaTeste.TipoPara("Impressora", driver, tamanhos));
    }

    [Fact]
    public void Folha_e_um_pdf_com_o_indice_apontando_para_cada_objeto()
    {
        // Parentheses and backslashes in the lines are escaped inside the PDF string literals, as
        // the two Contains checks below show, and each line is drawn with the ' operator.
        var pdf = PaginaTeste.Montar(PaginaTeste.Tipo.Folha, ["Conta: (Loja)", "Caminho: C:\\x"]);
        var texto = Encoding.Latin1.GetString(pdf);

        Assert.StartsWith("%PDF-1.4\n", texto);
        Assert.EndsWith("%%EOF\n", texto);
        Assert.Contains(@"(Conta: \(Loja\)) '", texto);
        Assert.Contains(@"(Caminho: C:\\x) '", texto);
        // The number after startxref is the byte offset of the xref table; Latin1 keeps characters
        // and bytes one to one, so it can index the string directly.
        var xref = int.Parse(texto.Split("startxref\n")[1].Split('\n')[0]);
        // Skip(3) passes the xref keyword, the subsection header and the entry for object 0. Each
        // of the next five entries starts with a ten-digit offset.
        var entradas = texto[xref..].Split('\n').Skip(3).Take(5).Select(l => int.Parse(l[..10])).ToList();
        // Each offset must land exactly on the "n 0 obj" header of object n, for n from 1 to 5.
        Assert.Equal(Enumerable.Range(1, 5).Select(n => $"{n} 0 obj"), entradas.Select((o, i) => texto.Substring(o, $"{i + 1} 0 obj".Length)));
    }
}
