/*
 * Error codes that MNCErrorResponse carries to the browser extension.
 */
namespace chwin
{
    public enum MNCErrors
    {
        CardError,
        CardLocked,
        PasswordError,
        CardHadLocked,
        ReaderError,
        AppNeedUpdated,
        Unknown,
        CanceledByUser
    }
}
