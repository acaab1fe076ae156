// Stands in for ika_hid.dll, the library of the USB HID customer display (VID 16C0, PID 05DF) that
// 003_CardReader loads late-bound from its working directory as type ika_hid.avr. There is one
// display per process: it keeps every report written to it, and hid_read gives them back in order.
using System;
using System.Collections.Generic;

namespace ika_hid
{
    public class avr
    {
        private const string VendorId = "16C0";
        private const string ProductId = "05DF";

        private static readonly Queue<byte[]> Reports = new Queue<byte[]>();

        /// <summary>1 when the display has the given vendor and product id, else 0.</summary>
        public int detect_device(string vid, string pid)
        {
            return string.Equals(vid, VendorId, StringComparison.OrdinalIgnoreCase) && string.Equals(pid, ProductId, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        /// <summary>The oldest report written and not yet read; empty when there is none.</summary>
        public byte[] hid_read()
        {
            lock (Reports)
            {
                return Reports.Count > 0 ? Reports.Dequeue() : new byte[0];
            }
        }

        public void hid_write(byte[] report)
        {
            lock (Reports)
            {
                Reports.Enqueue((byte[])report.Clone());
            }
        }
    }
}
