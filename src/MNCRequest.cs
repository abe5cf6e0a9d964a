/*
 * The request that the browser extension sends: Mode "01" login, "02" signature, "03" and "04"
 * the basic four information; Data is the base64 of what modes 01 and 02 sign.
 */
namespace chwin
{
    public class MNCRequest
    {
        public string? Mode { get; set; }
        public string? LatestVersion { get; set; }
        public string? Data { get; set; }
    }
}
