/*
 * Picks the printer driver for one configured printer from its Driver string, compared without
 * regard to case.
 */
using Microsoft.Extensions.Logging;
using RallaTra.Client.Config;

namespace RallaTra.Client.Printing
{
    public static class PrinterDriverFactory
    {
        public static IPrinterDriver Criar(ImpressoraConfig imp, ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger(typeof(PrinterDriverFactory));
            // "acbr" is still accepted: it logs a warning and builds the same ESC/POS driver as
            // "escpos". Any other value throws NotSupportedException, so a bad entry fails when
            // the driver is created.
            switch (imp.Driver.ToLowerInvariant())
            {
                case "virtual":
                    return new VirtualPrinterDriver(imp, loggerFactory.CreateLogger<VirtualPrinterDriver>());
                case "acbr":
                    logger.LogWarning(
                        "Impressora {N} usa driver=\"acbr\" (legado). Atualize para driver=\"escpos\" no terminals.json.",
                        imp.Nome);
                    return new EscPos.EscPosNetDriver(imp, loggerFactory.CreateLogger<EscPos.EscPosNetDriver>());
                case "escpos":
                    return new EscPos.EscPosNetDriver(imp, loggerFactory.CreateLogger<EscPos.EscPosNetDriver>());
                default:
                    throw new NotSupportedException(
                        $"Driver '{imp.Driver}' não suportado. Use: escpos, virtual");
            }
        }
    }
}
