/*
 * Parses tagged receipt text into one LinhaToken per input line. The constructor splits the input
 * on newlines and passes each line first to Tokenizar, which scans angle-bracket tags into a flat
 * Tok list using the static tag tables, and then to Classificar. Classificar turns the tokens into
 * a bare line command, a bare alignment line, or a text line made of ordered segments. Block and
 * ignore state live only inside one line, so no tag carries over to the next line. The only state
 * kept across lines is TinhaCorteFinal.
 */
using System.Text;

namespace RallaTra.Client.Printing.EscPos
{
    /// <summary>
    /// For text segments Valor is the text. For style and reset segments Valor holds the tag name.
    /// For QR code and barcode segments Valor is the raw block content and Tag is the opening tag,
    /// such as code128.
    /// </summary>
    public record struct Segmento(SegTipo Tipo, string Valor = "", string Tag = "");

    public class LinhaToken
    {
        public LinhaTipo Tipo { get; init; }
        public List<Segmento> Segmentos { get; init; } = new();
    }

    public class AcbrTagParser
    {
        /// <summary>
        /// Tags that make up a whole line when no text is with them. Several spellings map to one
        /// command, and Ignorado entries become a blank line.
        /// </summary>
        private static readonly Dictionary<string, LinhaTipo> _tagLinhaCmd =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["linha_simples"]  = LinhaTipo.LinhaSimples,
                ["linha_dupla"]    = LinhaTipo.LinhaDupla,
                ["pular_linhas"]   = LinhaTipo.PularLinha,
                ["pular_linha"]    = LinhaTipo.PularLinha,
                ["lf"]             = LinhaTipo.PularLinha,
                ["br"]             = LinhaTipo.PularLinha,
                ["corte"]          = LinhaTipo.Corte,
                ["corte_total"]    = LinhaTipo.CorteTotal,
                ["corte_parcial"]  = LinhaTipo.CorteParcial,
                ["reset"]          = LinhaTipo.Reset,
                ["zera"]           = LinhaTipo.Reset,
                ["logo"]           = LinhaTipo.Ignorado,
                ["abre_gaveta"]    = LinhaTipo.Ignorado,
                ["beep"]           = LinhaTipo.Ignorado,
                ["cr"]             = LinhaTipo.Ignorado,
                ["mp_imprimir"]    = LinhaTipo.Ignorado,
            };

        /// <summary>
        /// Short and long alignment tags. The first one on a line sets that line's alignment.
        /// </summary>
        private static readonly Dictionary<string, LinhaTipo> _tagAlign =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["ae"]       = LinhaTipo.AlignLeft,
                ["ce"]       = LinhaTipo.AlignCenter,
                ["ad"]       = LinhaTipo.AlignRight,
                ["esquerda"] = LinhaTipo.AlignLeft,
                ["centro"]   = LinhaTipo.AlignCenter,
                ["direita"]  = LinhaTipo.AlignRight,
            };

        private static readonly Dictionary<string, string> _estiloOn = new(StringComparer.OrdinalIgnoreCase)
            { ["e"]="e", ["a"]="a", ["n"]="n", ["s"]="s", ["c"]="c", ["i"]="i", ["in"]="in", ["fb"]="fb" };

        /// <summary>
        /// Unlike the opening set, this has no fb entry, so "&lt;/fb&gt;" yields no token and is
        /// dropped.
        /// </summary>
        private static readonly Dictionary<string, string> _estiloOff = new(StringComparer.OrdinalIgnoreCase)
            { ["e"]="e", ["a"]="a", ["n"]="n", ["s"]="s", ["c"]="c", ["i"]="i", ["in"]="in" };

        /// <summary>
        /// Emits a Reset segment whether the tag is written as an opening or a closing tag.
        /// </summary>
        private static readonly HashSet<string> _tagFonteReset = new(StringComparer.OrdinalIgnoreCase) { "fn", "fa" };

        /// <summary>
        /// The text these tags enclose becomes a single QR or barcode segment. Opening and closing
        /// tags must be on the same line, or the content is never emitted.
        /// </summary>
        private static readonly Dictionary<string, SegTipo> _tagBloco = new(StringComparer.OrdinalIgnoreCase)
        {
            ["qrcode"]    = SegTipo.QrCode,
            ["code128"]   = SegTipo.Barcode,
            ["code128a"]  = SegTipo.Barcode,
            ["code128b"]  = SegTipo.Barcode,
            ["code128c"]  = SegTipo.Barcode,
            ["code39"]    = SegTipo.Barcode,
            ["code93"]    = SegTipo.Barcode,
            ["code11"]    = SegTipo.Barcode,
            ["ean8"]      = SegTipo.Barcode,
            ["ean13"]     = SegTipo.Barcode,
            ["upca"]      = SegTipo.Barcode,
            ["upce"]      = SegTipo.Barcode,
            ["codabar"]   = SegTipo.Barcode,
            ["msi"]       = SegTipo.Barcode,
            ["std"]       = SegTipo.Barcode,
            ["inter"]     = SegTipo.Barcode,
        };

        /// <summary>
        /// The whole block is discarded, along with any tags inside it. abre_gaveta is also listed
        /// as a line command, but opening tags are checked against this set first, so
        /// "&lt;abre_gaveta&gt;" starts a discarded block instead.
        /// </summary>
        private static readonly HashSet<string> _tagBlocoIgnorar = new(StringComparer.OrdinalIgnoreCase)
        {
            "bmp", "ignorar_tags",
            "mp", "mp_direcao", "mp_esquerda", "mp_topo", "mp_largura", "mp_altura", "mp_espaco", "mp_pos",
            "logo_imprimir", "logo_kc1", "logo_kc2", "logo_fatorx", "logo_fatory",
            "barra_mostrar", "barra_largura", "barra_altura",
            "qrcode_tipo", "qrcode_largura", "qrcode_error",
            "abre_gaveta",
        };

        public IReadOnlyList<LinhaToken> Linhas { get; }
        /// <summary>
        /// Set whenever any line classifies as Corte, CorteTotal or CorteParcial, and never
        /// cleared.
        /// </summary>
        public bool TinhaCorteFinal { get; private set; }

        public AcbrTagParser(string input)
        {
            // Null input is treated as empty and still yields one PularLinha line. ToList forces
            // every line to be classified here, so TinhaCorteFinal is settled when the constructor
            // returns. TrimEnd handles CRLF input.
            Linhas = (input ?? string.Empty)
                .Split('\n')
                .Select(l => ProcessarLinha(l.TrimEnd('\r')))
                .ToList();
        }

        private record struct Tok(TokTipo Tipo, string Tag = "", string Valor = "");

        private enum TokTipo { Texto, TagLinhaCmd, TagAlign, EstiloOn, EstiloOff, FonteReset, Bloco }

        private LinhaToken ProcessarLinha(string linha)
        {
            // An empty line, including one that held only "\r", becomes a line feed rather than an
            // empty text line.
            if (string.IsNullOrEmpty(linha))
                return new LinhaToken { Tipo = LinhaTipo.PularLinha };

            var tokens = Tokenizar(linha);
            return Classificar(tokens);
        }

        private List<Tok> Tokenizar(string linha)
        {
            var toks = new List<Tok>();
            int i = 0;
            // While set, text and ordinary tags are dropped. It is turned on by "<ignorar_tags>"
            // or by an ignorable block, and turned off by "</ignorar_tags>" or that block's close.
            bool ignorarModo = false;
            // Lowercased name of the block being captured, or empty when none is open. While set,
            // text and tags go into blocoBuf.
            string blocoAtivo = "";
            var blocoBuf = new StringBuilder();

            while (i < linha.Length)
            {
                int lt = linha.IndexOf('<', i);

                if (lt < 0)
                {
                    var t = linha[i..];
                    if (t.Length > 0)
                    {
                        if (blocoAtivo.Length > 0) { blocoBuf.Append(t); break; }
                        if (ignorarModo) break;
                        toks.Add(new Tok(TokTipo.Texto, Valor: t));
                    }
                    break;
                }

                if (lt > i)
                {
                    var txt = linha[i..lt];
                    if (blocoAtivo.Length > 0) blocoBuf.Append(txt);
                    else if (!ignorarModo) toks.Add(new Tok(TokTipo.Texto, Valor: txt));
                }

                // A '<' with no later '>' is kept as literal text. For example, "a < b" gives the
                // text tokens "a " and "< b".
                int gt = linha.IndexOf('>', lt);
                if (gt < 0)
                {
                    var txt = linha[lt..];
                    if (blocoAtivo.Length > 0) { blocoBuf.Append(txt); break; }
                    if (ignorarModo) break;
                    toks.Add(new Tok(TokTipo.Texto, Valor: txt)); break;
                }

                var tagContent = linha[(lt + 1)..gt].Trim();
                // Advancing i before any continue keeps the loop moving, and "<>" is skipped.
                i = gt + 1;
                if (string.IsNullOrEmpty(tagContent)) continue;

                bool isClose = tagContent.StartsWith('/');
                // Slashes are trimmed from both ends, so "<br/>" reads as an opening br.
                string tagName = tagContent.Trim('/').Trim().ToLowerInvariant();

                if (isClose && blocoAtivo == tagName)
                {
                    var conteudo = blocoBuf.ToString(); blocoBuf.Clear();
                    if (!ignorarModo && _tagBloco.TryGetValue(tagName, out _))
                        toks.Add(new Tok(TokTipo.Bloco, Tag: tagName, Valor: conteudo));
                    // Only an ignorable block can be open while ignore mode is on, so its close
                    // ends that mode too and the rest of the line is kept.
                    ignorarModo = false;
                    blocoAtivo = "";
                    continue;
                }

                // Inside a block, any other tag is kept as literal text rebuilt from its trimmed
                // content. For example, "<qrcode>a<b>c</qrcode>" captures "a<b>c".
                if (blocoAtivo.Length > 0) { blocoBuf.Append('<').Append(tagContent).Append('>'); continue; }

                // This is checked before the ignore test so that "</ignorar_tags>" can end ignore
                // mode.
                if (tagName == "ignorar_tags") { ignorarModo = !isClose; continue; }
                if (ignorarModo) continue;

                // A closing block tag with no open block falls through to ClassificarTag, which
                // adds nothing for it.
                if (!isClose)
                {
                    if (_tagBloco.ContainsKey(tagName) || _tagBlocoIgnorar.Contains(tagName))
                    {
                        blocoAtivo = tagName;
                        // Ignorable blocks also switch on ignore mode until the block closes.
                        if (_tagBlocoIgnorar.Contains(tagName)) { ignorarModo = true; continue; }
                        continue;
                    }
                }

                ClassificarTag(toks, tagName, isClose);
            }

            return toks;
        }

        /// <summary>
        /// Line commands, alignments and font resets are matched before the close flag is read, so
        /// "&lt;/corte&gt;" acts like "&lt;corte&gt;". Style tags count only in their listed
        /// direction, and unknown tags add nothing.
        /// </summary>
        private void ClassificarTag(List<Tok> toks, string name, bool isClose)
        {
            if (_tagLinhaCmd.ContainsKey(name)) { toks.Add(new Tok(TokTipo.TagLinhaCmd, Tag: name)); return; }
            if (_tagAlign.ContainsKey(name)) { toks.Add(new Tok(TokTipo.TagAlign, Tag: name)); return; }
            if (_tagFonteReset.Contains(name)) { toks.Add(new Tok(TokTipo.FonteReset, Tag: name)); return; }

            if (isClose)
            {
                if (_estiloOff.ContainsKey(name)) toks.Add(new Tok(TokTipo.EstiloOff, Tag: name));
            }
            else
            {
                if (name == "fb") { toks.Add(new Tok(TokTipo.EstiloOn, Tag: "fb")); return; }
                if (_estiloOn.ContainsKey(name)) toks.Add(new Tok(TokTipo.EstiloOn, Tag: name));
            }
        }

        private LinhaToken Classificar(List<Tok> toks)
        {
            var cmds = toks.Where(t => t.Tipo == TokTipo.TagLinhaCmd).ToList();
            var aligns = toks.Where(t => t.Tipo == TokTipo.TagAlign).ToList();
            var text = toks.Where(t => t.Tipo != TokTipo.TagLinhaCmd).ToList();
            // Only non-empty text or a block counts as content. A line holding only style tags is
            // still a text line if no command is present.
            bool hasText = text.Any(t => (t.Tipo == TokTipo.Texto && !string.IsNullOrEmpty(t.Valor)) || t.Tipo == TokTipo.Bloco);

            if (cmds.Count > 0 && !hasText)
            {
                // The first command wins. "<linha_simples><corte>" yields LinhaSimples and leaves
                // TinhaCorteFinal unset for that line. Once the line has content, all its commands
                // are discarded.
                var tipo = _tagLinhaCmd[cmds[0].Tag];
                if (tipo is LinhaTipo.Corte or LinhaTipo.CorteTotal or LinhaTipo.CorteParcial)
                    TinhaCorteFinal = true;
                return tipo == LinhaTipo.Ignorado ? new LinhaToken { Tipo = LinhaTipo.PularLinha } : new LinhaToken { Tipo = tipo };
            }

            // An alignment-only line such as "<ce>" becomes a standalone entry with no segments.
            if (aligns.Count > 0 && !hasText && cmds.Count == 0)
                return new LinhaToken { Tipo = _tagAlign[aligns[0].Tag] };

            // For example, "<ce><n>Total</n>" gives AlignCenter with the segments EstiloOn n,
            // Texto Total and EstiloOff n. A line left with no tokens, such as "<ignorar_tags>",
            // becomes a Texto line with no segments.
            var linhaAlign = aligns.Count > 0 ? _tagAlign[aligns[0].Tag] : LinhaTipo.Texto;
            var segs = new List<Segmento>();

            foreach (var t in text)
            {
                switch (t.Tipo)
                {
                    case TokTipo.Texto:
                        if (!string.IsNullOrEmpty(t.Valor)) segs.Add(new Segmento(SegTipo.Texto, t.Valor));
                        break;
                    case TokTipo.EstiloOn:
                        segs.Add(new Segmento(SegTipo.EstiloOn, t.Tag));
                        break;
                    case TokTipo.EstiloOff:
                        segs.Add(new Segmento(SegTipo.EstiloOff, t.Tag));
                        break;
                    case TokTipo.FonteReset:
                        segs.Add(new Segmento(SegTipo.Reset, t.Tag));
                        break;
                    case TokTipo.Bloco:
                        if (_tagBloco.TryGetValue(t.Tag, out var st))
                            segs.Add(new Segmento(st, t.Valor, t.Tag));
                        break;
                }
            }

            return new LinhaToken { Tipo = linhaAlign, Segmentos = segs };
        }
    }
}
