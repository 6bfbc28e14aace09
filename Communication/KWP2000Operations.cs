using System.Collections.Generic;
using Shared;

namespace Communication
{
    public struct KWP2000DTCInfo
    {
        public ushort DTC;
        public byte Status;
    }

    /// <summary>
    /// ReadDiagnosticTroubleCodesByStatus for all stored codes. Runs at the link's rate: the
    /// desired baud rates are taken as the panel passes them.
    /// </summary>
    public class ReadDiagnosticTroubleCodesOperation : Operation
    {
        readonly KWP2000Interface _commInterface;

        public List<KWP2000DTCInfo> DTCsRead { get; } = new List<KWP2000DTCInfo>();

        /// <summary>
        /// The number of codes the ECU reported, which may exceed the codes its answer held.
        /// </summary>
        public int ExpectedNumDTCs { get; private set; }

        public ReadDiagnosticTroubleCodesOperation(KWP2000Interface commInterface, IEnumerable<uint> desiredBaudRates)
        {
            _commInterface = commInterface;
        }

        protected override bool RunOperation()
        {
            // [0x58][n], then [DTC high][DTC low][status] for each code.
            byte[] answer = _commInterface.SendRequest(0x18, 0x02, 0xFF, 0x00);
            if (answer == null || answer.Length < 2 || answer[0] != 0x58)
                return false;
            ExpectedNumDTCs = answer[1];
            for (int i = 2; i + 2 < answer.Length; i += 3)
                DTCsRead.Add(new KWP2000DTCInfo { DTC = (ushort)((answer[i] << 8) | answer[i + 1]), Status = answer[i + 2] });
            return true;
        }
    }

    /// <summary>
    /// ClearDiagnosticInformation for all groups. Runs at the link's rate.
    /// </summary>
    public class ClearDiagnosticInformationOperation : Operation
    {
        readonly KWP2000Interface _commInterface;

        public ClearDiagnosticInformationOperation(KWP2000Interface commInterface, IEnumerable<uint> desiredBaudRates)
        {
            _commInterface = commInterface;
        }

        protected override bool RunOperation()
        {
            byte[] answer = _commInterface.SendRequest(0x14, 0xFF, 0x00);
            return answer != null && answer[0] == 0x54;
        }
    }
}
