/*
 * Declares P/Invoke bindings into the native EasyInner.dll for an iNNER online device with a
 * turnstile: opening the connection, the clock, online/offline switching, reader and keypad setup,
 * receiving online events, releasing the turnstile, beeps and the access list. Each method is a
 * static extern with no managed body, so checking arguments and ordering calls is left to the
 * caller and to the native library. Every binding except FecharPortaComunicacao returns a byte
 * status that callers can compare against Ok.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RallaTra.Client.Catracas;

/// Subconjunto de API4_EasyInner (EasyInner.dll) necessário para um aparelho iNNER online + catraca.
internal static class EasyInner
{
    /// <summary>
    /// The runtime resolves this library on the first call to any binding, so a missing DLL shows
    /// up as a DllNotFoundException at that call, not when the class loads.
    /// </summary>
    private const string Dll = "EasyInner.dll";
    private const CallingConvention Cc = CallingConvention.Winapi;
    /// <summary>
    /// Byte status value that results are compared against; it is zero.
    /// </summary>
    public const byte Ok = 0;

    [DllImport(Dll)] public static extern byte DefinirTipoConexao(byte tipo);
    [DllImport(Dll)] public static extern byte AbrirPortaComunicacao(int porta);
    [DllImport(Dll)] public static extern void FecharPortaComunicacao();

    /// <summary>
    /// The native side writes the device clock into the ref bytes. The year travels as a single
    /// byte, so it cannot exceed 255.
    /// </summary>
    [DllImport(Dll)] public static extern byte ReceberRelogio(int inner, ref byte dia, ref byte mes, ref byte ano, ref byte hora, ref byte minuto, ref byte segundo);
    /// <summary>
    /// Uses the same one-byte-per-field packing as ReceberRelogio, so the caller must split the
    /// date and time into these ranges.
    /// </summary>
    [DllImport(Dll)] public static extern byte EnviarRelogio(int inner, byte dia, byte mes, byte ano, byte hora, byte minuto, byte segundo);

    [DllImport(Dll)] public static extern byte HabilitarMudancaOnLineOffLine(byte habilita, byte tempo);
    [DllImport(Dll)] public static extern byte DefinirConfiguracaoTecladoOnLine(byte digitos, byte ecoDisplay, byte tempo, byte posicaoCursor);
    [DllImport(Dll)] public static extern byte DefinirEntradasMudancaOnLine(byte entrada);
    [DllImport(Dll)] public static extern byte DefinirEntradasMudancaOffLine(byte teclado, byte leitor1, byte leitor2, byte catraca);
    /// <summary>
    /// LPStr sends the message as a null-terminated ANSI string, so characters outside the system
    /// code page may not arrive as written.
    /// </summary>
    [DllImport(Dll)] public static extern byte DefinirMensagemPadraoMudancaOffLine(byte exibirData, [MarshalAs(UnmanagedType.LPStr)] string mensagem);
    [DllImport(Dll)] public static extern byte DefinirMensagemPadraoMudancaOnLine(byte exibirData, [MarshalAs(UnmanagedType.LPStr)] string mensagem);
    /// <summary>
    /// In this group, only this call takes a device number. The Definir calls above take none.
    /// </summary>
    [DllImport(Dll)] public static extern byte EnviarConfiguracoesMudancaAutomaticaOnLineOffLine(int inner);

    /// <summary>
    /// The Definir and Configurar calls from here to ReceberDataHoraDadosOnLine take no device
    /// number. Targeting a specific device happens only in the calls that take inner.
    /// </summary>
    [DllImport(Dll)] public static extern byte DefinirPadraoCartao(byte padrao);
    [DllImport(Dll)] public static extern byte ConfigurarInnerOnLine();
    [DllImport(Dll)] public static extern byte ConfigurarAcionamento1(byte funcao, byte tempo);
    [DllImport(Dll)] public static extern byte ConfigurarAcionamento2(byte funcao, byte tempo);
    [DllImport(Dll)] public static extern byte ConfigurarLeitor1(byte operacao);
    [DllImport(Dll)] public static extern byte ConfigurarLeitor2(byte operacao);
    [DllImport(Dll)] public static extern byte ConfigurarTipoLeitor(byte tipo);
    [DllImport(Dll)] public static extern byte DefinirQuantidadeDigitosCartao(byte quantidade);
    [DllImport(Dll)] public static extern byte InserirQuantidadeDigitoVariavel(byte digito);
    [DllImport(Dll)] public static extern byte HabilitarTeclado(byte habilita, byte ecoar);
    [DllImport(Dll)] public static extern byte RegistrarAcessoNegado(byte tipoRegistro);
    [DllImport(Dll)] public static extern byte DefinirFuncaoDefaultLeitoresProximidade(byte funcao);
    [DllImport(Dll)] public static extern byte ReceberDataHoraDadosOnLine(byte recebe);

    [DllImport(Dll)] public static extern byte DefinirTipoListaAcesso(byte tipo);
    /// <summary>
    /// Takes the device number, unlike the configuration setters before it.
    /// </summary>
    [DllImport(Dll)] public static extern byte EnviarConfiguracoes(int inner);
    [DllImport(Dll)] public static extern byte EnviarFormasEntradasOnLine(int inner, byte qtdeDigitosTeclado, byte ecoTeclado, byte formaEntrada, byte tempoTeclado, byte posicaoCursorTeclado);
    [DllImport(Dll)] public static extern byte EnviarMensagemPadraoOnLine(int inner, byte exibirData, [MarshalAs(UnmanagedType.LPStr)] string mensagem);
    /// <summary>
    /// The native code writes the card text into the StringBuilder's buffer, so the caller must
    /// give it enough Capacity first. Origin, complement and the timestamp bytes come back through
    /// the ref arguments.
    /// </summary>
    [DllImport(Dll)] public static extern byte ReceberDadosOnLine(int inner, ref byte origem, ref byte complemento, StringBuilder cartao, ref byte dia, ref byte mes, ref byte ano, ref byte hora, ref byte minuto, ref byte segundo);
    /// <summary>
    /// Has the same signature as ReceberDadosOnLine, so the same buffer and ref rules apply.
    /// </summary>
    [DllImport(Dll)] public static extern byte ReceberDadosOnLine_ComLetras(int inner, ref byte origem, ref byte complemento, StringBuilder cartao, ref byte dia, ref byte mes, ref byte ano, ref byte hora, ref byte minuto, ref byte segundo);

    [DllImport(Dll)] public static extern byte PingOnLine(int inner);
    [DllImport(Dll)] public static extern byte LiberarCatracaEntrada(int inner);
    [DllImport(Dll)] public static extern byte LiberarCatracaSaida(int inner);
    [DllImport(Dll)] public static extern byte LiberarCatracaDoisSentidos(int inner);
    [DllImport(Dll)] public static extern byte AcionarBipCurto(int inner);
    [DllImport(Dll)] public static extern byte AcionarBipLongo(int inner);

    /// <summary>
    /// Without MarshalAs this string uses the DllImport default ANSI marshaling. There is no device
    /// number here; only EnviarListaAcesso takes one.
    /// </summary>
    [DllImport(Dll)] public static extern byte InserirUsuarioListaAcesso(string cartao, byte horario);
    [DllImport(Dll)] public static extern byte EnviarListaAcesso(int inner);
}
