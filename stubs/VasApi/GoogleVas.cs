// Stand-in for the reader maker's GoogleVasAPI.GoogleVas (Google Smart Tap over an ACS reader), which
// cannot be had here. It holds only the members the program calls and works through PC/SC.
using System;
using System.Collections.Generic;

namespace GoogleVasAPI
{
    public class GoogleVas : IDisposable
    {
        public enum ErrorCode
        {
            VasNoError = 0,
            VasTimeout = -2,
            VasCommunicationError = -3,
            VasInvalidParameter = -4,
            VasAborted = -5,
            VasDecryptError = -6,
            VasUserIntervention = -8,
            VasOtherCard = -10,
        }

        public enum ServiceType { TRANSPORT }

        public class Record
        {
            public string issuer;
            public uint collectorId;
            public List<KeyValuePair<ServiceType, byte[]>> items = new List<KeyValuePair<ServiceType, byte[]>>();
        }

        public delegate void GetDataCallback(List<Record> records, string status, int errorCode, string oseResponse);

        public bool SetLtpk(byte[] ltpk, uint collectorId, uint ltpkVersion) { throw new NotImplementedException(); }
        public byte[] GenEncryptedLtpk(byte[] kek, byte[] iv, byte[] ltpk, uint collectorId, uint ltpkVersion) { throw new NotImplementedException(); }
        public void GetData(uint collectorId, ushort locationId, ushort terminalId, string merchantName, ushort merchantCategory,
            List<ServiceType> services, byte[] capabilities, GetDataCallback cb, string oseResponseHex) { throw new NotImplementedException(); }
        public void Abort() { }
        public void Dispose() { }
    }
}
