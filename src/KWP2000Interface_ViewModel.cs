/*
 * Plain settable defaults for connecting: slow init, physical addressing, address 0x11 and one
 * baud rate; nothing here checks them.
 */
using System.Collections.Generic;
using Communication;

namespace ECUFlasher
{
    /// <summary>
    /// How the Diagnostics panel connects to the ECU over KWP2000.
    /// </summary>
    public class KWP2000Interface_ViewModel
    {
        public enum ConnectionMethod
        {
            SlowInit,
            FastInit
        }

        public ConnectionMethod DesiredConnectionMethod { get; set; } = ConnectionMethod.SlowInit;
        public KWP2000AddressMode ConnectAddressMode { get; set; } = KWP2000AddressMode.Physical;
        public byte ConnectAddress { get; set; } = 0x11;
        /// <summary>
        /// 10400 is the only rate KWP2000Interface opens the port at.
        /// </summary>
        public List<uint> DesiredBaudRates { get; set; } = new List<uint> { 10400 };
    }
}
