/*
 * Dispenser device kind; all its state and behavior come from POSDevice.
 */
namespace BrameTia.POS.Devices
{
    public class Dispenser : POSDevice
    {
    }
}
