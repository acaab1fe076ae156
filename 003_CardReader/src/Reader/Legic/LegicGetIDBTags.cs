/*
 * Tag values with explicit codes; LAUNCH_DATA (0x0A) is listed after 0x1F.
 */
namespace CardReader.Reader.Legic
{
    public enum LegicGetIDBTags
    {
        Version = 0x00,
        Activation_Byte = 0x1F,
        LAUNCH_DATA = 0x0A,
    }
}
