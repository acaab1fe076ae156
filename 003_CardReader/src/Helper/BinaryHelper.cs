/*
 * Selects which property data StaticFun reads and wraps a reader for a specific version. SetMode
 * switches the shared StaticFun version and file selector. InitFile checks the first property line
 * for V1.0 or V1.1, creates a CardReaderV1 for the project and lets it load; after that,
 * GetPropertie forwards lookups to it.
 */
using System;

using CardReader.Files;
using CardReader.Logging;

namespace CardReader.Helper
{
    public class BinaryHelper
    {
  
        #region Attributes
        private BinaryReaderBase _Reader;

        #endregion Attributes

        #region Construction / Destruction

        public static void SetMode(int Version)
        {
            switch (Version)
            {
                case 2:
                    StaticFun.Version = 2;
                    // Mode 2 names pccmdata.bin, which BinaryPCCKeys.SetKeys uses; any other value
                    // restores mode 0 with no file name.
                    StaticFun.CFNWE = "pccmdata.bin";
                    break;

                default:
                    StaticFun.Version = 0;
                    StaticFun.CFNWE = null;
                    break;
            }
 
        }

        string Project = null;
        public BinaryHelper()
        {
            // Project starts as empty text; the Project constructor then overwrites it with
            // whatever it is given.
            Project = string.Empty;
        }

        public BinaryHelper(string Project):this()
        {
            this.Project = Project;
        }

        #endregion Construction / Destruction


        #region Properties
        public string GetPropertie(string Name)
        {
            // Returns an empty string until InitFile has created a reader.
            if (_Reader != null)
                return _Reader.GetPropertie(Name);
            else
                return string.Empty;
        }
        #endregion Properties

        #region Public Methods
        public bool InitFile()
        {
            try
            {
                // Undoes the mode 2 that BinaryPCCKeys.SetKeys leaves behind before reading.
                SetMode(0);

                string[] Properties = StaticFun.ReadProperty();
                if (Properties == null)
                {
                    return false;
                }

                if (Properties.Length < 0)
                {
                    return false;
                }

                if (Properties[0] == string.Empty || Properties[0] == null)
                {
                    return false;
                }

                string Version = Properties[0];
                // The first line must look like Version=V1.0; a line without '=' makes Header[1]
                // throw, and the catch turns that into false.
                string[] Header = Version.Split('=');
                switch (Header[1])
                {
                    case "V1.0":
                    case "V1.1":
                        SetMode(0);
                        // The CardReaderV1 constructor also sets StaticFun.Project, which is
                        // shared static state.
                        _Reader = new CardReaderV1(this.Project);
                     break;

                    default:
                        return false;
                }

                // A second read, this time requiring at least 18 lines through the reader's
                // minimum length.
                if (!_Reader.InitFile())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                return false;
            }

            return true;
        }
        #endregion Public Methods

    }
}
