/*
 * Identity values for this reader (inventory ID, cashier, customer and a bool flag), all stored in
 * the "general" section through ClassFactory. Text entries default to the _Text data type, and
 * UserReader is stored as an INI bool. User and Customer start as null, which
 * GetDefaultValueString renders through SafeString.
 */
using System;

using CardReader.Application;
using CardReader.Reflection;

namespace CardReader.Settings
{
    public class Settings_Identification
    {
        /// <summary>
        /// Starts as the 16 bytes of a new random GUID converted by ByteArray_To_HexString_X2, so
        /// each new instance gets a different ID until FillSetting loads a stored one; SaveSettings
        /// writes the generated value when the key is still empty.
        /// </summary>
        private string _ID = Extenstions.ByteArrayExtension.ByteArray_To_HexString_X2( Guid.NewGuid().ToByteArray());
        private string _User;
        private string _Customer;
        private bool _UserReader = false;

        [IniEntry(Caption = "general", Entry = "inventarNr")]
        public string ID
        {
            get
            {
                return _ID;
            }
            set
            {
                _ID = value;
            }
        }

        [IniEntry(Caption = "general", Entry = "cashier")]
        public string User
        {
            get
            {
                return _User;
            }
            set
            {
                _User = value;
            }
        }

        [IniEntry(Caption = "general", Entry = "customer")]
        public string Customer
        {
            get
            {
                return _Customer;
            }
            set
            {
                _Customer = value;
            }
        }

        /// <summary>
        /// Read with String_To_Bool and written with Bool_To_String_IniFormat.
        /// </summary>
        [IniEntry(Caption = "general", Entry = "usersettingreader", DataType = IniDataType._Bool)]
        public bool UserReader
        {
            get
            {
                return _UserReader;
            }
            set
            {
                _UserReader = value;
            }
        }
    }
}
