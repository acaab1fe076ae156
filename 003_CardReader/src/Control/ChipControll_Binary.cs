/*
 * Loads the reader's control settings from property lines returned by StaticFun.ReadProperty into
 * inherited state: the information struct, required keys, registration values, feature flags,
 * segment type and card project. Each line is split at '=' and dispatched by its name. Key lines
 * are hex-decoded and stored both in their own fields and in RequiredKeys under the line name. If
 * no lines are read, a built-in default set is used and _ErrorOnBinary is set, which skips
 * ValidateBinary at the end. After the loop, the maker name picks the card type and the
 * user-segment value decides whether the project becomes Online.
 */
using System;
using System.Collections.Generic;
using System.Linq;





using CardReader.Base;
using CardReader.Device;
using CardReader.Extenstions;
using CardReader.Files;
using CardReader.Helper;
using CardReader.Logging;
using CardReader.Reader;

namespace CardReader.Control
{
    public class ChipControll_Binary : ChipControll_Base
    {
        public ChipControll_Binary(string Project)
            : base(Project)
        { }

        protected override void FillControllValues()
        {
            string[] _controllfile = new string[] { };

            _CardReaderInformationStruct = new CardReaderInformation();

            _SettingLogging = string.Empty;

            // A fresh dictionary on each call, so keys from an earlier load do not remain; a
            // repeated key line within one set makes Add throw.
            RequiredKeys = new Dictionary<string, byte[]>();
            string cardtype = string.Empty;
            string cardUserSegmentValuetype = string.Empty;
            string cardCashSegmentValuetype = string.Empty;
            string cardCommonSegmentValuetype = string.Empty;

            // Resets the file selector that BinaryHelper.SetMode(2) sets to pccmdata.bin, giving
            // the same state that SetMode(0) leaves.
            StaticFun.CFNWE = null;

            try
            {
                _controllfile = StaticFun.ReadProperty();
            }
            catch (Exception ex)
            {
                // A read failure is logged and treated like an empty result, so it also ends in
                // the defaults below.
                _Logger.WriteError(ex, DebugLevel.None);
                _controllfile = new string[] { };
            }

            if (_controllfile.Length == 0)
            {
                _ErrorOnBinary = true;
                Logger_Reader.WriteError("Chipcontroll init bin: daten.bin not found!" + Environment.CurrentDirectory, DebugLevel.None);

                _controllfile = new string[]
                {
                    "Version=V1.0",
                    "TxpType=2",
                    "IdentityType=0",
                    "Hersteller=MifareClassic",
                    "UserSegment=0",
                    "CashSegment=0",
                    "CommonSegment=0",
                    "UserKeyA=",
                    "UserKeyB=",
                    "CashKeyA=",
                    "CashKeyB=",
                    "CommonKeyA=",
                    "CommonKeyB=",
                    "RegKey1=",
                    "RegKey2=E00001",
                    "RegKey3=",
                    "RegDate=20131231",
                    "FeatureByte=1"
                };
            }

            // Reset on each call; only a Version line of exactly V1.1 sets it.
            newversion = false;

            // One try covers all parsing. A line without '=' (attrib[1] out of range) or a
            // duplicate key name throws and is logged, which leaves the remaining lines and the
            // card type and project steps undone.
            try
            {
                string Lastvalues = string.Empty;
                foreach (string entry in _controllfile)
                {
                    if (entry == null) continue;

                    Lastvalues += "\"" + entry + "\",";

                    // Split happens at every '=', so attrib[1] holds only the text up to a second
                    // '='.
                    string[] attrib = entry.Split('=');

                    switch (attrib[0])
                    {
                        case "Version":
                            newversion = attrib[1] == "V1.1";
                            break;
                        case "TxpType":
                            // Several types can be separated by ';': the first becomes
                            // SearchTxpType and the full text is kept, so "3;5" gives 3 and "3;5".
                            if (attrib[1].Contains(";"))
                            {
                                string[] more_txp = attrib[1].Split(';');
                                int txp;
                                // A failed parse leaves 0, and the byte cast keeps the low 8 bits,
                                // so 300 becomes 44.
                                int.TryParse(more_txp[0], out txp);

                                _CardReaderInformationStruct.SearchTxpType = (byte)txp;
                                _CardReaderInformationStruct.SearchMoreTXPType = attrib[1];
                            }
                            else
                            {
                                int txp;
                                int.TryParse(attrib[1], out txp);
                                _CardReaderInformationStruct.SearchTxpType = (byte)txp;
                            }

                            _SettingLogging += entry + " -";
                            break;

                        case "IdentityType":
                            int intType;
                            int.TryParse(attrib[1], out intType);
                            // Bit value 2 marks an electronic purse, so 3 gives true and 1 gives
                            // false; this matches the Cash constant in CardReaderIdendityTypes.
                            _CardReaderInformationStruct.ElectronicPurse = (intType & 2) != 0;
                            _CardReaderInformationStruct.IdentityType = intType;
                            _SettingLogging += entry + " -";
                            break;

                        case "Hersteller":
                            cardtype = attrib[1];
                            _SettingLogging += entry + " -";
                            break;

                        case "UserSegment":
                            cardUserSegmentValuetype = attrib[1];
                            _SettingLogging += entry + " -";
                            break;
                        case "CashSegment":
                            cardCashSegmentValuetype = attrib[1];
                            _SettingLogging += entry + " -";
                            break;
                        case "CommonSegment":
                            cardCommonSegmentValuetype = attrib[1];
                            break;

                        #region keys
                        case "UserKeyA":
                            // The hex text is decoded and the bytes go into the field and into
                            // RequiredKeys under the line name.
                            userkey = attrib[1].HexString_To_ByteArray();
                            RequiredKeys.Add(attrib[0], userkey);
                            break;
                        case "UserKeyB":
                            userkey2 = attrib[1].HexString_To_ByteArray();
                            RequiredKeys.Add(attrib[0], userkey2);
                            break;
                        case "CashKeyA":
                            cashKey = attrib[1].HexString_To_ByteArray();
                            RequiredKeys.Add(attrib[0], cashKey);
                            break;
                        case "CashKeyB":
                            cashkey2 = attrib[1].HexString_To_ByteArray();
                            RequiredKeys.Add(attrib[0], cashkey2);
                            break;
                        case "CommonKeyA":
                            commonKey = attrib[1].HexString_To_ByteArray();
                            RequiredKeys.Add(attrib[0], commonKey);
                            break;
                        case "CommonKeyB":
                            commonKey2 = attrib[1].HexString_To_ByteArray();
                            RequiredKeys.Add(attrib[0], commonKey2);
                            break;
                        case "RegKey1":
                            RegKey1 = attrib[1];
                            break;
                        case "RegKey2":
                            RegKey2 = attrib[1];
                            break;
                        case "RegKey3":
                            RegKey3 = attrib[1];
                            break;
                        case "RegDate":
                            // Parsed with the yyyyMMdd pattern, as in 20131231.
                            RegDate = attrib[1].Get_DateTime("yyyyMMdd");
                            break;
                        #endregion
                        case "FeatureByte":
                            // An unparsable value makes _FeatureEnabled 0.
                            int.TryParse(attrib[1], out _FeatureEnabled);
                            break;
                    }
                }

                #region cardtype
                // Only these two maker names are mapped; any other name leaves CartType as the new
                // CardReaderInformation set it.
                switch (cardtype)
                {
                    case "LegicAdvant":
                        _CardReaderInformationStruct.CartType = CardReaderCardTypes.LegicAdvant;
                        break;
                    case "MifareClassic":
                        _CardReaderInformationStruct.CartType = CardReaderCardTypes.MifareClassic;
                        break;
                }
                #endregion cardtype
                #region Buchungsbereich

                int _buch = 0;
                // A non-numeric user segment gives 0.
                int.TryParse(cardUserSegmentValuetype, out _buch);
                _SegmentType = _buch;

                // Old format: identity type 0 selects the Online project, and other types leave
                // _CardProject untouched here.
                if (!newversion)
                {
                    if (_CardReaderInformationStruct.IdentityType == 0)
                    {
                        _CardProject = CardProjects.Online;
                    }
                }
                else
                {
                    CardReaderAvailableMemorys MemType = CardReaderAvailableMemorys.None;

                    try
                    {
                        // Enum.Parse accepts a member name or a number string; unknown text
                        // throws, is logged and leaves None.
                        MemType = (CardReader.Reader.CardReaderAvailableMemorys)Enum.Parse(typeof(CardReader.Reader.CardReaderAvailableMemorys), cardUserSegmentValuetype);
                    }
                    catch (Exception ex)
                    {
                        MemType = CardReaderAvailableMemorys.None;
                        this._Logger.WriteError(ex, CardReader.Logging.DebugLevel.None);
                    }


                    // With no user memory the project becomes Online; any other memory type keeps
                    // the current project.
                    if (MemType == CardReaderAvailableMemorys.None)
                    {
                        _CardProject = CardProjects.Online;
                    }
                }

                #endregion Buchungsbereich

            }
            catch (Exception ex)
            {
                _Logger.WriteError(ex, DebugLevel.None);
            }

            // Skipped after the default fallback, so the built-in set is not validated.
            if (!_ErrorOnBinary)
                ValidateBinary();
        }
    }
}
