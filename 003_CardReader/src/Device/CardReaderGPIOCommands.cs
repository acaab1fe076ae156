/*
 * Output signal commands: red, green without a beep, or a beep alone.
 */
namespace CardReader.Device
{
    public enum CardReaderGPIOCommands
    {
        Red,
        GreenNoBeep,
        Beep
    }
}
