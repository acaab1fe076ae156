/*
 * Handles an open-payment card on Mifare Classic that keeps its cash data twice, on page A and
 * page B, with a page pointer byte naming the current page. Balance and progress counter are read
 * from the current page, and the shadow getters read the other one. SetBalance writes the new
 * credit, counter and checksum to the other page and then moves the pointer there, so the previous
 * state remains as shadow. Validity dates, groups, price list and card ID sit in single fields;
 * lock, unlock and group actions rewrite them and reset the date checksum.
 */
using System;
using CardReader.Action;
using CardReader.CardHandler.Model;
using CardReader.Control;
using CardReader.Device;
using CardReader.Extenstions;
using CardReader.Helper;

namespace CardReader.CardContent
{
    public class OpenPayment_MifareClassic : CardMemoryBaseMifare_Classic, IUserSegment,ICashSegment,IActionsSegment
    {
          

        /// <summary>
        /// Page pointer values: 0x3A (58) marks page A as current and 0xC5 (197) marks page B. The
        /// getters compare against these numbers.
        /// </summary>
        private struct ActualPage
        {
            public const byte NONE = 0x00;
            public const byte A = 0x3A;
            public const byte B = 0xC5;
            public const byte BB = 0x5C;
        }


        /// <summary>
        /// Lookup keys spelled as the card's field names. Page A uses Credit_1 with the counter
        /// halves ProgressA_1 and ProgressA_2, and page B uses Credit_2 with ProgressB_1 and
        /// ProgressCounterB_2. Names ending in _0 are not tied to a page.
        /// </summary>
        new protected struct FieldNames
        {
            public const string Page = "ADMIN Page pointer_0";
            public const string Layout1 = "ADMIN Layout version_1";
            public const string License1 = "ADMIN License ID_1";
            public const string ProjectId1 = "ADMIN Project ID_1";
            public const string TagType1 = "ADMIN Admin tag type_1";
            public const string CRC_1_1 = "CHECKSUM_1_1";
            public const string Version1 = "Version_1";
            public const string CRC_2_1 = "CHECKSUM_2_1";
            public const string ProgressA_1 = "KCUseCounter_1_1";

            public const string Layout2 = "ADMIN Layout version_2";
            public const string License2 = "ADMIN License ID_2";
            public const string ProjectId2 = "ADMIN Project ID_2";
            public const string TagType2 = "ADMIN Admin tag type_2";
            public const string CRC_3_2 = "CHECKSUM_3_2";
            public const string Version2 = "Version_2";
            public const string CRC_4_2 = "CHECKSUM_4_2";
            public const string ProgressB_1 = "KCUseCounter_2_1";
            public const string CardId = "KeyCard_0";
            public const string MainGroup = "Group_0";
            public const string Subgroup = "SubGroup_0";

            public const string ProgressA_2 = "KCUseCouner_1_2";
            public const string BalanceA = "Credit_1";
            public const string CRC_5_1 = "CHECKSUM_5_1";
            public const string Currency1 = "Currency_1";
            public const string Priceslist1 = "Pricelist_1";
            public const string Deposit1 = "Deposit_1";

            public const string ProgressCounterB_2 = "KCUseCounter_2_2";
            public const string BalanceB = "Credit_2";
            public const string CRC_6_2 = "CHECKSUM_6_2";
            public const string Currency2 = "Currency_2";
            public const string Pricelist_2 = "Pricelist_2";
            public const string Deposit_2 = "Deposit_2";

            public const string CRC_7_1 = "CHECKSUM_7_1";
            public const string CRC_8_2 = "CHECKSUM_8_2";
            public const string ValidFrom_0 = "ValidFrom_0";
            public const string ValidThrough_0 = "ValidThrough_0";
            public const string RebateDate_0 = "RebateDate_0";
            public const string TurnoverLeftDate_0 = "TurnoverLeftDate_0";
            public const string RebateValue_0 = "RebateValue_0";
            public const string TurnoverLeftValue_0 = "TurnoverLeftValue_0";
            public const string RevalueID_0 = "RevalueID_0";
            public const string Pincode_0 = "Pincode_0";
            public const string IdentCode_0 = "IdentCode_0";

        }

        /// <summary>
        /// Erzeugt memmapping Card
        /// </summary>
        /// <param name="keyA">Schlüssel in Bytes</param>
        /// <param name="keyB">Schlüssel in Bytes</param>
        public OpenPayment_MifareClassic( byte[] keyA, byte[] keyB)
            : base(keyA, keyB, "mifareopenpayment")
        {
            CardIDName = FieldNames.CardId;
            _CrcCalculator = new CRC_Calculator(CRC_Calculator.CRCPolynom.CRC16_16_12_5_1, 5330);
        }

        public int GetMainGroup()
        {
            // Groups come from the shared fields Group_0 and SubGroup_0, whichever page is
            // current.
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.MainGroup));
        }

        public int GetSubGroup()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Subgroup));
        }

        public string GetCardID()
        {
            return GetMemoryID();
        }
        
        /// <summary>
        /// Builds the decimal yyyymmdd number, so year 2021, month 3, day 15 gives 20210315. This
        /// is written to the validity fields and read back by GetDateValue.
        /// </summary>
        int getDate(DateTime d)
        {
            return d.Year * 10000 + d.Month * 100 + d.Day;
        }

        /// <summary>
        /// The bytes, read as one hex number, hold the date as the decimal number yyyymmdd. Only
        /// an 8-digit result forms a date; anything else, and all zero bytes, give 1 Jan 0001.
        /// </summary>
        private DateTime GetDateValue(byte[] datear)
        {
            DateTime ret = new DateTime(1,1,1);
            bool isda = false;
            string daystring = string.Empty;
            if (datear != null)
            {
                foreach (var b in datear)
                {
                    // A date counts as set if any byte is non-zero. Each byte adds two hex digits,
                    // so 01 A0 gives "01A0".
                    isda |= b > 0;
                    var str = b.ToString("X");
                    if (str.Length == 1)
                    {
                        str = "0" + str;
                    }
                    daystring += str;
                }
            }

            if (isda)
            {
                daystring = CardReaderFun.ConvertUID(daystring, "1");
                if (daystring.Length == 8)
                {
                    ret=new DateTime(daystring.Substring(0, 4).Get_Int(),daystring.Substring(4, 2).Get_Int(), daystring.Substring(6, 2).Get_Int());
                }
            }
            return ret;
        }

        /// <summary>
        /// Liefert die Gültigkeit bis
        /// </summary>
        /// <returns>Datum</returns>
        public DateTime getValidTo()
        {
            return GetDateValue(GetMemoryValueArray(FieldNames.ValidThrough_0));
        }

        /// <summary>
        /// Liefert die Gültigkeit ab
        /// </summary>
        /// <returns>Datum</returns>
        public DateTime getValidFrom()
        {
            return GetDateValue(GetMemoryValueArray(FieldNames.ValidFrom_0));
        }

        public bool IsValidCard()
        {
            // All three checks run even after one fails. A date whose year is 1900 or less, such
            // as the year 1 that GetDateValue gives for unset fields, is not checked.
            bool iscardvalid = true;
            CRC_ErrorString = string.Empty;
            var cardid = GetCardID();
            LogCardDump(cardid);
            if (!CheckCrcs())
            {
                iscardvalid = false;
            }
            var validfrom = getValidFrom();
            var validto = getValidTo();
            if (validfrom.Year > 1900)
            {
                // The card is invalid when the start lies in the future or the end lies in the
                // past, both compared with local time.
                if (validfrom > DateTime.Now)
                    iscardvalid = false;
            }
            if (validto.Year > 1900)
            {
                if (validto < DateTime.Now)
                    iscardvalid = false;
            }

            return iscardvalid;
        }

        public void SwitchPage()
        {
            // Only A and B are swapped; any other pointer value leaves the card unchanged.
            int actpage = GetActualPage();
            int newpage = 0;
            switch (actpage)
            {
                case (int)ActualPage.A:
                    newpage = (int)ActualPage.B;
                    break;
                case (int)ActualPage.B:
                    newpage = (int)ActualPage.A;
                    break;
                default: return;
            }
            SetValue(newpage, FieldNames.Page, true);
        }

        public int GetActualPage()
        {
            byte[] bytes = GetMemoryValueArray(FieldNames.Page);
            // 0x00 and 0xFF mean no page is set. Each page's counter is then built from its two
            // 2-byte halves, and the page with the higher counter becomes current and is written
            // to the pointer. A at 5 and B at 7 give 197, equal non-zero counters also give 197,
            // and both at 0 give 58 without a write.
            if (bytes[0] == 0x00 || bytes[0]==0xff)
            {
                int pageA = 0;
                int pageB = 0;
                var intarr = new byte[4];
                var cntvalueA = new byte[2];
                var cntvalueB = new byte[2];
                cntvalueA = GetMemoryValueArray(FieldNames.ProgressA_1);
                cntvalueB = GetMemoryValueArray(FieldNames.ProgressA_2);
                intarr[0] = cntvalueA[0];
                intarr[1] = cntvalueA[1];
                intarr[2] = cntvalueB[0];
                intarr[3] = cntvalueB[1];
                pageA = intarr.ByteArray_To_Int();

                cntvalueA = GetMemoryValueArray(FieldNames.ProgressB_1);
                cntvalueB = GetMemoryValueArray(FieldNames.ProgressCounterB_2);
                intarr[0] = cntvalueA[0];
                intarr[1] = cntvalueA[1];
                intarr[2] = cntvalueB[0];
                intarr[3] = cntvalueB[1];
                pageB = intarr.ByteArray_To_Int();
                if (pageA == 0 && pageB == 0)
                {
                    return 58; 
                }
                if (pageA > pageB)
                {
                    SetValue(58, FieldNames.Page, false);
                    return 58;
                }
                SetValue(197, FieldNames.Page, false);
                return 197;
            }
            return bytes[0];

        }

        public decimal GetBalance()
        {
            if (_negativeBalance.HasValue)
                return _negativeBalance.Value;
            string balancestring = string.Empty;
            // A pointer other than 0x3A or 0xC5 gives 0.
            switch(GetActualPage())
            {
                case 0x3A: balancestring = FieldNames.BalanceA;break;
                case 0xC5: balancestring = FieldNames.BalanceB; break;
                default:return 0;
            }
            var ret = GetMemoryValueArray(balancestring);
            return  ret.ByteArray_To_Int();
        }

        public decimal GetShadowBalance()
        {
            string balancestring = string.Empty;
            // Mirror of GetBalance that reads the page that is not current, without the remembered
            // negative amount.
            switch (GetActualPage())
            {
                case 0x3A: balancestring = FieldNames.BalanceB; break;
                case 0xC5: balancestring = FieldNames.BalanceA; break;
                default: return 0;
            }
            var ret = GetMemoryValueArray(balancestring);
            return ret.ByteArray_To_Int();
        }

        public int GetProgressCounter()
        {
            int val = 0;
            byte[] bytearr = new byte[4];
            var b1 = new byte[2];
            var b2 = new byte[2];
            // The first field's two bytes come first in the 4-byte array, so 00 01 and 00 02 give
            // 00 01 00 02. An unknown pointer keeps both arrays zero and gives 0.
            switch (GetActualPage())
            {
                case 0xC5: b1 = GetMemoryValueArray(FieldNames.ProgressB_1); b2 = GetMemoryValueArray(FieldNames.ProgressCounterB_2); break;
                case 0x3A: b1 = GetMemoryValueArray(FieldNames.ProgressA_1); b2 = GetMemoryValueArray(FieldNames.ProgressA_2); break;
            }
            bytearr[0] = b1[0];
            bytearr[1] = b1[1];
            bytearr[2] = b2[0];
            bytearr[3] = b2[1];
            val = bytearr.ByteArray_To_Int();
            return val;
        }

        public int GetShadowProgressCounter()
        {
            int val = 0;
            byte[] bytearr = new byte[4];
            var b1 = new byte[2];
            var b2 = new byte[2];
            // Same assembly as GetProgressCounter, taken from the page that is not current.
            switch (GetActualPage())
            {
                case 0x3A: b1 = GetMemoryValueArray(FieldNames.ProgressB_1); b2 = GetMemoryValueArray(FieldNames.ProgressCounterB_2); break;
                case 0xC5: b1 = GetMemoryValueArray(FieldNames.ProgressA_1); b2 = GetMemoryValueArray(FieldNames.ProgressA_2); break;
            }
            bytearr[0] = b1[0];
            bytearr[1] = b1[1];
            bytearr[2] = b2[0];
            bytearr[3] = b2[1];
            val = bytearr.ByteArray_To_Int();
            return val;
        }

        public void SetBalance(int balancetoset)
        {
            // The counter goes up by one; once it exceeds 0xFFFF it restarts, so 65536 is followed
            // by 0.
            int ProgressCounter = GetProgressCounter();
            if (ProgressCounter > 0xffff)
            {
                ProgressCounter = -1;
            }
            ProgressCounter++;
            var page = GetActualPage();
            string balancestring = string.Empty;
            string crc = string.Empty;
            int newpage = 0;
            // The new credit goes to the page that is not current, together with that page's
            // checksum field, so the current page keeps the old state until the pointer moves.
            switch (page)
            {
                case (int)ActualPage.A: balancestring = FieldNames.BalanceB; crc = FieldNames.CRC_6_2; newpage = (int)ActualPage.B; break;
                case (int)ActualPage.B: balancestring = FieldNames.BalanceA; crc = FieldNames.CRC_5_1; newpage = (int)ActualPage.A; break;
                default: return;
            }
            // Negative balances are written as 0 and remembered for GetBalance until a balance
            // that is not negative is set.
            _negativeBalance = null;
            if (balancetoset < 0)
            {
                _negativeBalance = balancetoset;
                balancetoset = 0;
            }
            var idarr = GetMemoryValueArray(FieldNames.IdentCode_0);
            idarr[0] = (byte)newpage;
            // Order matters here. SetProgressCounter still sees the old pointer and so writes the
            // counter to the same target page. The checksum is set after credit and counter. Only
            // the last step switches the pointer.
            SetValue(balancetoset, balancestring, true);
            SetProgressCounter(ProgressCounter);
            SetCRC_InData(crc, true);
            SetValue(newpage, FieldNames.Page, true);
        }

        /// <summary>
        /// Splits the counter into four bytes and writes bytes 0-1 and 2-3 as two values into the
        /// page that is not current. Called alone, it does not move the pointer, so the value shows
        /// only through GetShadowProgressCounter.
        /// </summary>
        public void SetProgressCounter(int ProgressCounter)
        {
            byte[] bytes = ProgressCounter.Int_ToByteArray(4);
            var page = GetActualPage();
            string progressstringa = string.Empty;
            string progressstringb = string.Empty;
            switch (page)
            {
                case (int)ActualPage.A: progressstringa = FieldNames.ProgressB_1; progressstringb = FieldNames.ProgressCounterB_2; break;
                case (int)ActualPage.B: progressstringa = FieldNames.ProgressA_1; progressstringb = FieldNames.ProgressA_2; break;
                default: return;
            }
            var arr1 = new byte[]{ bytes[0], bytes[1] };
            var arr2 = new byte[]{ bytes[2], bytes[3] };
            SetValue(arr1.ByteArray_To_Int(), progressstringa, true);
            SetValue(arr2.ByteArray_To_Int(), progressstringb, true);
        }

        public int GetPRiceLevel()
        {
            // Read from page A's price list field whichever page is current.
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Priceslist1));
        }

        public override void SetValue(string name, string Value)
        {
            SetValue(GetValueIndex(name), name, Value);
        }

        /// <summary>
        /// Writes the end date and then resets CHECKSUM_7_1 with SetCRC_InData.
        /// </summary>
        public void SetValidTo(DateTime validto)
        {
            int val = getDate(validto);
            SetValue(val, FieldNames.ValidThrough_0, true);
            SetCRC_InData(FieldNames.CRC_7_1, true);
        }

        public void LockCard(CardAction Action)
        {
            // Locking only sets the end date to GesperrtAb, so IsValidCard rejects the card once
            // that moment has passed.
            SetValidTo(Action.GesperrtAb);
        }

        public void UnlockCard(CardAction Action)
        {
            DateTime validfrom = new DateTime(2001, 1, 1);
            DateTime validto = new DateTime(2034, 12, 31);
            // Without an action the card is opened for a fixed default range; with one, both dates
            // come from it.
            if (Action != null)
            {
                validfrom = Action.GueltigAb;
                validto = Action.GesperrtAb;
            }
            var val = getDate(validfrom);
            var val2 = getDate(validto);
            // Both dates are written before CHECKSUM_7_1 is reset, as in SetValidTo.
            SetValue(val, FieldNames.ValidFrom_0, true);
            SetValue(val2, FieldNames.ValidThrough_0, true);
            SetCRC_InData(FieldNames.CRC_7_1, true);
        }

        public void CardTransliterate(CardAction Action)
        {
            // Type 0 sets the lock state, 1 sets groups, and 2 does both; a type above 2 or below
            // 0 changes nothing. Lock states other than Komplett_gesperrt and Nicht_gesperrt are
            // ignored.
            if (Action.ActionType > 2)
            {
                return;
            }

            switch (Action.ActionType)
            {
                case 0: // Sperren
                    switch (Action.gesperrt)
                    {
                        case SperrFlags.Komplett_gesperrt:
                            LockCard(Action);
                            break;
                        case SperrFlags.Nicht_gesperrt:
                            UnlockCard(Action);
                            break;
                    }
                    return;
                case 1:
                    // HGrp and UGrp are nullable; only those given are written.
                    if (Action.HGrp != null)
                    {
                        SetValue(Action.HGrp.Value, FieldNames.MainGroup, true);
                    }
                    if (Action.UGrp != null)
                    {
                        SetValue(Action.UGrp.Value, FieldNames.Subgroup, true);
                    }
                    return;
                case 2:
                    if (Action.HGrp != null)
                    {
                        SetValue(Action.HGrp.Value, FieldNames.MainGroup, true);
                    }
                    if (Action.UGrp != null)
                    {
                        SetValue(Action.UGrp.Value, FieldNames.Subgroup, true);
                    }
                    switch (Action.gesperrt)
                    {
                        case SperrFlags.Komplett_gesperrt:
                            LockCard(Action);
                            break;
                        case SperrFlags.Nicht_gesperrt:
                            UnlockCard(Action);
                            break;
                    }
                    break;
                default: return;
            }
        }

        public void SetGuestServiceValues(Gusthospitality HospitalityValues)
        {
            throw new NotSupportedException();
        }

        public void ResetGuestCard(bool setreset)
        {
            
        }

        public void ActionIsSetted()
        {
        }
        public void SetCardID(string cardid)
        {
            SetValue(FieldNames.CardId, cardid);
        }

        private string GetCurrency()
        {
            var res = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Currency1));
            // A currency of 0 is reported as an empty string.
            if (res == 0)
                return "";
            return res.ToString();
        }
        
        public override void FillStruct(ref CardReaderCardInformation info)
        {
            // GetActualPage may write the pointer when it is unset, so filling the struct can
            // change card memory.
            base.FillStruct(ref info);
            info.StructType = CardInformationType.OPENPAYMENT;
            info.ValidFrom = this.getValidFrom();
            info.ValidTo = this.getValidTo();
            info.Page = this.GetActualPage();
            info.ShadowBalance = this.GetShadowBalance();
            info.ShadowProgressCounter = this.GetShadowProgressCounter();
            // RebateDate_0 goes through the same hex-digit date decoding as the validity dates.
            info.SubventionDate1 = this.GetDateValue(GetMemoryValueArray("RebateDate_0"));
            
        }

        public override void OrderAndOptimizeWritingValues()
        {
            var CrcValuesToRemove = new System.Collections.Generic.List<int>();
        }

    }
}
