/*
 * Maps a LEGIC card with two segments: index 0 holds user data such as user ID, category and price
 * list, and index 1 holds cash data with balance, shadow balance and progress counter. The
 * constructor gives each segment one stamp from the key list. Reads look values up by name and
 * segment index and convert them with MemoryValueConverter. SetBalance writes the cash values and
 * queues CRC entries of segment 1 with AddWritingValue. FillStruct adds category and shadow
 * balance to the base result and marks the card virgin when balance and counter hold set values.
 */
using System;
using System.Collections.Generic;
using CardReader.Action;
using CardReader.CardHandler.Model;
using CardReader.Device;
using CardReader.Extenstions;
using CardReader.Helper;

namespace CardReader.CardContent
{
    public class LegicStdCommonAndCash : CardMemoryLegic, ICashSegment,IUserSegment
    {
        /// <summary>
        /// Value names read from segment 0.
        /// </summary>
        private struct Segment1ValueNames
        {
            public const int CRC_Count = 2;
            public const int SegmentIndex = 0;
            public const string Version = "Segm.-Version";
            public const string CardType = "Card_Type";
            public const string country = "Country";
            public const string Company_Code = "Company_Code";
            public const string SubCartType = "Sub_Card_Type";
            public const string Category = "Category";
            public const string Department = "Department";
            public const string Cost_Center = "Cost_Center";
            public const string CardId = "User_ID";
            public const string PriceList = "Price_List";
            public const string Laguage = "Language";
            public const string CashStamp = "Cash.-Segm.-String";
            public const string Options = "Options";
            public const string ZusatzSegm = "Zus.-Segm.-String";

        }
        /// <summary>
        /// Value names of segment 1, which holds the cash data.
        /// </summary>
        private struct Segment2ValueNames
        {
            public const int CRC_Count = 3;
            public const int SegmentIndex = 1;
            public const string Version = "Segm.-Version";
            public const string currency = "Währung";
            public const string Limits = "Limite";
            public const string Balance = "Value";
            public const string S_AC1 = "S_AC1";
            public const string S_SV1 = "S_SV1";
            public const string Shadow = "Shadow";
            public const string S_AC2 = "S_AC2";
            public const string S_SV2 = "S_SV2";
            public const string Progresscounter = "S_TNI";
        }

        /// <summary>
        /// Stamps are set only when the base found more than one segment. Keys then needs at least
        /// two entries: Keys[0] for segment 0 and Keys[1] for segment 1.
        /// </summary>
        public LegicStdCommonAndCash(List<byte[]> Keys)
            : base("legiccommoncash")
        {
            CardIDName = "User_ID";
            if (_origCardSegments.Count > 1)
            {
                _origCardSegments[0].Stamps = new List<byte[]>() { Keys[0] };
                _origCardSegments[1].Stamps = new List<byte[]>() { Keys[1] };
            }
        }

        public int GetMainGroup()
        {
            return 0;
        }

        public int GetSubGroup()
        {
            return 0;
        }

        public bool IsValidCard()
        {
            // The card ID is read here only to label the logged dump; the result is whatever
            // CrcErrorOccured returns.
            LogCardDump(GetCardID());
            return CrcErrorOccured();
        }

        public string GetCardID()
        {
            return GetMemoryID();
        }

        public void SetCardID(string cardid)
        {
            SetValue(Segment1ValueNames.CardId, cardid);
        }

        public CardReaderCardCategory getCategory()
        {
            // The category is read from segment 0 as an integer and cast straight to the enum, so
            // any number passes through.
            return (CardReaderCardCategory)MemoryValueConverter.GetInt(GetMemoryValueArray(Segment1ValueNames.Category,0));
        }

        public decimal GetBalance()
        {
            return MemoryValueConverter.GetDecimal(GetMemoryValueArray(Segment2ValueNames.Balance,1));
        }

        public int GetProgressCounter()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(Segment2ValueNames.Progresscounter,1));
        }

        public decimal GetShadowBalance()
        {
            return MemoryValueConverter.GetDecimal(GetMemoryValueArray(Segment2ValueNames.Shadow,1));
        }

        /// <summary>
        /// Writes in this order: the balance, the CRC at position 1 of segment 1's CRC list, the
        /// shadow balance set to the same amount, the progress counter plus one, then the CRC at
        /// position 2. The counter is read from memory at that point, so a stored 7 becomes 8.
        /// </summary>
        public void SetBalance(int balancetoset)
        {
            SetValue(balancetoset, 1, Segment2ValueNames.Balance, true);
                
            // A CRC entry is queued only if segment 1 has a CRC list long enough; otherwise the
            // value is written without one.
            if (_origCardCRCs.ContainsKey(1))
            {
                List<CardMemoryCrcBase> Crc2 = _origCardCRCs[1];
                if (Crc2.Count > 1)
                    AddWritingValue(Crc2[1], 1);
            }
            SetValue(balancetoset, 1, Segment2ValueNames.Shadow, true);
            int progresscounter = GetProgressCounter();
            progresscounter++;
            SetValue(progresscounter, 1, Segment2ValueNames.Progresscounter, true);
            if (_origCardCRCs.ContainsKey(1))
            {
                List<CardMemoryCrcBase> Crc2 = _origCardCRCs[1];
                if (Crc2.Count > 2)
                    AddWritingValue(Crc2[2], 1);
            }
        }

        public void SetProgressCounter(int ProgressCounter)
        {
            SetValue(ProgressCounter, Segment2ValueNames.Progresscounter, true);
        }

        public int GetPRiceLevel()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(Segment1ValueNames.PriceList, 0));
        }

        public override void SetValue(string name, string Value)
        {
            // GetValueIndex supplies the segment index for the name, so callers give only the
            // name.
            SetValue(GetValueIndex(name), name, Value);
        }

        public override void FillStruct(ref CardReaderCardInformation info)
        {
            base.FillStruct(ref info);
            info.StructType = CardInformationType.LEGICCOMMON;
            info.CardCategory = getCategory();
            info.ShadowBalance = GetShadowBalance();
            // A card counts as virgin when the balance equals the value of three 0xFF bytes
            // divided by 100 in integer arithmetic and the progress counter is 255.
            if(info.Balance==new byte[]{255,255,255}.ByteArray_To_Int()/100 && info.ProgressCounter==255)
            {
                info.CardReaderCardStatus = CardReaderCardStatus.CARDVIRGIN;
            }

           
        }
    }
}
