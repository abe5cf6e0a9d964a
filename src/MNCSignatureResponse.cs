/*
 * The answer of modes 01 and 02: the base64 of the card's signature and of the certificate's DER.
 */
namespace chwin
{
    public class MNCSignatureResponse : MNCResponseBase
    {
        public string? Signature { get; set; }
        public string? Certificate { get; set; }
    }
}
