/*
 * Base for card reader command helpers that turn a command enum value into the APDU byte array for
 * the reader. getCommonCommand first takes its context from _commonObjects. The first element
 * there selects a Legic segment, a Mifare Classic sector block or Legic segment information, and
 * an optional second element supplies a memory value. It then dispatches on the enum's type to an
 * abstract or virtual builder, and unknown enum types go to GetDeviceSpecCommands.
 * CardReaderCardInformation holds what was read from a card and prints it according to its
 * information type.
 */
using System;

using CardReader.Logging;
using CardReader.Files;
using CardReader.CardContent;

namespace CardReader.Device
{
    public abstract class CardReaderCommandHelperBase : CardReader.Communication.CommandHelperBase
    {
        protected CardReaderInformation _CardReaderInformations;
        protected CardMemoryValueBase _SvActualSegmentValueBase;
        protected Mifare_ClassicSectorBlocks _ActualMifarClassicBlock;
        protected LegiCardSegment _ActualCardSegment;
        protected  LegicCardSegmentInformation _SegmentInfo;
        /// <summary>
        /// Static, so a single value is shared by every helper instance.
        /// </summary>
        public static byte Readingsector;
		/// <summary>
		/// Reset to false at the start of each getCommonCommand call, before any builder runs.
		/// </summary>
		protected bool GetIDCommand = false;

        protected abstract byte[] GetReaderStdCommands_UID(ReaderStdCommands_UID command);
        protected abstract byte[] GetNewLegicCardCommands(LegicCardCommands command);
        protected abstract byte[] GetNewMifareCardCommands(MifareCardCommands command);

        /// <summary>
        /// When _commonObjects is set it must hold at least one non-null element. Fields from
        /// earlier calls are never cleared, only overwritten by an element of the matching type.
        /// </summary>
        protected override byte[] getCommonCommand(Enum Command)
        {
            GetIDCommand = false;
            _APDU = null;
            if (_commonObjects != null)
            {
                // Types are compared exactly, so an object of a derived type matches none of the
                // branches and sets no field.
                if (_commonObjects[0].GetType() == typeof(LegiCardSegment))
                {
                    _ActualCardSegment = (LegiCardSegment)_commonObjects[0];
                    if (_commonObjects.Length > 1)
                    {
                        _SvActualSegmentValueBase = (CardMemoryValueBase)_commonObjects[1];
                    }
                }
                else if (_commonObjects[0].GetType() == typeof(Mifare_ClassicSectorBlocks))
                {
                    _ActualMifarClassicBlock = (Mifare_ClassicSectorBlocks)_commonObjects[0];
                    if (_commonObjects.Length > 1)
                    {
                        _SvActualSegmentValueBase = (CardMemoryValueBase)_commonObjects[1];
                    }
                }
                else if (_commonObjects[0].GetType() == typeof(LegicCardSegmentInformation))
                {
                    _SegmentInfo = (LegicCardSegmentInformation)_commonObjects[0];
                }
            }
            // Dispatch also compares the exact enum type. The result is kept in _APDU as well as
            // returned and stays null when the builder returns null.
            if (Command.GetType() == typeof(ReaderStdCommands_UID))
            {
                _APDU = GetReaderStdCommands_UID((ReaderStdCommands_UID)Command);
            }
            else if (Command.GetType() == typeof(CardReaderDisplayCommands))
            {
                _APDU = GetCardReaderDisplayCommand((CardReaderDisplayCommands)Command);
            }
            else if (Command.GetType() == typeof(LegicCardCommands))
            {
                _APDU = GetNewLegicCardCommands((LegicCardCommands)Command);
            }
            else if (Command.GetType() == typeof(MifareCardCommands))
            {
                _APDU = GetMifareCardCommands((MifareCardCommands)Command);
           }
            else if (Command.GetType() == typeof(CardReaderGPIOCommands))
            {
                _APDU = GetCardReaderGPIOCommand((CardReaderGPIOCommands)Command);
            }
            else
            {
                _APDU = GetDeviceSpecCommands(Command);
            }
            return _APDU;               
        }

        /// <summary>
        /// Display commands give null unless a derived helper overrides this.
        /// </summary>
        protected virtual byte[] GetCardReaderDisplayCommand(CardReaderDisplayCommands command)
        {
            return null;
        }
        /// <summary>
        /// GPIO commands give null unless a derived helper overrides this.
        /// </summary>
        protected virtual byte[] GetCardReaderGPIOCommand(CardReaderGPIOCommands Command)
        {
            return null; 
        }

        protected byte[] GetMifareCardCommands(MifareCardCommands comman)
        {
            return GetNewMifareCardCommands(comman);
        }


    }
    #region Cardreader Information
    /// <summary>
    /// Card data from a read; StructType decides which fields ToString prints.
    /// </summary>
    public struct CardReaderCardInformation
    {
        public CardInformationType StructType;
        public string UID;
        public string CardId;
        public string CCGID;
        public decimal Balance;
        public decimal ShadowBalance;
        public int SubGroup;
        public int MainGroup;
        public int ProgressCounter;
        public int ShadowProgressCounter;
        public int Page;
        public int PriceList;
        public int AGZ1; 
        public int AGZ2; 

        public DateTime ValidFrom;
        public DateTime ValidTo;
        public DateTime SubventionDate1;
        public DateTime SubventionDate2;
        public CardReaderCardCategory CardCategory;
        public CardStatus CardStatus;
        public CardReaderCardStatus CardReaderCardStatus;
        public CardInvalidStatus CardInvalidStatus;
        public int ActionCounter;
        public uint ActionBooked;
        public bool KSActiv;


        public string MemoryValueString;
        public string CRC_ErrorString;

        /// <summary>
        /// Sets the type to ONLYUID, empties the strings, zeroes balances and counters, and sets
        /// both validity dates to the current time. PriceList, AGZ1, AGZ2, the subvention dates,
        /// ActionCounter and KSActiv keep their values.
        /// </summary>
        public void InitStruct()
        {
            StructType = CardInformationType.ONLYUID;
            CardId = string.Empty;
            UID = string.Empty;
            CCGID = CRC_ErrorString = MemoryValueString = string.Empty;
            ActionBooked = 0;
            Page = MainGroup = SubGroup = ProgressCounter = ShadowProgressCounter = 0;
            Balance = ShadowBalance = 0;
            ValidFrom = ValidTo = DateTime.Now;
            CardCategory = CardReaderCardCategory.EMPLOYEECARD;
            CardStatus = CardStatus.EMPTYCARD;
            CardReaderCardStatus = CardReaderCardStatus.READEREMPTY;
            CardInvalidStatus = CardInvalidStatus.OK;
            MemoryValueString = string.Empty;
            CRC_ErrorString = string.Empty;

        }
        /// <summary>
        /// Clears the card content but keeps UID, StructType, CardCategory, KSActiv and the three
        /// status fields.
        /// </summary>
        public void ResetCardValues()
        {
            MemoryValueString = CRC_ErrorString = string.Empty;
            Balance = ShadowBalance = 0;
            ValidFrom = ValidTo = DateTime.Now;
            CardId = string.Empty;
            Page = MainGroup = SubGroup = ProgressCounter = ShadowProgressCounter = 0;
            CCGID = string.Empty;
            ActionBooked = 0;
        }


        public override string ToString()
        {
            // InitStruct should run first so the strings are empty rather than null. The LEGICASM
            // case calls CCGID.ToString, and a null CRC_ErrorString counts as not empty below.
            string rvalue = " UID:" + UID;
            switch (StructType)
            {
                case CardInformationType.LEGICASM:
                    rvalue += " Type: " + CardInformationType.LEGICASM.ToString();
                    rvalue += " CardId:" + CardId;
                    rvalue += " Balance:" + Balance.ToString();
                    rvalue += " CCGID:" + CCGID.ToString();
                    rvalue += " ProgressCounter:" + ProgressCounter.ToString();
                    rvalue += " KSActiv:" + KSActiv.ToString();
                    rvalue += " MainGroup:" + MainGroup.ToString();
                    rvalue += " SubGroup:" + SubGroup.ToString();
                    rvalue += " ValidFrom:" + ValidFrom.ToString();
                    rvalue += " ValidTo:" + ValidTo.ToString();
                    rvalue += " PriceList:" + PriceList.ToString();
                    rvalue += " ShadowBalance:" + ShadowBalance.ToString();
                   
                    break;
                case CardInformationType.LEGICCOMMON:
                    rvalue += " Type: " + CardInformationType.LEGICCOMMON.ToString();
                    rvalue += " CardId:" + CardId;
                    rvalue += " CardCategory:" + CardCategory.ToString();
                    rvalue += " Balance:" + Balance.ToString();
                    rvalue += " ProgressCounter:" + ProgressCounter.ToString();
                    rvalue += " ShadowBalance:" + ShadowBalance.ToString();
                    break;
                case CardInformationType.ONLYUID:
                    rvalue += " Type: " + CardInformationType.ONLYUID.ToString();
                    rvalue += " CardId:" + CardId;
                    break;
                case CardInformationType.OPENPAYMENT:
                    rvalue += " Type: " + CardInformationType.OPENPAYMENT.ToString();
                    rvalue += " CardId:" + CardId;
                    rvalue += " MainGroup: " + MainGroup;
                    rvalue += " SubGroup:" + SubGroup;
                    rvalue += " ValidFrom:" + ValidFrom.ToString();
                    rvalue += " ValidTo:" + ValidTo.ToString();
                    rvalue += " Page:" + Page.ToString();
                    rvalue += " Balance:" + Balance.ToString();
                    rvalue += " ProgressCounter:" + ProgressCounter.ToString();
                    rvalue += " ShadowBalance:" + ShadowBalance.ToString();
                    rvalue += " ShadowProgressCounter:" + ShadowProgressCounter.ToString();
                    break;
            }
            // CRC errors are appended for every type, including a type with no case, which
            // otherwise prints only the UID.
            if (CRC_ErrorString != string.Empty)
            {
                rvalue += " CRC_Errors:" + CRC_ErrorString;
            }
            return rvalue;

        }
    }
    #endregion
}
