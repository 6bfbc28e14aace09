using System;
using System.Collections.Generic;
using System.Linq;
using Shared;
using StandIn;

namespace Communication.Tests
{
    public class KWP1281Tests
    {
        readonly KWP2000Interface _ecu = new KWP2000Interface(new StandInEcu());
        readonly List<(byte Block, byte[] Data)> _blockData = new List<(byte, byte[])>();

        void OnBlockData(byte block, byte[] data) => _blockData.Add((block, data));

        [Fact]
        public void OnePassReadsGroupsOneAndThreeWithTraceMessages()
        {
            var traces = new List<string>();
            _ecu.mDisplayStatusMessage += (message, type) => { if (type == StatusMessageType.Trace) traces.Add(message); };

            // keepGoing returns false, so the session stops after one pass over blocks 1 and 3.
            Assert.True(_ecu.RunKWP1281MeasuringSession(() => new byte[] { 1, 3 }, () => false, OnBlockData));

            Assert.Equal(new byte[] { 1, 3 }, _blockData.Select(b => b.Block));
            Assert.All(_blockData, b => Assert.Equal(12, b.Data.Length));
            Assert.All(MeasuringBlockResult.Parse(1, _blockData[0].Data).Fields, f => Assert.NotNull(f));
            Assert.Equal("Engine speed", MeasuringBlockResult.Parse(1, _blockData[0].Data).Fields[0].Label);
            Assert.All(traces, t => Assert.Contains("KWP1281", t));
            Assert.Contains(traces, t => t.Contains("key bytes 0x01 0x8A"));
            Assert.Contains(traces, t => t.Contains("identification"));
            Assert.Contains(traces, t => t.Contains("ending"));
        }

        [Fact]
        public void LiveSessionFollowsTheBlockListPassByPass()
        {
            var passes = new Queue<byte[]>(new[] { new byte[] { 1 }, Array.Empty<byte>(), new byte[] { 2, 3, 9 } });
            int keepGoingCalls = 0;

            // keepGoing returns true on its first two calls and false on the third. The queue
            // holds exactly three lists, so any further pass would make Dequeue throw.
            bool gotData = _ecu.RunKWP1281MeasuringSession(() => passes.Dequeue(), () => ++keepGoingCalls < 3, OnBlockData);

            Assert.True(gotData);
            Assert.Equal(3, keepGoingCalls);
            Assert.Equal(new byte[] { 1, 2, 3 }, _blockData.Select(b => b.Block));
        }

        [Fact]
        public void PerBlockReadGivesDataForAGroupAndNullForAMissingOne()
        {
            // Results keep the order of the requested groups, one entry per group.
            var results = _ecu.ReadMeasuringBlocksKWP1281(new byte[] { 2, 7 });

            Assert.Equal(new byte[] { 2, 7 }, results.Select(r => r.Item1));
            Assert.Equal(12, results[0].Item2.Length);
            Assert.Null(results[1].Item2);
        }

        [Theory]
        [InlineData(1, 100, 50, "Engine speed", 1000, "/min")]
        [InlineData(2, 250, 80, "Percentage", 40, "%")]
        [InlineData(3, 250, 30, "Angle", 15, "°")]
        [InlineData(4, 100, 117, "Ignition angle", 10, "°")]
        [InlineData(5, 10, 190, "Temperature", 90, "°C")]
        [InlineData(6, 100, 138, "Voltage", 13.8, "V")]
        [InlineData(7, 100, 50, "Vehicle speed", 50, "km/h")]
        [InlineData(8, 10, 12, "Value", 12, "")]
        [InlineData(14, 100, 4, "Pressure", 2, "bar")]
        [InlineData(15, 10, 25, "Time", 2.5, "ms")]
        [InlineData(18, 100, 250, "Absolute pressure", 1000, "mbar")]
        [InlineData(21, 200, 25, "Voltage", 5, "V")]
        [InlineData(22, 200, 10, "Time", 2, "ms")]
        [InlineData(23, 128, 100, "Duty cycle", 50, "%")]
        [InlineData(99, 3, 7, "Type 99", 21, "")]
        public void ParseScalesEachFormulaType(byte type, byte a, byte b, string label, double value, string unit)
        {
            // Each row parses a single three-byte field, and ScaledValue must match to six decimal
            // places. Row 99 shows that an unknown type still parses, labelled by its number and
            // with no unit.
            var field = MeasuringBlockResult.Parse(4, new byte[] { type, a, b }).Fields[0];

            Assert.Equal((label, unit), (field.Label, field.Unit));
            Assert.Equal(value, field.ScaledValue, 6);
        }

        [Fact]
        public void ParseLeavesFieldsWithoutThreeBytesNull()
        {
            // Eight bytes hold two whole fields plus two bytes of a third. Fields keeps length 4,
            // and the incomplete third field and the absent fourth come back null. Field 0 (type
            // 1, a=100, b=40) gives 800, next to 1000 for b=50 in the theory above.
            var result = MeasuringBlockResult.Parse(5, new byte[] { 1, 100, 40, 5, 10, 190, 2, 250 });

            Assert.Equal(5, result.BlockNumber);
            Assert.Equal(4, result.Fields.Length);
            Assert.Equal(800, result.Fields[0].ScaledValue, 6);
            Assert.Equal(90, result.Fields[1].ScaledValue, 6);
            Assert.Null(result.Fields[2]);
            Assert.Null(result.Fields[3]);
        }
    }
}
