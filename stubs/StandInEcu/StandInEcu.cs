// Stand-in for a device: the K-line cable and an engine ECU, used by the tests in place of the
// real hardware. It is a KLinePort whose line is simulated: every byte the tester writes comes
// back as the echo, the 5-baud address is decoded from the timing of the break calls, and the ECU
// answers at 0x11 in KWP2000 (stored fault codes, TesterPresent, session end after 5 s without a
// request) and at 0x01 in KWP1281 (identification, groups 1 to 3 of a simulated running engine).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Communication;

namespace StandIn
{
    public class StandInEcu : KLinePort
    {
        enum Mode { Idle, FastInitWoken, KeyBytes, KWP2000, KWP1281 }

        const byte KWP2000Address = 0x11, KWP1281Address = 0x01, TesterAddress = 0xF1;
        const int IdleBeforeInit = 300, FiveBaudBitTime = 200, AnswerDelay = 25, StillWorkingTime = 100;
        const int MinRequestGap = 55, SessionTimeout = 5000;

        static readonly string[] Identification = { "STAND-IN ECU 1.8T", "ME7 SIMULATION", "CODING 00001" };

        readonly object _lock = new object();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        // Bytes on the line for the tester, each readable from its time on.
        readonly List<(long At, byte Value)> _toTester = new List<(long, byte)>();
        // Line levels the tester set by break calls, with their times.
        readonly List<(long At, bool Low)> _edges = new List<(long, bool)>();
        // The tester's current KWP2000 message or KWP1281 block.
        readonly List<byte> _fromTester = new List<byte>();
        // KWP1281: the rest of the ECU's block; each byte goes once the last one is complemented.
        readonly Queue<byte> _sending = new Queue<byte>();
        readonly List<KWP2000DTCInfo> _storedCodes = new List<KWP2000DTCInfo>
        {
            new KWP2000DTCInfo { DTC = 0x0171, Status = 0x01 },
            new KWP2000DTCInfo { DTC = 0x0301, Status = 0x00 },
            new KWP2000DTCInfo { DTC = 0x1296, Status = 0x21 },
        };

        bool _open;
        long _lastEdge, _wakeStart = -1, _messageStart, _lastRequest, _lastAnswer;
        Mode _mode;
        byte _address, _keyByte2, _counter;
        int _awaitedComplement = -1, _identificationSent;

        public override void Open(int baudRate)
        {
            lock (_lock)
            {
                _open = true;
                _toTester.Clear();
                _edges.Clear();
                _lastEdge = _clock.ElapsedMilliseconds;
            }
        }

        public override void Close()
        {
            lock (_lock)
                _open = false;
        }

        public override void SetBreak(bool on)
        {
            lock (_lock)
            {
                Update();
                long now = _clock.ElapsedMilliseconds;
                if (on == LineLowAt(now))
                    return;
                if (on && _wakeStart < 0 && now - _lastEdge >= IdleBeforeInit)
                    _wakeStart = now;
                // A low pulse of about 25 ms after the idle is the fast init wake-up.
                if (!on && _wakeStart == _lastEdge && now - _lastEdge is >= 20 and <= 50)
                {
                    // Only the low pulse is timed here: ISO 14230 follows the 25 ms low with 25 ms
                    // high before the StartCommunication request, but the stub takes the wake-up
                    // at the rising edge and never checks the high part.
                    _wakeStart = -1;
                    _mode = Mode.FastInitWoken;
                    _fromTester.Clear();
                }
                _edges.Add((now, on));
                _lastEdge = now;
            }
        }

        public override void WriteByte(byte value)
        {
            lock (_lock)
            {
                if (!_open)
                    throw new InvalidOperationException("The port is closed.");
                Update();
                long now = _clock.ElapsedMilliseconds;
                // The echo is scheduled at the write time, so it can be read at once, while on a
                // real K-line each echoed byte comes back only after its ten bits have taken their
                // time on the line.
                Send(value, now);
                switch (_mode)
                {
                    case Mode.KeyBytes:
                        EndInit(value, now);
                        break;
                    case Mode.FastInitWoken:
                    case Mode.KWP2000:
                        ReceiveMessageByte(value, now);
                        break;
                    case Mode.KWP1281:
                        ReceiveBlockByte(value, now);
                        break;
                }
            }
        }

        public override int ReadByte(int timeoutMs)
        {
            var waited = Stopwatch.StartNew();
            while (true)
            {
                lock (_lock)
                {
                    if (!_open)
                        throw new InvalidOperationException("The port is closed.");
                    Update();
                    if (_toTester.Count > 0 && _toTester[0].At <= _clock.ElapsedMilliseconds)
                    {
                        byte value = _toTester[0].Value;
                        _toTester.RemoveAt(0);
                        return value;
                    }
                }
                if (waited.ElapsedMilliseconds >= timeoutMs)
                    return -1;
                Thread.Sleep(1);
            }
        }

        public override void DiscardInput()
        {
            lock (_lock)
            {
                Update();
                long now = _clock.ElapsedMilliseconds;
                _toTester.RemoveAll(b => b.At <= now);
            }
        }

        bool LineLowAt(long time)
        {
            return _edges.LastOrDefault(e => e.At <= time).Low;
        }

        void Send(byte value, long at)
        {
            if (_toTester.Count > 0)
                at = Math.Max(at, _toTester[^1].At);
            _toTester.Add((at, value));
        }

        // Decodes the 5-baud address once its stop bit is under way: each bit is read at its middle.
        void Update()
        {
            long start = _wakeStart;
            if (start < 0 || _clock.ElapsedMilliseconds < start + 9 * FiveBaudBitTime + FiveBaudBitTime / 2)
                return;
            _wakeStart = -1;
            Func<int, bool> highAt = bit => !LineLowAt(start + bit * FiveBaudBitTime + FiveBaudBitTime / 2);
            if (highAt(0) || !highAt(9))
                return;
            int address = Enumerable.Range(0, 8).Sum(bit => highAt(bit + 1) ? 1 << bit : 0);
            byte[] keyBytes = address switch
            {
                KWP2000Address => new byte[] { 0xEF, 0x8F },
                KWP1281Address => new byte[] { 0x01, 0x8A },
                _ => null
            };
            if (keyBytes == null)
                return;
            _mode = Mode.KeyBytes;
            _address = (byte)address;
            _keyByte2 = keyBytes[1];
            long at = start + 10 * FiveBaudBitTime + AnswerDelay;
            foreach (byte b in new byte[] { 0x55, keyBytes[0], keyBytes[1] })
                Send(b, at);
        }

        // The tester's complement of key byte 2 ends the init.
        void EndInit(byte value, long now)
        {
            _mode = Mode.Idle;
            if (value != 0xFF - _keyByte2)
                return;
            if (_address == KWP2000Address)
            {
                _mode = Mode.KWP2000;
                _fromTester.Clear();
                _lastRequest = _lastAnswer = now + AnswerDelay;
                Send((byte)(0xFF - _address), now + AnswerDelay);
                return;
            }
            _mode = Mode.KWP1281;
            _fromTester.Clear();
            _counter = 0;
            _identificationSent = 0;
            SendIdentificationOrAck(now);
        }

        void ReceiveMessageByte(byte value, long now)
        {
            if (_fromTester.Count == 0)
                _messageStart = now;
            _fromTester.Add(value);
            int format = _fromTester[0];
            bool addressed = (format & 0xC0) != 0;
            if (_fromTester.Count < (addressed ? 4 : 2) + (format & 0x3F))
                return;
            var message = _fromTester.ToArray();
            _fromTester.Clear();
            if ((byte)message.Take(message.Length - 1).Sum(b => (int)b) != message[^1] || (addressed && message[1] != KWP2000Address))
                return;
            byte[] request = message.Skip(addressed ? 3 : 1).Take(format & 0x3F).ToArray();
            if (_mode == Mode.FastInitWoken)
            {
                _mode = request.SequenceEqual(new byte[] { 0x81 }) ? Mode.KWP2000 : Mode.Idle;
                if (_mode == Mode.KWP2000)
                    Answer(now + AnswerDelay, 0xC1, 0xEF, 0x8F);
                _lastRequest = now;
                return;
            }
            if (now - _lastRequest > SessionTimeout)
            {
                _mode = Mode.Idle;
                return;
            }
            // A request sent too soon after the last answer is not taken.
            if (_messageStart - _lastAnswer < MinRequestGap)
                return;
            _lastRequest = now;
            long at = now + AnswerDelay;
            switch (request[0])
            {
                case 0x18:
                    Answer(at, new byte[] { 0x58, (byte)_storedCodes.Count }
                        .Concat(_storedCodes.SelectMany(c => new[] { (byte)(c.DTC >> 8), (byte)c.DTC, c.Status })).ToArray());
                    break;
                case 0x14:
                    Answer(at, 0x7F, 0x14, 0x78);
                    _storedCodes.Clear();
                    Answer(at + StillWorkingTime, 0x54, 0xFF, 0x00);
                    break;
                case 0x3E:
                    Answer(at, 0x7E);
                    break;
                case 0x82:
                    Answer(at, 0xC2);
                    _mode = Mode.Idle;
                    break;
                default:
                    Answer(at, 0x7F, request[0], 0x11);
                    break;
            }
        }

        void Answer(long at, params byte[] data)
        {
            var message = new List<byte> { (byte)(0x80 + data.Length), TesterAddress, _address };
            message.AddRange(data);
            message.Add((byte)message.Sum(b => (int)b));
            foreach (byte b in message)
                Send(b, at);
            _lastAnswer = at;
        }

        void ReceiveBlockByte(byte value, long now)
        {
            // While the ECU sends a block, the tester answers each byte with its complement.
            if (_awaitedComplement >= 0)
            {
                if (value != _awaitedComplement)
                    _mode = Mode.Idle;
                else
                    SendNextBlockByte(now);
                return;
            }
            _fromTester.Add(value);
            if (_fromTester.Count <= _fromTester[0])
            {
                Send((byte)(0xFF - value), now);
                return;
            }
            var block = _fromTester.ToArray();
            _fromTester.Clear();
            if (block[1] != (byte)(_counter + 1))
            {
                _mode = Mode.Idle;
                return;
            }
            _counter = block[1];
            byte title = block[2];
            if (title == 0x06)
                _mode = Mode.Idle;
            else if (title == 0x09)
                SendIdentificationOrAck(now);
            else if (title == 0x29 && block[3] is >= 1 and <= 3)
                SendBlock(now, 0xE7, GroupData(block[3]));
            else
                SendBlock(now, 0x0A);
        }

        void SendIdentificationOrAck(long now)
        {
            if (_identificationSent < Identification.Length)
                SendBlock(now, 0xF6, Identification[_identificationSent++].Select(c => (byte)c).ToArray());
            else
                SendBlock(now, 0x09);
        }

        void SendBlock(long now, byte title, params byte[] data)
        {
            _sending.Clear();
            foreach (byte b in new[] { (byte)(data.Length + 3), ++_counter, title }.Concat(data).Append((byte)0x03))
                _sending.Enqueue(b);
            SendNextBlockByte(now);
        }

        void SendNextBlockByte(long now)
        {
            byte value = _sending.Dequeue();
            Send(value, now);
            _awaitedComplement = _sending.Count > 0 ? 0xFF - value : -1;
        }

        // Four values (formula type, a, b) from a simulated running engine.
        byte[] GroupData(byte group)
        {
            double t = _clock.Elapsed.TotalSeconds;
            double rpm = 1500 + 700 * Math.Sin(t), load = 30 + 12 * Math.Sin(t);
            var fields = group switch
            {
                1 => new (byte, byte, double)[] { (1, 100, rpm / 20), (5, 10, 100 + Math.Min(90, 70 + t)), (2, 250, load * 2), (4, 100, 127 + 10 + 5 * Math.Sin(t)) },
                2 => new (byte, byte, double)[] { (1, 100, rpm / 20), (15, 10, 10 * (2 + load / 20)), (8, 10, 3 + rpm / 200), (18, 100, 245 + 0.2 * load) },
                _ => new (byte, byte, double)[] { (1, 100, rpm / 20), (6, 100, 138 + Math.Sin(t)), (7, 100, 40 + 10 * Math.Sin(t)), (3, 250, 2 * (5 + load / 4)) },
            };
            return fields.SelectMany(f => new[] { f.Item1, f.Item2, (byte)Math.Round(f.Item3) }).ToArray();
        }
    }
}
