/*
 * Callback type that receives one debug message string and returns nothing.
 */
namespace CardReader.Device
{
    public delegate void CallDebugstring(string message);
}
