// Stand-in for the parts of System.IO.Ports.SerialPort that Mono lacks or does otherwise
// (compiled in only off Windows). Inside namespace Valralio it is found before the
// System.IO.Ports import, so USB_Comms.cs uses it unchanged.
using System;
using System.Linq;

namespace Valralio
{
    /// <summary>
    /// Members are hidden with new, so a base-typed reference still runs the base members.
    /// </summary>
    internal class SerialPort : System.IO.Ports.SerialPort
    {
        public SerialPort() { }

        public SerialPort(string portName, int baudRate) : base(portName, baudRate) { }

        // Mono's setter throws NotImplementedException; it only matters for DataReceived, which nothing uses.
        public new int ReceivedBytesThreshold { get; set; } = 1;

        // Mono blocks (or times out) when nothing has arrived; .NET returns "".
        public new string ReadExisting()
        {
            return BytesToRead == 0 ? "" : base.ReadExisting();
        }

        // /dev/ttyS* is the machine's console here: it is never listed.
        public static new string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames().Where(p => !p.StartsWith("/dev/ttyS", StringComparison.Ordinal)).ToArray();
        }
    }
}
