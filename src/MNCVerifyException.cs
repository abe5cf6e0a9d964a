/*
 * Thrown by MNCReader.Verify for a wrong or blocked PIN; CountOfChange is the number of tries left
 * (-1: locked), which the PIN error page shows.
 */
namespace chwin
{
    internal class MNCVerifyException : MNCException
    {
        public int CountOfChange { get; set; }

        public MNCVerifyException(MNCErrors error, string? message, byte[] result, int countOfChange) : base(error, message, result)
        {
            CountOfChange = countOfChange;
        }
    }
}
