using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared;

namespace Communication
{
    public enum KWP2000AddressMode
    {
        Physical,
        Functional
    }

    /// <summary>
    /// KWP2000 over the K-line at 10400 baud: connects by 5-baud or fast init, keeps the link up
    /// with TesterPresent and sends the requests of the operations. KWP1281 measuring sessions use
    /// the same line (KWP2000Interface.KWP1281.cs).
    /// </summary>
    public partial class KWP2000Interface : CommunicationInterface
    {
        const int BaudRate = 10400;
        const byte TesterAddress = 0xF1;
        // Times in ms, as the K-line needs them.
        const int IdleBeforeInit = 300, FiveBaudBitTime = 200, FastInitPulse = 25, KeyByteComplementDelay = 30;
        const int KeyByteTimeout = 500, ByteTimeout = 100, AnswerTimeout = 1000, PendingAnswerTimeout = 5000;
        const int MinRequestGap = 55, TesterPresentInterval = 2000;

        readonly KLinePort _port;
        // Held by whoever uses the line: the link thread, a request or a KWP1281 session.
        readonly object _portLock = new object();
        readonly object _statusLock = new object();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        Thread _linkThread;
        volatile bool _stopLink;
        KWP2000AddressMode _addressMode;
        byte _address;
        double _lastAnswerTime;

        public KWP2000Interface(KLinePort port)
        {
            _port = port;
        }

        /// <summary>
        /// Starts connecting by 5-baud init on a thread; false when a link is already up or pending.
        /// </summary>
        public bool ConnectToECUSlowInit(byte address)
        {
            return StartConnect(KWP2000AddressMode.Physical, address, () => SlowInit(address));
        }

        public bool ConnectToECUFastInit(KWP2000AddressMode addressMode, byte address)
        {
            return StartConnect(addressMode, address, FastInit);
        }

        /// <summary>
        /// Ends the link (StopCommunication when connected) and closes the port. The status is
        /// CommunicationTerminated while the line idles before a new init, then Disconnected.
        /// </summary>
        public void ForceStopCommunication()
        {
            _stopLink = true;
            _linkThread?.Join();
            lock (_portLock)
            {
                if (ConnectionStatus == ConnectionStatusType.Connected)
                {
                    ConnectionStatus = ConnectionStatusType.DisconnectionPending;
                    SendRequest(0x82);
                }
                _port.Close();
                ConnectionStatus = ConnectionStatusType.CommunicationTerminated;
            }
            Task.Delay(IdleBeforeInit).ContinueWith(_ =>
            {
                lock (_statusLock)
                {
                    if (ConnectionStatus == ConnectionStatusType.CommunicationTerminated)
                        ConnectionStatus = ConnectionStatusType.Disconnected;
                }
            });
        }

        /// <summary>
        /// Sends one request and returns the ECU's answer data: positive (SID + 0x40 first) or
        /// negative ([0x7F][SID][code]); null when the exchange failed. "Still working" answers
        /// (code 0x78) are read past.
        /// </summary>
        public byte[] SendRequest(params byte[] data)
        {
            lock (_portLock)
            {
                SleepUntil(_clock, _lastAnswerTime + MinRequestGap);
                var message = new List<byte> { (byte)((_addressMode == KWP2000AddressMode.Physical ? 0x80 : 0xC0) + data.Length), _address, TesterAddress };
                message.AddRange(data);
                message.Add(Checksum(message));
                foreach (byte b in message)
                {
                    if (!WriteByteWithEcho(b))
                        return null;
                }
                byte[] answer = ReadMessage(AnswerTimeout);
                while (answer != null && answer.Length == 3 && answer[0] == 0x7F && answer[2] == 0x78)
                    answer = ReadMessage(PendingAnswerTimeout);
                return answer;
            }
        }

        bool StartConnect(KWP2000AddressMode addressMode, byte address, Func<bool> init)
        {
            lock (_statusLock)
            {
                if (ConnectionStatus != ConnectionStatusType.Disconnected && ConnectionStatus != ConnectionStatusType.CommunicationTerminated)
                    return false;
                ConnectionStatus = ConnectionStatusType.ConnectionPending;
            }
            _addressMode = addressMode;
            _address = address;
            _stopLink = false;
            _linkThread = new Thread(() => RunLink(init)) { IsBackground = true, Name = "KWP2000-Link" };
            _linkThread.Start();
            return true;
        }

        // Connects, then sends TesterPresent whenever the link has been idle for a while, until
        // the link is stopped or lost.
        void RunLink(Func<bool> init)
        {
            lock (_portLock)
            {
                bool connected;
                try
                {
                    _port.Open(BaudRate);
                    connected = init();
                }
                catch (Exception ex)
                {
                    DisplayStatusMessage("KWP2000 connect failed: " + ex.Message, StatusMessageType.Log);
                    connected = false;
                }
                if (!connected)
                {
                    _port.Close();
                    ConnectionStatus = ConnectionStatusType.Disconnected;
                    return;
                }
                ConnectionStatus = ConnectionStatusType.Connected;
            }
            while (!_stopLink)
            {
                Thread.Sleep(50);
                lock (_portLock)
                {
                    if (_stopLink || _clock.ElapsedMilliseconds - _lastAnswerTime < TesterPresentInterval)
                        continue;
                    byte[] answer = SendRequest(0x3E, 0x01);
                    if (answer != null && answer[0] == 0x7E)
                        continue;
                    DisplayStatusMessage("KWP2000 link lost: no answer to TesterPresent.", StatusMessageType.Log);
                    _port.Close();
                    ConnectionStatus = ConnectionStatusType.Disconnected;
                    return;
                }
            }
        }

        bool SlowInit(byte address)
        {
            byte[] keyBytes = FiveBaudInit(address);
            // The ECU confirms with its address inverted.
            if (keyBytes == null || _port.ReadByte(KeyByteTimeout) != 0xFF - address)
            {
                DisplayStatusMessage("KWP2000: no answer to the 5-baud init at 0x" + address.ToString("X2"), StatusMessageType.Log);
                return false;
            }
            _lastAnswerTime = _clock.Elapsed.TotalMilliseconds;
            return true;
        }

        // Idle, low 25 ms, high 25 ms, then StartCommunication.
        bool FastInit()
        {
            var clock = Stopwatch.StartNew();
            _port.SetBreak(false);
            SleepUntil(clock, IdleBeforeInit);
            _port.SetBreak(true);
            SleepUntil(clock, IdleBeforeInit + FastInitPulse);
            _port.SetBreak(false);
            SleepUntil(clock, IdleBeforeInit + 2 * FastInitPulse);
            _port.DiscardInput();
            byte[] answer = SendRequest(0x81);
            return answer != null && answer[0] == 0xC1;
        }

        /// <summary>
        /// Sends the address as one character at 5 baud by break timing (start bit low, data bits
        /// least significant first with 1 high, stop bit high), reads 0x55 and the key bytes at
        /// 10400 baud and answers with the complement of key byte 2. Returns the key bytes, or null
        /// when the ECU did not answer.
        /// </summary>
        byte[] FiveBaudInit(byte address)
        {
            var clock = Stopwatch.StartNew();
            _port.SetBreak(false);
            for (int bit = -1; bit <= 8; bit++)
            {
                SleepUntil(clock, IdleBeforeInit + (bit + 1) * FiveBaudBitTime);
                _port.SetBreak(bit == -1 || (bit < 8 && ((address >> bit) & 1) == 0));
            }
            SleepUntil(clock, IdleBeforeInit + 10 * FiveBaudBitTime);
            _port.DiscardInput();
            if (_port.ReadByte(KeyByteTimeout) != 0x55)
                return null;
            int keyByte1 = _port.ReadByte(ByteTimeout), keyByte2 = _port.ReadByte(ByteTimeout);
            if (keyByte1 < 0 || keyByte2 < 0)
                return null;
            Thread.Sleep(KeyByteComplementDelay);
            if (!WriteByteWithEcho((byte)(0xFF - keyByte2)))
                return null;
            return new[] { (byte)keyByte1, (byte)keyByte2 };
        }

        // Reads [format][target][source][data][checksum] and returns the data, or null.
        byte[] ReadMessage(int timeout)
        {
            int format = _port.ReadByte(timeout);
            if (format < 0)
            {
                DisplayStatusMessage("KWP2000: no answer from the ECU.", StatusMessageType.Log);
                return null;
            }
            int dataLength = format & 0x3F;
            var message = new List<byte> { (byte)format };
            for (int i = (format & 0xC0) != 0 ? -2 : 0; i <= dataLength; i++)
            {
                int b = _port.ReadByte(ByteTimeout);
                if (b < 0)
                {
                    DisplayStatusMessage("KWP2000: answer incomplete.", StatusMessageType.Log);
                    return null;
                }
                message.Add((byte)b);
            }
            _lastAnswerTime = _clock.Elapsed.TotalMilliseconds;
            if (Checksum(message.Take(message.Count - 1)) != message[^1])
            {
                DisplayStatusMessage("KWP2000: answer checksum wrong.", StatusMessageType.Log);
                return null;
            }
            return message.GetRange(message.Count - 1 - dataLength, dataLength).ToArray();
        }

        // Writes one byte and reads back its echo from the single-wire line.
        bool WriteByteWithEcho(byte value)
        {
            try
            {
                _port.WriteByte(value);
            }
            catch (Exception ex)
            {
                DisplayStatusMessage("Failed to write byte 0x" + value.ToString("X2") + ": " + ex.Message, StatusMessageType.Log);
                return false;
            }
            int echo = _port.ReadByte(ByteTimeout);
            if (echo == value)
                return true;
            DisplayStatusMessage("Wrong byte echo: wrote 0x" + value.ToString("X2") + ", read " + (echo < 0 ? "nothing" : "0x" + echo.ToString("X2")), StatusMessageType.Log);
            return false;
        }

        static byte Checksum(IEnumerable<byte> bytes)
        {
            return (byte)bytes.Sum(b => (int)b);
        }

        static void SleepUntil(Stopwatch clock, double milliseconds)
        {
            double wait = milliseconds - clock.Elapsed.TotalMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)Math.Ceiling(wait));
        }
    }
}
