/*
 * Maps trouble code numbers to short English descriptions, for showing the codes that
 * ReadDiagnosticTroubleCodesOperation reads; only the listed codes have a text.
 */
using System.Collections.Generic;

namespace Communication
{
    /// <summary>
    /// Plain texts of common generic P-codes, keyed by the code's number (P0171 is 0x0171).
    /// </summary>
    public static class KWP2000VAGDTCDictionary
    {
        /// <summary>
        /// The key is the two code bytes as read, high byte first: the answer bytes 0x03 0x01 form
        /// DTC 0x0301 and find "Misfire in cylinder 1". The indexer throws KeyNotFoundException for
        /// any unlisted code, so look up with TryGetValue or ContainsKey and fall back to the bare
        /// number. Keys must stay unique, because the initializer calls Add and a duplicate would
        /// throw when the class is first used.
        /// </summary>
        public static readonly Dictionary<ushort, string> DTCStrings = new Dictionary<ushort, string>
        {
            { 0x0101, "Air mass meter reading implausible" },
            { 0x0102, "Air mass meter signal too low" },
            { 0x0103, "Air mass meter signal too high" },
            { 0x0106, "Manifold pressure sensor reading implausible" },
            { 0x0112, "Intake air temperature sensor signal too low" },
            { 0x0113, "Intake air temperature sensor signal too high" },
            { 0x0117, "Coolant temperature sensor signal too low" },
            { 0x0118, "Coolant temperature sensor signal too high" },
            { 0x0121, "Throttle position sensor reading implausible" },
            { 0x0130, "Oxygen sensor before catalyst (bank 1) circuit fault" },
            { 0x0135, "Oxygen sensor heater before catalyst (bank 1) fault" },
            { 0x0141, "Oxygen sensor heater after catalyst (bank 1) fault" },
            { 0x0171, "Mixture too lean (bank 1)" },
            { 0x0172, "Mixture too rich (bank 1)" },
            { 0x0234, "Boost pressure too high" },
            { 0x0299, "Boost pressure too low" },
            { 0x0300, "Misfire in several cylinders" },
            { 0x0301, "Misfire in cylinder 1" },
            { 0x0302, "Misfire in cylinder 2" },
            { 0x0303, "Misfire in cylinder 3" },
            { 0x0304, "Misfire in cylinder 4" },
            { 0x0325, "Knock sensor 1 circuit fault" },
            { 0x0335, "Crankshaft position sensor circuit fault" },
            { 0x0340, "Camshaft position sensor circuit fault" },
            { 0x0420, "Catalyst efficiency too low (bank 1)" },
            { 0x0441, "Evaporative emission purge flow wrong" },
            { 0x0505, "Idle speed control fault" },
            { 0x0562, "Supply voltage too low" },
            { 0x0563, "Supply voltage too high" },
        };
    }
}
