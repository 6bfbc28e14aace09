using System;
using System.Collections.Generic;
using System.Text;
using Shared;

namespace Communication
{
    /// <summary>
    /// KWP1281 measuring block sessions at address 0x01. A block is
    /// [length][counter][title][data...][0x03]; the receiver answers each byte but the end with
    /// its complement, and the sides take turns, one block each.
    /// </summary>
    public partial class KWP2000Interface
    {
        const byte KWP1281Address = 0x01, BlockEnd = 0x03;
        const byte TitleEnd = 0x06, TitleAck = 0x09, TitleGroupRead = 0x29, TitleGroupAnswer = 0xE7, TitleIdentification = 0xF6;
        const int KWP1281ByteTimeout = 500;

        byte _blockCounter;

        /// <summary>
        /// Opens one session and reads, pass after pass, every group that blocks() returns,
        /// handing each group's data to onBlockData; keepGoing() decides after each pass. Ends the
        /// session, closes the port and returns whether any group gave data.
        /// </summary>
        public bool RunKWP1281MeasuringSession(Func<byte[]> blocks, Func<bool> keepGoing, Action<byte, byte[]> onBlockData)
        {
            lock (_portLock)
            {
                bool gotData = false;
                try
                {
                    _port.Open(BaudRate);
                    if (!OpenKWP1281Session())
                        return false;
                    do
                    {
                        byte[] pass = blocks();
                        // With nothing to ask, an ACK exchange keeps the session up.
                        if (pass.Length == 0 && ExchangeKWP1281Block(TitleAck) == null)
                            return gotData;
                        foreach (byte block in pass)
                        {
                            TraceMessage("KWP1281: asking for group " + block);
                            byte[] answer = ExchangeKWP1281Block(TitleGroupRead, block);
                            if (answer == null)
                                return gotData;
                            if (answer[0] != TitleGroupAnswer)
                            {
                                TraceMessage("KWP1281: group " + block + " not available (title 0x" + answer[0].ToString("X2") + ")");
                                continue;
                            }
                            TraceMessage("KWP1281: group " + block + " answered with " + (answer.Length - 1) + " bytes");
                            gotData = true;
                            onBlockData(block, answer[1..]);
                        }
                    }
                    while (keepGoing());
                    TraceMessage("KWP1281: ending the session");
                    SendKWP1281Block(TitleEnd);
                    return gotData;
                }
                finally
                {
                    _port.Close();
                }
            }
        }

        /// <summary>
        /// Reads each group in a session of its own; the data is null where the ECU gave none.
        /// </summary>
        public List<Tuple<byte, byte[]>> ReadMeasuringBlocksKWP1281(byte[] blocks)
        {
            var results = new List<Tuple<byte, byte[]>>();
            foreach (byte block in blocks)
            {
                byte[] data = null;
                RunKWP1281MeasuringSession(() => new[] { block }, () => false, (number, blockData) => data = blockData);
                results.Add(Tuple.Create(block, data));
            }
            return results;
        }

        // 5-baud init, then the ECU's identification blocks, each answered with ACK, until the
        // ECU's own ACK hands the turn to the tester.
        bool OpenKWP1281Session()
        {
            TraceMessage("KWP1281: 5-baud init at address 0x01");
            byte[] keyBytes = FiveBaudInit(KWP1281Address);
            if (keyBytes == null)
            {
                TraceMessage("KWP1281: no answer to the init");
                return false;
            }
            TraceMessage("KWP1281: key bytes 0x" + keyBytes[0].ToString("X2") + " 0x" + keyBytes[1].ToString("X2"));
            for (byte[] block = ReceiveKWP1281Block(); block != null; block = ExchangeKWP1281Block(TitleAck))
            {
                if (block[0] == TitleAck)
                    return true;
                if (block[0] == TitleIdentification)
                    TraceMessage("KWP1281: identification \"" + Encoding.ASCII.GetString(block, 1, block.Length - 1).Trim() + "\"");
            }
            return false;
        }

        byte[] ExchangeKWP1281Block(byte title, params byte[] data)
        {
            return SendKWP1281Block(title, data) ? ReceiveKWP1281Block() : null;
        }

        bool SendKWP1281Block(byte title, params byte[] data)
        {
            var block = new List<byte> { (byte)(data.Length + 3), ++_blockCounter, title };
            block.AddRange(data);
            foreach (byte b in block)
            {
                if (!WriteByteWithEcho(b))
                    return false;
                int complement = _port.ReadByte(KWP1281ByteTimeout);
                if (complement != 0xFF - b)
                {
                    DisplayStatusMessage("KWP1281: wrong byte complement for 0x" + b.ToString("X2") + ": read " + (complement < 0 ? "nothing" : "0x" + complement.ToString("X2")), StatusMessageType.Log);
                    return false;
                }
            }
            return WriteByteWithEcho(BlockEnd);
        }

        // Returns the block's title and data, or null.
        byte[] ReceiveKWP1281Block()
        {
            int length = ReadByteWithComplement();
            int counter = length < 3 ? -1 : ReadByteWithComplement();
            if (counter < 0)
                return null;
            _blockCounter = (byte)counter;
            var content = new byte[length - 2];
            for (int i = 0; i < content.Length; i++)
            {
                int b = ReadByteWithComplement();
                if (b < 0)
                    return null;
                content[i] = (byte)b;
            }
            if (_port.ReadByte(KWP1281ByteTimeout) != BlockEnd)
            {
                TraceMessage("KWP1281: block end missing");
                return null;
            }
            return content;
        }

        int ReadByteWithComplement()
        {
            int b = _port.ReadByte(KWP1281ByteTimeout);
            if (b < 0)
                TraceMessage("KWP1281: no byte from the ECU");
            return b >= 0 && WriteByteWithEcho((byte)(0xFF - b)) ? b : -1;
        }

        void TraceMessage(string message)
        {
            DisplayStatusMessage(message, StatusMessageType.Trace);
        }
    }
}
