// Stand-in for the DotRas library (Windows' dial-up/VPN API): dialing an entry of a phone book
// makes it an active connection; there is no real tunnel.
using System;
using System.Net;

namespace DotRas
{
    public class RasException : Exception
    {
        public int ErrorCode { get; private set; }

        public RasException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    public class RasHandle
    {
        public bool IsInvalid { get; internal set; }
    }

    public class RasDialer : IDisposable
    {
        public string EntryName { get; set; }
        public bool AllowUseStoredCredentials { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }
        public int Timeout { get; set; }

        public RasHandle Dial()
        {
            if (RasPhoneBook.Find(PhoneBookPath, EntryName) == null)
            {
                // 623: the phone book entry could not be found.
                throw new RasException(623, "The system could not find the phone book entry for this connection.");
            }
            RasConnection.Open(EntryName);
            return new RasHandle { IsInvalid = false };
        }

        /// <summary>Releases nothing here; disposing a dialer leaves its connection up.</summary>
        public void Dispose()
        {
        }
    }
}
