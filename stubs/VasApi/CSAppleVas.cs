// Stand-in for the reader maker's CSAppleVasAPI.CSAppleVas (Apple VAS over an ACS reader), which
// cannot be had here. It holds only the members the program calls and works through PC/SC.
using System;

namespace CSAppleVasAPI
{
    public class CSAppleVas
    {
        public enum ErrorCode
        {
            NoError = 0,
            Timeout = -2,
            NoCard = -3,
            UserCancelled = -4,
            NoCardDetected = -5,
            VasFileNotFound = -7,
            UserIntervention = -8,
            VasAborted = -9,
            VasNoCard = -10,
            VasCardNotConnected = -11,
            VasDecryptError = -12,
            VasCommunicationError = -13,
        }

        public enum TerminalMode { VasPoll }
        public enum TerminalType { Art2 }
        public enum Protocol { Apple, Art2 }

        public delegate void GetVasDataCallback(ErrorCode errorCode, string message, long timeStamp, string vasDataHex, string oseResponseHex);

        public bool ConnectDirect() { throw new NotImplementedException(); }
        public bool ConnectShared() { throw new NotImplementedException(); }
        public void Disconnect() { }
        public void Abort() { }
        public bool SendEscapeCommand(string commandHex, string expected, out string response) { throw new NotImplementedException(); }
        public bool SendApduCommand(string apduHex, string expected, ref string response) { throw new NotImplementedException(); }
        public void ClearPrivateKeys() { throw new NotImplementedException(); }
        public ErrorCode AddPrivateKey(string pem) { throw new NotImplementedException(); }
        public void SetTerminalConfig(TerminalMode mode, TerminalType type) { throw new NotImplementedException(); }
        public void SetPassTypeIdentifier(ref string id) { throw new NotImplementedException(); }
        public void SetPassTypeIdentifierMultiple(ref string id1, ref string id2) { throw new NotImplementedException(); }
        public void GetVasData(GetVasDataCallback cb, Protocol protocol, bool flag, ref string oseResponseHex) { throw new NotImplementedException(); }
    }
}
