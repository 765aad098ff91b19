// Substituto do pacote NuGet ESCPOS_NET (ver Emitters.cs): junta os pedaços de um comando.
namespace ESCPOS_NET.Utilities;

public static class ByteSplicer
{
    public static byte[] Combine(params byte[][] partes) => partes.SelectMany(p => p).ToArray();
}
