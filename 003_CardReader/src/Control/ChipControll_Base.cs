/*
 * Holds the reader settings and registration state that a derived reader class fills in, and turns
 * them into a card memory definition and optional helpers. The constructor stores the project
 * name, copies it into StaticFun.Project and calls the derived FillControllValues. Apart from
 * _SegmentType in SetMemory, this class never assigns the keys, feature bits, registration strings
 * or RegDate that its other methods read. GetMemoryDefinition picks a CardMemoryBase subclass from
 * _SegmentType and records the card project. ValidateBinary checks the registration keys against
 * the machine's network address and sets Activated and ActivationStatus.
 */
using System;
using System.Net.NetworkInformation;
using CardReader.Device;
using CardReader.Logging;
using CardReader.CardContent;
using CardReader.Files;
using CardReader.Action;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using CardReader.Reader;
using System.IO;
using System.Diagnostics;

namespace CardReader.Control
{
    /// <summary>
    /// FillControllValues runs from this constructor. At that point a derived class's field
    /// initializers have run, but its constructor body has not.
    /// </summary>
    public abstract class ChipControll_Base
    {
        #region CardReaderInformations
        /// <summary>
        /// Informations About CardReader
        /// </summary>
        protected CardReaderInformation _CardReaderInformationStruct;
        /// <summary>
        /// Information for Acitvationstatus
        /// </summary>
        protected CardReaderActivationStatus _ActivationStatus;

        public CardReaderInformation crIInformation
        {
            get { return _CardReaderInformationStruct; }
        }


        /// <summary>
        /// Acitvationstatus
        /// </summary>
        public CardReaderActivationStatus ActivationStatus
        {
            get { return _ActivationStatus; }
        }

        /// <summary>
        /// returns AcitvationState
        /// </summary>
        public bool Activated
        {
            get { return _Activated; }
        }



        /// <summary>
        /// ATTENTION: could return Notset if no card is inserted
        /// </summary>
        public CardProjects CardProject
        {
            get { return this._CardProject; }
        }

        /// <summary>
        /// Setting for logging
        /// </summary>
        public String SettingLoggingString
        {
            get { return this._SettingLogging; }
        }


        #endregion

        /// <summary>
        /// Regkeys from Settingfiles
        /// </summary>
        protected String RegKey1, RegKey2, RegKey3;
        /// <summary>
        /// for internal reg check
        /// </summary>
        protected String InternalKey;

        /// <summary>
        /// Date for Activation if no other opportunity in key
        /// </summary>
        protected DateTime RegDate;

        /// <summary>
        /// Protectedattribute for Logger
        /// </summary>
        protected ILogger _Logger => Logger_Reader.Logger;
        /// <summary>
        /// cardkind
        /// </summary>
        protected CardProjects _CardProject;
        /// <summary>
        /// Setting for logging
        /// </summary>
        protected String _SettingLogging;
        /// <summary>
        /// Debugproperty
        /// </summary>
        public DebugLevel DebugLevel
        {
            set { _DebugLevel = value; }
        }

        #region EPurse
        /// <summary>
        /// Switches to the CardReaderAvailableMemorys numbering. newversion stays true afterwards,
        /// so later GetMemoryDefinition calls read _SegmentType the same way. CASINO is false only
        /// for MifareClassicOpenPaymentGID, so through this method the GID case always builds
        /// OpenPaymentGIDMifareClassic with the cash keys; the other cases ignore CASINO.
        /// </summary>
        public CardMemoryBase SetMemory(CardReaderAvailableMemorys memorytype)
        {
            int saved = _SegmentType;

            bool CASINO = memorytype != CardReaderAvailableMemorys.MifareClassicOpenPaymentGID;
            _SegmentType = (int)memorytype;
            // _SegmentType now holds a CardReaderAvailableMemorys, which the new-version branch reads.
            newversion = true;
            CardMemoryBase Memory = GetMemoryDefinition(CASINO);
            return Memory;
        }
        /// <summary>
        /// Builds the memory object for the current _SegmentType and also sets _CardProject and, in
        /// the new numbering, ElectronicPurse. It returns null when no case matches, and
        /// _CardProject then keeps its earlier value. With the default CASINO false, the GID case
        /// takes the cash keys; only an explicit true builds OpenPayment_MifareClassic.
        /// </summary>
        public CardMemoryBase GetMemoryDefinition(Boolean CASINO = false)
        {
            CardMemoryBase Memory = null;

            if (newversion)
            {
                // Purse starts as on. The access-only cases and default turn it off, so an unknown
                // type reports no purse.
                _CardReaderInformationStruct.ElectronicPurse = true;
                switch ((CardReaderAvailableMemorys)_SegmentType)
                {
                    case CardReaderAvailableMemorys.LegicStdCommonCash:
                        _CardProject = CardProjects.legic_std;
                        Memory = new LegicStdCommonAndCash(new List<Byte[]> { userkey, cashKey });
                        break;
                    case CardReaderAvailableMemorys.MifareClassicOpenPayment:
                        _CardProject = CardProjects.mifare_openPayment;
                        Memory = new OpenPayment_MifareClassic(userkey, userkey2);
                        break;
                    case CardReaderAvailableMemorys.LegigPrime_CYRETIX:
                        _CardProject = CardProjects.legic_CYRETIX;
                        Memory = new LegicCYRETIX_Prime(new List<Byte[]> { userkey, userkey2 });
                        break;
                    case CardReaderAvailableMemorys.KabaUser_256K:
                        _CardProject = CardProjects.Kaba_Access_256K;
                        _CardReaderInformationStruct.ElectronicPurse = false;
                        Memory = new Kaba_user_256k(userkey);
                        break;
                    case CardReaderAvailableMemorys.Gantner:
                        _CardProject = CardProjects.Gantner;
                        _CardReaderInformationStruct.ElectronicPurse = false;
                        Memory = new Gantner(userkey);
                        break;
                    case CardReaderAvailableMemorys.Interflex:
                        _CardProject = CardProjects.Interflex;
                        _CardReaderInformationStruct.ElectronicPurse = false;
                        List<Byte[]> interflexKeys = new List<Byte[]>();
                        // A null RequiredKeys makes the ?. expression null, which is not greater
                        // than 0, so only userkey is used. Otherwise every dictionary value is
                        // passed, in enumeration order.
                        if (RequiredKeys?.Count > 0)
                        {
                            interflexKeys = RequiredKeys.Select(el => el.Value).ToList();
                        }
                        else
                        {
                            interflexKeys = new List<Byte[]> { userkey };
                        }
                        Memory = new Interflex(interflexKeys);
                        break;
                    case CardReaderAvailableMemorys.MifareClassicOpenPaymentGID:
                        _CardProject = CardProjects.mifare_openPaymentGID;
                        if (!CASINO)
                        {
                            Memory = new OpenPaymentGIDMifareClassic(cashKey, cashkey2);
                        }
                        else
                        {
                            Memory = new OpenPayment_MifareClassic(userkey, userkey2);
                        }
                        break;
                    case CardReaderAvailableMemorys.Torrelor:
                        _CardProject = CardProjects.onlyCardID;
                        _CardReaderInformationStruct.ElectronicPurse = false;
                        Memory = new Evnolin(userkey, userkey2);
                        break;
                    default:
                        _CardReaderInformationStruct.ElectronicPurse = false;
                        break;
                }
            }
            else
            {
                // Older numbering: the same memory classes, but ElectronicPurse is left unchanged
                // and Interflex always gets only userkey.
                switch ((CardReaderUsersegment)_SegmentType)
                {
                    case CardReaderUsersegment.LegicCommonUser:
                        _CardProject = CardProjects.legic_std;
                        Memory = new LegicStdCommonAndCash(new List<Byte[]> { userkey, cashKey });
                        break;
                    case CardReaderUsersegment.MifareOpenPaymentSiemens:
                        _CardProject = CardProjects.mifare_openPayment;
                        Memory = new OpenPayment_MifareClassic(userkey, userkey2);
                        break;
                    case CardReaderUsersegment.CYRETIX_Prime_Ralsarex:
                        _CardProject = CardProjects.legic_CYRETIX;
                        Memory = new LegicCYRETIX_Prime(new List<Byte[]> { userkey, userkey2 });
                        break;
                    case CardReaderUsersegment.KabaUser_256K:
                        _CardProject = CardProjects.Kaba_Access_256K;
                        Memory = new Kaba_user_256k(userkey);
                        break;

                    case CardReaderUsersegment.Gantner:
                        _CardProject = CardProjects.Gantner;
                        Memory = new Gantner(userkey);
                        break;
                    case CardReaderUsersegment.Interflex:
                        _CardProject = CardProjects.Interflex;
                        Memory = new Interflex(userkey);
                        break;
                }
            }
            if (Memory != null)
            {
                // Bit 4 of _FeatureEnabled, the bit ConvertCardID also returns, is copied into
                // ConverID.
                Memory.ConverID = (_FeatureEnabled & 4) != 0;
            }

            return Memory;
        }
        #endregion

        

   
        #region Fields
        /// <summary>
        /// False reads _SegmentType as CardReaderUsersegment. In this class only SetMemory sets it
        /// true.
        /// </summary>
        protected Boolean newversion = false;
        // Available for use
        protected Boolean _Activated = false;
        /// <summary>
        /// Set once StartActivation launches the program, so this instance never launches it a
        /// second time.
        /// </summary>
        protected Boolean ActivationOpened = false;
        /// <summary>
        /// Bit mask: 1 and 2 choose the action DAO, 4 ConvertCardID and ConverID, 8 skips
        /// registration, 16 the locking helper, 32 CardReaderShowForm, 64 AutoCoding.
        /// </summary>
        protected int _FeatureEnabled = 0;


        protected DebugLevel _DebugLevel = DebugLevel.None;
        /// <summary>
        /// Index for Cardsegment type
        /// </summary>
        protected int _SegmentType = 0;

        /// <summary>
        /// Keys start as empty arrays, so the memory constructors get non-null arrays when no key
        /// was assigned.
        /// </summary>
        protected Byte[] userkey = new Byte[0];
        protected Byte[] cashKey = new Byte[0];
        protected Byte[] userkey2 = new Byte[0];
        protected Byte[] cashkey2 = new Byte[0];
        protected Byte[] commonKey = new Byte[0];
        protected Byte[] commonKey2 = new Byte[0];
        
        public bool intiError = false;

        protected String pr;

        protected Boolean _ErrorOnBinary = false;

        /// <summary>
        /// When it has entries, the Interflex case in the new numbering uses its values instead of
        /// userkey.
        /// </summary>
        public Dictionary<String, Byte[]> RequiredKeys;

       #endregion

        /// <summary>
        /// A null Project leaves pr null, and InitControl then stores an empty string. Exceptions
        /// from FillControllValues are only written to the console, so construction succeeds with
        /// whatever values were set before the failure.
        /// </summary>
        public ChipControll_Base(String Project)
        {
            intiError = false;
            if (Project != null) { pr= Project; }
            InitControl();
        }

        protected void InitControl()
        {
            if (pr != null)
            {
                // StaticFun.Project is static, so the most recently constructed instance decides
                // its value for all of them.
                StaticFun.Project = this.pr;
            }
            else { StaticFun.Project= string.Empty; }
                        
            try { FillControllValues(); }
            catch (Exception ex) { Console.WriteLine(ex.Message + " FillControllValues"); }
        }

      

        /// <summary>
        /// Filling of all Information each Readerspecific
        /// </summary>
        protected abstract void FillControllValues();

        /// <summary>
        ///  if activationerror then put true this in the next handling and set it to false
        /// </summary>
        public Boolean ErrorOnBinary { get { return _ErrorOnBinary; } set { _ErrorOnBinary = value; } }

        


        /// <summary>
        /// allways check internal only when changing new Registrationkeys
        /// </summary>
        protected void ValidateBinary()
        {
            // _Activated ends true only through feature bit 8, a matching RegKey3, or a future
            // RegDate in the finally block.
            _Activated = false;
            UInt64 hardwaredata = 0;
            UInt64 customerdata = 0;
            String internalkeycontrol = String.Empty;

            try
            {
                // unlimited feature: do not check registration
                if ((_FeatureEnabled & 8) != 0)
                {
                    // The finally block still runs after this return, but _Activated is already
                    // true, so it changes nothing.
                    _Activated = true;
                    _ActivationStatus = CardReaderActivationStatus.NoActivationProcessNeeded;
                    return;
                }

                //Control if customerdata (RegKey2) available -
                if (RegKey2 != null && RegKey2 != String.Empty)
                {
                    // RegKey2 must be hex text. Invalid text throws into the catch, which only
                    // logs, and the finally block then sets the status.
                    customerdata = UInt64.Parse(this.RegKey2, System.Globalization.NumberStyles.HexNumber);
                }
                else
                {
                    _ActivationStatus = CardReaderActivationStatus.NoCustomer;
                    return;
                }

                //Control Mac_adress in registration
                if ((RegKey1 == null || RegKey1 == String.Empty)
                    || (RegKey3 == null || RegKey3 == String.Empty))
                {
                    // StartActivation only launches the external program, and validation continues
                    // afterwards.
                    StartActivation();
                }
                else { hardwaredata = UInt64.Parse(this.RegKey1, System.Globalization.NumberStyles.HexNumber); }

                // The int overload gives the first MAC address that WMI reports, as hex digits
                // without separators, for comparison with RegKey1.
                String macnew = RegistrationHelper.GetHardwareInformation(0);

                // if macs are not same 
                if (macnew != this.RegKey1)
                {
                    // if compare with internal key is true
                    if (RegKey3 != string.Empty)
                    {
                        // If that first adapter differs, RegKey1 is still accepted when any local
                        // interface has exactly that address. Otherwise macnew becomes empty.
                        macnew = RegistrationHelper.GetHardwareInformation(this.RegKey1);

                        if (macnew == string.Empty)
                        {
                            StartActivation();

                        }
                    }
                    else { StartActivation(); }

                }

                // Half the key length, used to cut two overlapping hex slices out of RegKey1.
                int length = RegKey1.Length / 2;
                // Key is wrong if macaderess is empty
                if (macnew == string.Empty)
                {
                    // No local address matched RegKey1, so the root check below is skipped.
                    _ActivationStatus = CardReaderActivationStatus.NoCustomer;
                    return;

                }
                else
                {
                    // Example: RegKey1 "001122334455" gives length 6, intern1 = Substring(2, 8) =
                    // "11223344" and intern2 = Substring(4) = "22334455". hardwaredata is then
                    // 0x11223344 + 0x22334455.
                    String intern1 = (RegKey1.Length >= (2 + length + 2) ? RegKey1.Substring(2, length + 2) : string.Empty);
                    String intern2 = (length >= 2 ? RegKey1.Substring(length - 2) : string.Empty);
                    // If RegKey1 is too short for a slice, hardwaredata keeps the whole RegKey1
                    // value parsed earlier, or 0 when that parse was skipped.
                    if (intern1 != string.Empty && intern2 != string.Empty)
                    {
                        hardwaredata = UInt64.Parse(intern1, System.Globalization.NumberStyles.HexNumber)
                       + UInt64.Parse(intern2, System.Globalization.NumberStyles.HexNumber);
                    }
                    // customerdatacalculation
                    customerdata = UInt64.Parse(this.RegKey2, System.Globalization.NumberStyles.HexNumber);
                }


                // The fifth root of the sum is turned into text, and its last eight characters
                // must equal RegKey3.
                UInt64 overall = hardwaredata + customerdata;

                double root = Math.Pow(overall, 0.2);

                // calculate internal check
                string roots = root.ToString();
                // If the text has eight characters or fewer, neither status is set here and the
                // finally block decides.
                if (roots.Length > 8)
                {
                    internalkeycontrol = roots.Substring(roots.Length - 8);

                    // complete phrase wrong
                    if (internalkeycontrol != this.RegKey3)
                    {
                        StartActivation();
                    }
                    else
                    {
                        _ActivationStatus = CardReaderActivationStatus.Activated;
                        _Activated = true;
                    }

                }
            }
            catch (Exception ex)
            {
                _Logger.WriteError(ex);
            }
            finally
            {
                // Cardreader is activated
                if (RegDate.Year > 1)
                {
                    // Year 1 is the year of default(DateTime), so this runs only when RegDate was
                    // set. A future RegDate grants a grace period: _Activated becomes true, and
                    // the status reads NotActivated unless the key check already passed.
                    if (RegDate > DateTime.Now)
                    {
                        if (!_Activated)
                        {
                            _ActivationStatus = CardReaderActivationStatus.NotActivated;
                        }
                        _Activated = true;
                    }
                }
                // still false if nothing do allow acivation
                if (!_Activated)
                {
                    _ActivationStatus = CardReaderActivationStatus.Expired;
                }
            }
        }

        /// <summary>
        /// Relative to the current working directory, activate.exe must exist, and it is started at
        /// most once per instance with the project name as an argument. It does not wait for the
        /// program or change the activation state.
        /// </summary>
        protected void StartActivation()
        {
            if (!ActivationOpened)
            {
                if (File.Exists(ACTIVATION))
                {
                    ActivationOpened = true;
                    Process.Start(ACTIVATION,"mode= Project="+pr);
                }
            }
        }

        /// <summary>
        /// Each call returns a new, initialised DAO. Bit 1 takes precedence over bit 2, and with
        /// neither bit set the result is null.
        /// </summary>
        public ActionDaoBase GetActionDao()
        {
            ActionDaoBase _Dao = null;

            if ((_FeatureEnabled & 1) != 0)
            {
                _Dao = new IActionDao("DravotorIAction");
            }
            else if ((_FeatureEnabled & 2) != 0)
            {
                _Dao = new DravotorActionDao();
            }

            if (_Dao != null)
            {
                _Dao.InitActionDao();
            }

            return _Dao;
        }


        public Boolean CardReaderShowForm
        {
            get { return (_FeatureEnabled & 32) != 0;}
        }

        public Boolean AutoCoding
        {
            get { return (_FeatureEnabled & 64) != 0; }
        }

        /// <summary>
        /// Each call builds a new LockingHelper, which starts watching the ka_sperr directory and
        /// loads its files. The result is null when bit 16 is clear.
        /// </summary>
        public LockingHelper GetLockingHelper()
        {
            LockingHelper helper = null;
            if ((_FeatureEnabled & 16) != 0)
            {
                helper = new LockingHelper("ka_sperr");
            }
            return helper;
        }

        public Boolean ConvertCardID()
        {
            return ((_FeatureEnabled & 4) != 0);
        }

        #region ACTIVATIONSTUFF
        /// <summary>
        /// Name of the Program that opens for Activation
        /// </summary>
        protected const String ACTIVATION = "activate.exe";
        #endregion
    }
}
