/*
 * Thrown by MNCReader.Verify for a wrong or blocked PIN; RemainingTries is the number of tries left
 * (-1: locked), which the PIN error page shows.
 */
namespace chwin
{
    internal class MNCVerifyException : MNCException
    {
        public int RemainingTries { get; set; }

        public MNCVerifyException(MNCErrors error, string? message, byte[] result, int remainingTries) : base(error, message, result)
        {
            RemainingTries = remainingTries;
        }
    }
}
