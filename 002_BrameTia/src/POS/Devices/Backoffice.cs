/*
 * Backoffice device kind; it adds no members to its POSDevice base.
 */
namespace BrameTia.POS.Devices
{
    public class Backoffice : POSDevice
    {
    }
}
