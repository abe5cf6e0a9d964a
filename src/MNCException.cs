/*
 * Exception carrying an MNCErrors code, which RespondMessage copies into the error response, and
 * optionally a byte array result that is empty unless given.
 */
using System;

namespace chwin
{
    internal class MNCException : Exception
    {
        public MNCErrors Error { get; set; }
        public byte[] Result { get; set; } = new byte[] { };

        public MNCException(MNCErrors error) : base()
        {
            Error = error;
        }

        public MNCException(MNCErrors error, string? message) : base(message)
        {
            Error = error;
        }

        public MNCException(MNCErrors error, string? message, byte[] result) : base(message)
        {
            Result = result;
            Error = error;
        }
    }
}
