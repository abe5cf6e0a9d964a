/*
 * What every response holds: the request's Mode and Result, "0" for success and "1" for an error.
 */
namespace chwin
{
    public class MNCResponseBase
    {
        public string? Mode { get; set; }
        public string? Result { get; set; }
    }
}
