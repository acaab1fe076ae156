/*
 * Loads ika_hid.dll at run time and calls its members by name through reflection, so nothing here
 * references that library at compile time. TryInstanziate has to run first; while IkaHid is null,
 * each call returns its fallback value (-1 or null) or does nothing. Exceptions from loading or
 * invoking are caught and passed to Logger_Reader.WriteError, never rethrown.
 */
using CardReader.Logging;
using System;

using System.IO;
using System.Reflection;


namespace CardReader.OutputDevice.IkaHid
{
    public class Ika_hid_wraper
    {
        /// <summary>
        /// Instance created from the loaded assembly; null means the library is unavailable.
        /// </summary>
        private object IkaHid; 

        public bool IsDLLAvailable
        {
            get { return (IkaHid != null); }
        }

        public Ika_hid_wraper()
        {

        }

        /// <summary>
        /// Returns false only when loading or creation throws. If the type is not found,
        /// Assembly.CreateInstance returns null without throwing, so the method can return true
        /// while IsDLLAvailable is false.
        /// </summary>
        public bool TryInstanziate ()
        {
            bool _ret = true;
            //try to load the IkaHid-Assembly
            try
            {
                
                /*load local File*/
                Assembly _tmpass= Assembly.LoadFile(Path.Combine(Environment.CurrentDirectory, "ika_hid.dll"));               
                IkaHid = _tmpass.CreateInstance("ika_hid.avr");
            }
            catch (Exception ex)
            {                
                IkaHid = null;
                _ret = false;
                Logger_Reader.WriteError(ex, DebugLevel.None);
            }
            return _ret;
        }

        public int detect_device(string vid, string pid)
        {
            int ret = -1;
            try
            {
                if (IkaHid != null)
                {
                    Object[] parameters = new Object[] { vid, pid };

                    // The result is converted through ToString and parsed. A non-numeric result
                    // gives 0, because TryParse sets its out value to 0 on failure. A null result
                    // throws in ToString and leaves ret at -1.
                    object ret_tmp = IkaHid.GetType().InvokeMember("detect_device", BindingFlags.InvokeMethod, null, IkaHid, parameters);
                    Int32.TryParse(ret_tmp.ToString(), out ret);
                    return ret;
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
            }
            return ret;
        }

        public byte[] hid_read()
        {
            try
            {
                if (IkaHid != null)
                {
                    Object[] paramters=null;                    

                    // Null parameters invoke the member with no arguments; a failed cast to byte[]
                    // is caught and yields null.
                    return (byte[])IkaHid.GetType().InvokeMember("hid_read", BindingFlags.InvokeMethod, null, IkaHid, paramters);

                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
            }
            return null;
        }

        public void hid_write(Byte[] toWrite)
        {
            try
            {
                if (IkaHid != null)
                {
                    Object[] parameters = new Object[] { toWrite };
                    IkaHid.GetType().InvokeMember("hid_write", BindingFlags.InvokeMethod, null, IkaHid, parameters);
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
            }
            
            
        }
    }
}
