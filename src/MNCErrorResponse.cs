/*
 * An error response: the error code and a message for the user.
 */
namespace chwin
{
    public class MNCErrorResponse : MNCResponseBase
    {
        public MNCErrors ErrCode { get; set; }
        public string? ErrMessage { get; set; }

        public MNCErrorResponse(MNCErrors errCode)
        {
            ErrCode = errCode;
            Result = "1";
        }
    }
}
