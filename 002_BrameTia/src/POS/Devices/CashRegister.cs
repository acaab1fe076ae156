/*
 * Cash register device kind, relying entirely on POSDevice base behavior.
 */
namespace BrameTia.POS.Devices
{
    public class CashRegister : POSDevice
    {
    }
}
