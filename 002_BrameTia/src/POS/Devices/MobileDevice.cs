/*
 * Mobile device kind, with no members beyond those of POSDevice.
 */
namespace BrameTia.POS.Devices
{
    public class MobileDevice : POSDevice
    {
    }
}
