/*
 * Mutable settings for one log channel: its name, WPF color, visibility, value range and a
 * calculation flag.
 */
using System.Windows.Media;

namespace ECUFlasher
{
    public class LogChannel
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// Defaults to true, so a new channel starts shown until a caller hides it.
        /// </summary>
        public bool Visible { get; set; } = true;
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsCalc { get; set; }
    }
}
