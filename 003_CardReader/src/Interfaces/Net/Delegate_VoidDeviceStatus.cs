/*
 * Callback that receives a device status value and returns nothing.
 */
using CardReader.Device;

namespace CardReader.Interfaces.Net
{
    public delegate void Delegate_VoidDeviceStatus(DeviceStatus status);
}
