/*
 * Keeps a locked registry of point-of-sale devices keyed by serial number, and builds device
 * objects from a type name. The static CreatePOSDevice maps a DeviceTypes name to a concrete
 * subclass. Callers Insert the result, find it with Exists or GetDeviceWithSerial, push data
 * through SendComponentEvent, and drop it with Remove or DisposeDevice. Every instance method
 * locks the dictionary around its work.
 */
using System;
using System.Collections.Generic;
using BrameTia.POS.Devices;

namespace BrameTia.POS
{
    public class POSDeviceManager
    {
        Dictionary<String, POSDevice> DeviceCollection = new Dictionary<string, POSDevice>();

        public static POSDevice CreatePOSDevice(string devicetype)
        {

            try
            {
                // An unrecognized or null name throws and the catch returns null; a numeric string
                // naming no listed member falls to default.
                switch ((POSDevice.DeviceTypes)Enum.Parse(typeof(POSDevice.DeviceTypes), devicetype))
                {
                    case POSDevice.DeviceTypes.CashRegister:
                        return new Devices.CashRegister();
                    case POSDevice.DeviceTypes.Dispenser:
                        return new Devices.Dispenser();
                    case POSDevice.DeviceTypes.Mobile:
                        return new Devices.MobileDevice();
                    case POSDevice.DeviceTypes.Backoffice:
                        return new Devices.Backoffice();
                    case POSDevice.DeviceTypes.Unknown:
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// An empty serialno, the default, sends data to every registered device; otherwise only
        /// the device with a matching SerialNumber gets it.
        /// </summary>
        public void SendComponentEvent(byte[] data, string serialno = "")
        {

            // Iterates under the lock, so a concurrent Insert or Remove cannot change the
            // collection while it is enumerated.
            lock (DeviceCollection)
            {
                foreach (var device in DeviceCollection.Values)
                {
                    if (serialno.Length == 0 || serialno == device.SerialNumber)
                    {
                        device.SendEvent(data);
                    }
                }
            }

        }

        public bool Exists(string serialnumber)
        {
            lock (DeviceCollection)
            {
                return DeviceCollection.ContainsKey(serialnumber);
            }
        }

        public void Insert(POSDevice device)
        {
            lock (DeviceCollection)
            {
                // Dictionary.Add throws ArgumentException if this serial is already registered, so
                // test with Exists first.
                DeviceCollection.Add(device.SerialNumber, device);
            }

        }



        public void Remove(POSDevice device)
        {
            lock (DeviceCollection)
            {
                // Removing an unregistered serial does nothing and raises no error.
                DeviceCollection.Remove(device.SerialNumber);
            }
        }

        public void Remove(string serialnumber)
        {
            lock (DeviceCollection)
            {
                DeviceCollection.Remove(serialnumber);
            }
        }


        public POSDevice GetDeviceWithSerial(string serialnumber)
        {
            lock (DeviceCollection)
            {
                // The indexer throws KeyNotFoundException for an unknown serial.
                return DeviceCollection[serialnumber];
            }
        }

        public string DisposeDevice(int socketid)
        {
            lock (DeviceCollection)
            {
                foreach (var device in DeviceCollection.Values)
                {
                    if (device.SocketId == socketid)
                    {
                        // The method returns right after Remove, so enumeration never continues
                        // over the changed dictionary.
                        device.Stream.Dispose();
                        device.Stream = null;
                        var serial = device.SerialNumber;
                        DeviceCollection.Remove(device.SerialNumber);
                        return serial;
                    }
                }
            }
            // An empty string means no device had this socket id and nothing was removed.
            return "";

        }


    }

}
