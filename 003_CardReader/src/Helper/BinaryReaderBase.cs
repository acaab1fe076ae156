/*
 * Base for readers of the binary property data. InitFile loads the lines through
 * StaticFun.ReadProperty using the derived class's minimum length, and getPropertie returns the
 * value of a line by its index. It also declares the activation flags, the amendment and identity
 * constants, and the card type names used by the readers.
 */
using System;

using CardReader.Files;
using CardReader.Logging;

namespace CardReader.Helper
{
    public abstract class BinaryReaderBase
    {

        /// <summary>
        /// Values are powers of two, so statuses can be combined; for example Expired|NoCustomer
        /// gives 12.
        /// </summary>
        [Flags]
        public enum CardReaderActivationStatus
        {
            None = 0,
            Activated = 1,
            NotActivated = 2,
            Expired = 4,
            NoCustomer = 8,
            NoActivationProcessNeeded = 16
        }

        /// <summary>
        /// ActiondefaultAmendmentFunctions
        /// </summary>
        public struct CardReaderAmendmentFunctions
        {
            public const int None = 0;
            public const int IAction = 1;
            public const int DravotorAction = 2;
            public const int ConverTCardID = 4;
            public const int NoActivationNeeded = 8;
        }

        public enum CardReaderCardTypes
        {
            LegicAdvant,
            MifareClassic
        }

        /// <summary>
        /// ActiondefaultIdentityTypes
        /// </summary>
        public struct CardReaderIdendityTypes
        {
            public const int User = 1;
            public const int Cash = 2;
            public const int Miscellaneous = 4;
        }

        private string[] _properties;

        /// <summary>
        /// Set by derived constructors before InitFile; CardReaderV1 uses 18.
        /// </summary>
        protected int _binaryMinLength;

        public BinaryReaderBase()
        {
            StaticFun.Project = string.Empty;
        }

        /// <summary>
        /// Chains to the parameterless constructor, which clears StaticFun.Project, then sets the
        /// project and returns StaticFun to mode 0.
        /// </summary>
        public BinaryReaderBase(string Project) : this() 
        {
            StaticFun.Project = Project;
            BinaryHelper.SetMode(0);
        }

        public bool InitFile()
        {
            try
            {
                // On failure the previous _properties stay and false is returned.
                _properties = StaticFun.ReadProperty(_binaryMinLength);
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                return false;
            }

            return true;
        }

        #region Protected functions
        protected void setPropertie(int propertieindex, string value)
        {
            // Stores the line as index=value, with the number rather than a name before '='.
            _properties[propertieindex] =  propertieindex.ToString() + "=" + value;
        }

        protected string getPropertie(int propertietype)
        {
            string PropVal = string.Empty;

            try
            {

                // Returns the text between the first and second '=', or empty text if there is
                // none; an index outside the array, or no loaded data, is logged and gives null.
                PropVal = _properties[propertietype];
                string[] sp = PropVal.Split('=');
                PropVal = sp.Length > 1 ? sp[1] : string.Empty;
            
            }
            catch (Exception ex)
            {

                Logger_Reader.WriteError(ex, DebugLevel.None);
                return null;

            }

            return PropVal;

        }
        #endregion Protected functions
        public abstract string GetPropertie(string PropertieName);
    }
}
