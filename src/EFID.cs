/*
 * The two bytes of an elementary file's id, as SELECT FILE sends them.
 */
namespace chwin
{
    internal record EFID(byte B1, byte B2);
}
