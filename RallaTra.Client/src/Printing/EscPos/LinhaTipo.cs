/*
 * Kinds of line an ESC/POS print job can contain.
 */
namespace RallaTra.Client.Printing.EscPos;

public enum LinhaTipo { Texto, AlignCenter, AlignLeft, AlignRight, LinhaSimples, LinhaDupla, PularLinha, Corte, CorteTotal, CorteParcial, Reset, Ignorado }
