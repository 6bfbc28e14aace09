using System;
using System.IO.Ports;
using System.Linq;

namespace Communication
{
    /// <summary>
    /// The K-line cable: the one class that touches the serial port. Every byte written also
    /// arrives at the own receiver (the echo), because the line is a single wire.
    /// </summary>
    public class KLinePort
    {
        SerialPort _serialPort;

        /// <summary>
        /// Opens the first port the system lists, in name order, at 8N1.
        /// </summary>
        public virtual void Open(int baudRate)
        {
            string name = SerialPort.GetPortNames().OrderBy(n => n).FirstOrDefault()
                ?? throw new InvalidOperationException("No serial port found.");
            _serialPort = new SerialPort(name, baudRate, Parity.None, 8, StopBits.One);
            _serialPort.Open();
        }

        public virtual void Close()
        {
            _serialPort?.Close();
            _serialPort = null;
        }

        /// <summary>
        /// True pulls the line low (break), false leaves it idle high.
        /// </summary>
        public virtual void SetBreak(bool on)
        {
            _serialPort.BreakState = on;
        }

        public virtual void WriteByte(byte value)
        {
            _serialPort.Write(new[] { value }, 0, 1);
        }

        /// <summary>
        /// Returns the byte read, or -1 when none came within the timeout.
        /// </summary>
        public virtual int ReadByte(int timeoutMs)
        {
            _serialPort.ReadTimeout = timeoutMs;
            try { return _serialPort.ReadByte(); }
            catch (TimeoutException) { return -1; }
        }

        public virtual void DiscardInput()
        {
            _serialPort.DiscardInBuffer();
        }
    }
}
