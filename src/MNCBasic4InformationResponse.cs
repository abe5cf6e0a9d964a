/*
 * The answer of modes 03 and 04: the basic four information as the card holds it (the birth date
 * as YYYYMMDD, the sex as its code).
 */
namespace chwin
{
    public class MNCBasic4InformationResponse : MNCResponseBase
    {
        public string? Name { get; set; }
        public string? Address { get; set; }
        public string? Birthday { get; set; }
        public string? Sex { get; set; }
    }
}
