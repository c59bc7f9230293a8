/*
 * Application exception that carries a numeric Code and a Show flag; constructors without a code
 * leave Code at 0, which equals ERROR_NOERROR.
 */
using System;

namespace WpfApp.model
{
    public class SkyException : Exception
    {
        public int Code { get; set; }
        public bool Show { get; set; } = false;
        public SkyException()
        {

        }
        public SkyException(string message) : base(message)
        {

        }

        public SkyException(string message, Exception inner) : base(message, inner)
        {

        }
        public SkyException(int code, string message) : base(message)
        {
            this.Code = code;
        }

        public SkyException(int code, string message, bool show) : base(message)
        {
            this.Code = code;
            this.Show = show;
        }

    }
}
