/*
 * Reads network adapter addresses as hex text without separators: from the first active interface,
 * by matching a given address, or from WMI.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;

namespace CardReader.Control
{
    public class RegistrationHelper
    {

        /// <summary>
        /// Returns the address text of the first interface that is up and is neither tunnel nor
        /// loopback. It returns an empty string when no interface qualifies.
        /// </summary>
        public static string GetHardwareInformation(){
            string Macs = string.Empty;

            NetworkInterface[] Allcards = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface card in Allcards)
            {
                if (card.OperationalStatus == OperationalStatus.Up)
                {
                    if (card.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        card.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        return card.GetPhysicalAddress().ToString();
                    }
                }
            }

            return Macs;
        }

        /// <summary>
        /// Returns T when some interface's address text equals it exactly, case included, and an
        /// empty string otherwise.
        /// </summary>
        public static string GetHardwareInformation(string T)
        {
            NetworkInterface[] Allcards = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface card in Allcards)
            {
                if (T == (card.GetPhysicalAddress().ToString()))
                {
                    return card.GetPhysicalAddress().ToString();
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Queries WMI Win32_NetworkAdapter and returns the first non-empty MAC address with its
        /// colons removed, so "00:1A:2B" becomes "001A2B". It returns empty when no adapter reports
        /// one.
        /// </summary>
        public static string GetHardwareInformation(int type)
        {

            NetworkInterface[] Allcards = NetworkInterface.GetAllNetworkInterfaces();
            string result = string.Empty;


            ManagementClass management = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection managementCollection = management.GetInstances();

            foreach (ManagementObject obj in managementCollection)
            {
                    if (obj != null)
                    {
                        if (obj["MacAddress"] != null)
                        {
                           result = (obj["MACAddress"].ToString()).Replace(':',' ').Replace(" ","");

                            if (result != string.Empty)
                            {
                                break;
                            }

                        }
                    }
            }
            return result;
        }
    }
}
