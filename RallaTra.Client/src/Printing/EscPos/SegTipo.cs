/*
 * Kinds of segment inside an ESC/POS line.
 */
namespace RallaTra.Client.Printing.EscPos;

public enum SegTipo { Texto, EstiloOn, EstiloOff, Reset, QrCode, Barcode }
