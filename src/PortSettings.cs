using System;

namespace SelroLix.SPC
{
    /// <summary>
    /// Line settings cached by the component; the defaults are its [DefaultValue]s.
    /// </summary>
    internal class BasicPortSettings
    {
        public UInt32 BaudRate = 19200;
        public FTSPCDataBits ByteSize = FTSPCDataBits.ftspcDataBits8;
        public FTSPCParity Parity = FTSPCParity.ftspcParityNone;
        public FTSPCStopBits StopBits = FTSPCStopBits.ftspcStopBitsOne;
    }

    /// <summary>
    /// Every setting the component writes into the DCB. The defaults are its [DefaultValue]s and
    /// the handshake of ftspcFlowNone.
    /// </summary>
    internal class DetailedPortSettings
    {
        public BasicPortSettings BasicSettings = new BasicPortSettings();
        public Boolean OutCTS = false;
        public Boolean OutDSR = false;
        public DTRControlFlows DTRControl = DTRControlFlows.enable;
        public Boolean DSRSensitive = false;
        public Boolean TxContinueOnXOff = true;
        public Boolean OutX = false;
        public Boolean InX = false;
        public Boolean ReplaceErrorChar = false;
        public RTSControlFlows RTSControl = RTSControlFlows.enable;
        public Boolean DiscardNulls = false;
        public Boolean AbortOnError = false;
        public char XonChar = (char)0x11;
        public char XoffChar = (char)0x13;
        public char ErrorChar = (char)0x15;
        public char EOFChar = (char)0x04;
        public char EVTChar = (char)0x00;
    }
}
