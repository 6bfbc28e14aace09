/*
 * Turns the data bytes of a KWP1281 group answer into up to four labelled, scaled values: Parse
 * splits the bytes into triples and ParseField picks a formula by each triple's type byte.
 */
namespace Communication
{
    public class MeasuringBlockField
    {
        public string Label { get; set; }
        public double ScaledValue { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>
    /// One KWP1281 measuring block: four values of three bytes each (formula type, a, b).
    /// </summary>
    public class MeasuringBlockResult
    {
        public byte BlockNumber { get; set; }

        /// <summary>
        /// Always four; a field is null where its three bytes are missing.
        /// </summary>
        public MeasuringBlockField[] Fields { get; set; }

        public static MeasuringBlockResult Parse(byte blockNumber, byte[] data)
        {
            var fields = new MeasuringBlockField[4];
            // Stops after four fields or when fewer than three bytes remain: seven bytes fill
            // fields 0 and 1 and leave 2 and 3 null, empty data leaves all four null, and bytes
            // past the twelfth are ignored.
            for (int i = 0; i < fields.Length && i * 3 + 2 < data.Length; i++)
                fields[i] = ParseField(data[i * 3], data[i * 3 + 1], data[i * 3 + 2]);
            return new MeasuringBlockResult { BlockNumber = blockNumber, Fields = fields };
        }

        /// <summary>
        /// The bytes a and b arrive widened to double. Type 1 with a=50, b=100 gives 0.2*50*100 =
        /// 1000 /min, and type 5 with a=10, b=120 gives 0.1*10*20 = 20 °C. An unlisted type keeps
        /// the raw product a*b under the label "Type N".
        /// </summary>
        static MeasuringBlockField ParseField(byte type, double a, double b)
        {
            (string label, double value, string unit) = type switch
            {
                1 => ("Engine speed", 0.2 * a * b, "/min"),
                2 => ("Percentage", 0.002 * a * b, "%"),
                3 => ("Angle", 0.002 * a * b, "°"),
                4 => ("Ignition angle", System.Math.Abs(b - 127) * 0.01 * a, "°"),
                5 => ("Temperature", 0.1 * a * (b - 100), "°C"),
                6 => ("Voltage", 0.001 * a * b, "V"),
                7 => ("Vehicle speed", 0.01 * a * b, "km/h"),
                8 => ("Value", 0.1 * a * b, ""),
                14 => ("Pressure", 0.005 * a * b, "bar"),
                15 => ("Time", 0.01 * a * b, "ms"),
                18 => ("Absolute pressure", 0.04 * a * b, "mbar"),
                21 => ("Voltage", 0.001 * a * b, "V"),
                22 => ("Time", 0.001 * a * b, "ms"),
                23 => ("Duty cycle", a * b / 256, "%"),
                _ => ("Type " + type, a * b, "")
            };
            return new MeasuringBlockField { Label = label, ScaledValue = value, Unit = unit };
        }
    }
}
