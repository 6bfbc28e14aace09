using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Shared;
using StandIn;
using Status = Communication.CommunicationInterface.ConnectionStatusType;

namespace Communication.Tests
{
    public class KWP2000InterfaceTests : IDisposable
    {
        static readonly uint[] DesiredBaudRates = { 10400 };

        readonly KWP2000Interface _ecu = new KWP2000Interface(new StandInEcu());
        readonly List<(string Message, StatusMessageType Type)> _messages = new List<(string, StatusMessageType)>();

        public KWP2000InterfaceTests()
        {
            // The lock keeps adds apart, because messages can be raised while the connection goes
            // on in the background.
            _ecu.mDisplayStatusMessage += (message, type) => { lock (_messages) _messages.Add((message, type)); };
        }

        public void Dispose() => _ecu.ForceStopCommunication();

        static void WaitFor(Func<bool> condition, int milliseconds)
        {
            var waited = Stopwatch.StartNew();
            while (!condition() && waited.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
        }

        /// <summary>
        /// The connect call must accept the request and leave the status at ConnectionPending. The
        /// status is then polled every 20 ms for up to 5 s, and if that time runs out it is
        /// returned still pending.
        /// </summary>
        Status ConnectAndWait(bool started)
        {
            Assert.True(started);
            Assert.Equal(Status.ConnectionPending, _ecu.ConnectionStatus);
            WaitFor(() => _ecu.ConnectionStatus != Status.ConnectionPending, 5000);
            return _ecu.ConnectionStatus;
        }

        /// <summary>
        /// SetResult completes the task. The operation must finish within 10 s or the assertion
        /// fails, and its success flag is returned.
        /// </summary>
        static bool Run(Operation operation)
        {
            var done = new TaskCompletionSource<bool>();
            operation.CompletedOperationEvent += (op, success) => done.SetResult(success);
            operation.Start();
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        ReadDiagnosticTroubleCodesOperation ReadCodes()
        {
            var read = new ReadDiagnosticTroubleCodesOperation(_ecu, DesiredBaudRates);
            Assert.True(Run(read));
            return read;
        }

        [Fact]
        public void SlowInitConnectsAndReadsTheStoredCodes()
        {
            Assert.Equal(Status.Connected, ConnectAndWait(_ecu.ConnectToECUSlowInit(0x11)));
            // A second connect while already connected is refused.
            Assert.False(_ecu.ConnectToECUSlowInit(0x11));

            var read = ReadCodes();

            Assert.Equal(3, read.ExpectedNumDTCs);
            Assert.Equal(new[] { (0x0171, 0x01), (0x0301, 0x00), (0x1296, 0x21) },
                read.DTCsRead.ConvertAll(d => ((int)d.DTC, (int)d.Status)));
            // Code 0x1296 is still read even though the dictionary has no text for it.
            Assert.False(KWP2000VAGDTCDictionary.DTCStrings.ContainsKey(0x1296));
        }

        [Fact]
        public void FastInitConnectsAndClearingLeavesNoCodes()
        {
            Assert.Equal(Status.Connected, ConnectAndWait(_ecu.ConnectToECUFastInit(KWP2000AddressMode.Physical, 0x11)));

            // The stand-in answers the clear with "still working" (0x78) first.
            Assert.True(Run(new ClearDiagnosticInformationOperation(_ecu, DesiredBaudRates)));
            var read = ReadCodes();

            Assert.Equal(0, read.ExpectedNumDTCs);
            Assert.Empty(read.DTCsRead);
        }

        [Fact]
        public void AnAddressWithoutEcuEndsDisconnected()
        {
            Assert.Equal(Status.Disconnected, ConnectAndWait(_ecu.ConnectToECUSlowInit(0x22)));
            Assert.Contains(_messages, m => m.Type == StatusMessageType.Log && m.Message.Contains("0x22"));
        }

        [Fact]
        public void TesterPresentKeepsTheLinkPastTheSessionTimeout()
        {
            Assert.Equal(Status.Connected, ConnectAndWait(_ecu.ConnectToECUSlowInit(0x11)));

            Thread.Sleep(6000);

            Assert.Equal(Status.Connected, _ecu.ConnectionStatus);
            Assert.Equal(3, ReadCodes().ExpectedNumDTCs);
        }

        [Fact]
        public void ForceStopTerminatesThenTheLineIdlesAndANewConnectWorks()
        {
            Assert.Equal(Status.Connected, ConnectAndWait(_ecu.ConnectToECUSlowInit(0x11)));

            _ecu.ForceStopCommunication();

            // The status changes at once, without waiting for the line.
            Assert.Equal(Status.CommunicationTerminated, _ecu.ConnectionStatus);
            // A request on the closed port fails, and the operation reports it.
            Assert.False(Run(new ReadDiagnosticTroubleCodesOperation(_ecu, DesiredBaudRates)));
            Assert.Contains(_messages, m => m.Type == StatusMessageType.Log && m.Message.Contains("Failed to write byte"));
            // The panel dials only from Disconnected, which follows once the line has idled.
            WaitFor(() => _ecu.ConnectionStatus == Status.Disconnected, 1000);
            Assert.Equal(Status.Disconnected, _ecu.ConnectionStatus);
            Assert.Equal(Status.Connected, ConnectAndWait(_ecu.ConnectToECUSlowInit(0x11)));
            Assert.Equal(3, ReadCodes().ExpectedNumDTCs);
        }
    }
}
