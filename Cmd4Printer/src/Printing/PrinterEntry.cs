using System;

namespace Cmd4Printer.Printing
{
    public sealed class PrinterEntry
    {
        public string Name, Port, Driver, Share, Server;
        public bool IsDefault, IsNetwork, IsOffline;
        public uint Status, Attributes;
        public int Jobs;

        /// <summary>Ports that open a picker dialog on manual install — a command line target must never
        /// become one (it would hang the run and write nothing).</summary>
        public bool IsPromptPort => string.Equals(Port, "PORTPROMPT:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only one state is shown, in priority order: offline, paused, jam, paper out, error.
        /// Other status bits show as "online".
        /// </summary>
        public string StatusText =>
            IsOffline ? "offline"
            : (Status & 0x1) != 0 ? "paused"      // PRINTER_STATUS_PAUSED
            : (Status & 0x8) != 0 ? "paper jam"   // PRINTER_STATUS_PAPER_JAM
            : (Status & 0x10) != 0 ? "paper out"  // PRINTER_STATUS_PAPER_OUT
            : (Status & 0x2) != 0 ? "error"       // PRINTER_STATUS_ERROR
            : "online";

        // paused | error | paper jam | paper out | offline | not available
        public bool IsReady => !IsOffline && (Status & 0x109B) == 0;
    }

    public sealed class TrayEntry { public int Id; public string Name; }
    public sealed class PaperEntry { public int Id; public string Name; public int Width, Height; }
}
