/*
 * Output device kinds, with None as the zero default.
 */
namespace CardReader.OutputDevice
{
    public enum SupportedDevices
    {
        None,
        Console,
        Ika_Hid,
        AdaFruit,
        CrystalFonts
    }
}
