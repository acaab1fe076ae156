/*
 * Maps named fields of a card memory segment and keeps each primary field and its "_sh" shadow
 * copy consistent. Callers read values through typed getters and change them through SetValue
 * calls that write both copies and then refresh the matching CRC field with SetCRC_InData. Most
 * changes end with SetProgressCounter(-1), which raises the progress counter at most once until
 * GetCardID clears the ProgressCounterSetted and ActionCounterSetted flags.
 * PrepareRepairDataForCard checks the CRCs of the two progress counters to decide whether
 * primaries are copied to shadows or shadows back to primaries. The string SetValue overload
 * parses a "|"-separated name=value list and passes each accepted entry to the two-argument
 * SetValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using CardReader.Action;
using CardReader.CardHandler.Model;
using CardReader.Device;
using CardReader.Logging;
using CardReader.Extenstions;
using CardReader.Helper;

namespace CardReader.CardContent
{    
    /// <summary>
    /// The base is built with the layout key "cyretix_prime". Every field read or written below is
    /// looked up by one of the string names in FieldNames.
    /// </summary>
    public class LegicCYRETIX_Prime: CardMemoryLegic, IUserSegment, ICashSegment, IActionsSegment
    {
        /// <summary>
        /// Field names used for lookups. A name ending in "_sh" is the shadow copy of the field
        /// without that suffix. Each CRC_ name is refreshed in this class right after the fields it
        /// is paired with are written.
        /// </summary>
        private struct FieldNames
        {
            public const string SSC				= "SSC";
			public const string SC				= "SC";
			/// <summary>
			/// Maps to "User_ID". Its bytes are rendered as hex by GetCardID, by GetMatrixString
			/// and by the card id check in PrepareRepairDataForCard.
			/// </summary>
			public const string CardId     		= "User_ID";
            public const string IDCC     			= "IDCC";
			public const string TMPF     			= "TMPF";
			/// <summary>
			/// Maps to "Sal". Writes always go to both Sal and Sal_sh, and are followed by a
			/// refresh of CRC_Balance.
			/// </summary>
			public const string Balance   		= "Sal";
			public const string CRC_Balance		= "CRC_Sal";
			public const string Sal_sh   			= "Sal_sh";
			public const string SubGroup  		= "SubGroup";
			/// <summary>
			/// Used as spelled for every read and write of the main group. GetMatrixString reports
			/// this field as FIRMA.
			/// </summary>
			public const string MainGoup  		= "MainGroup";
			public const string PriceList 		= "Price_List";
			public const string CRC_Hg_UG_PL_KS 	= "CRC_Hg_UG_PL_KS";
			public const string va1 				= "x1";
			public const string Sal2 				= "Sal2";
			public const string Stat 				= "Stat";
			public const string CRC_Sal2_Stat 	= "CRC_Sal2_Stat";
			public const string va2 				= "x2";
			public const string Sal2_sh 			= "Sal2_sh";
			public const string Stat_sh 			= "Stat_sh";
			public const string CRC_Sal2_Stat_sh	= "CRC_Sal2_Stat_sh";
			public const string AGZ1 				= "AGZ1";
			public const string DM_zusDate1 		= "DM_zusDate1";
			public const string CRC_DM_zus1 		= "CRC_DM_zus1";
			public const string AGZ1_sh 			= "AGZ1_sh";
			public const string DM_zusDate1_sh 	= "DM_zusDate1_sh";
			public const string CRC_DM_zus1_sh 	= "CRC_DM_zus1_sh";
			public const string AGZ2 				= "AGZ2";
			public const string DM_zusDate2 		= "DM_zusDate2";
			public const string CRC_DM_zus2 		= "CRC_DM_zus2";
			public const string AGZ2_sh 			= "AGZ2_sh";
			public const string DM_zusDate2_sh 	= "DM_zusDate2_sh";
			public const string CRC_DM_zus2_sh 	= "CRC_DM_zus2_sh";
			/// <summary>
			/// The ProgressCounter fields and their CRCs get their own ranks in GetValuePriority.
			/// Every other field falls to rank 2 or rank 5.
			/// </summary>
			public const string ProgressCounter 	= "ProgressCounter";
			public const string CRC_Progress 	    = "CRC_Progress";
			public const string ProgressCounter_sh= "ProgressCounter_sh";
			public const string CRC_Progress_sh	= "CRC_Progress_sh";
			public const string va6				= "x6";
			public const string ValidTo			= "ValidTo";
			public const string Version			= "Version";
			public const string va7				= "x7";
			public const string Crc_ValidToVersion= "Crc_ValidToVersion";
			public const string va8				= "x8";
			public const string KST_EventNumber	= "KST_EventNumber";
			public const string Currency 			= "Currency";
			public const string CRC_KST_Cur  		= "CRC_KST_Cur";
			public const string KST_EventNumber_sh= "KST_EventNumber_sh";
			public const string Currency_sh   	= "Currency_sh";
			public const string CRC_KST_Cur_sh    = "CRC_KST_Cur_sh";
			/// <summary>
			/// Read only by GetMatrixString.
			/// </summary>
			public const string MSN               = "MSN";
			public const string MCC               = "MCC";
        }
        /// <summary>
        /// Fixed value written to Stat and Stat_sh whenever credit is written or repaired.
        /// PrepareRepairDataForCard rewrites either field if it holds anything else.
        /// </summary>
        private const byte Stat_C = 160;
        /// <summary>
        /// Values that SetGuestServiceValues writes to turn a card into a guest service card.
        /// </summary>
        protected struct HospitalityConstants
        {
            /// <summary>
            /// Bit OR'ed into the price list byte. With value 32 (binary 100000), price list 5 is
            /// stored as 37 while the flag is on, and GetPRiceLevel returns 5 again.
            /// </summary>
            public const byte KS_FLAG = 32;

            public const int MainGroup = 222;

            public const int SubGroup = 255;
        }
		/// <summary>
		/// Values for the TMPF field. IsValidCard rejects a card only when the first TMPF byte
		/// equals LockedGuestCard; any other byte passes that check.
		/// </summary>
		private const byte LockedGuestCard = 199;
		private const byte unlockedGuestCard = 201;
                        
		/// <summary>
		/// CRC fields are computed with an LRC8 calculator. The keys are copied into a new list,
		/// but the byte arrays themselves are shared, and they go to the first original segment
		/// only. If no segment exists, the keys are dropped. Comparer is installed so that values
		/// are ordered by GetValuePriority.
		/// </summary>
		public LegicCYRETIX_Prime(List<byte[]> keys):base("cyretix_prime")
		{
			this._CrcCalculator = new CRC_Calculator(CRC_Calculator.CRCPolynom.LRC8);
			if(this._origCardSegments.Count >0)
			{
				this._origCardSegments[0].Stamps = new List<byte[]>(keys);
			}
            _Comparer = Comparer;
		}
        
        /// <summary>
        /// Gives a rank to each field name. ProgressCounter is 1, every other primary field is 2,
        /// CRC_Progress is 3, ProgressCounter_sh is 4, other shadow names are 5 and CRC_Progress_sh
        /// is 6. The primary counter therefore sorts first and the shadow counter's CRC sorts last.
        /// </summary>
        protected override int GetValuePriority(string Valuename)
        {
			switch(Valuename)
			{
				case "ProgressCounter": return 1;
				case "CRC_Progress": return 3;
				case "ProgressCounter_sh": return 4;
				case "CRC_Progress_sh": return 6;
				default:
					// Contains is case-sensitive and matches "sh" anywhere in the name, not only
					// as a suffix.
					if(Valuename.Contains("sh"))
						return 5;
					break;
			}
            return 2;
        }
        
        /// <summary>
        /// Orders by rank first, and uses the values' own CompareTo only when both ranks are equal.
        /// For example, Sal (rank 2) always sorts before Sal_sh (rank 5), whatever CompareTo would
        /// return.
        /// </summary>
        private int Comparer(CardMemoryValueBase c1, CardMemoryValueBase c2)
        {
            int c1p = GetValuePriority(c1.ValueName);
            int c2p = GetValuePriority(c2.ValueName);
            if (c1p == c2p)
                return c1.CompareTo(c2);
            
            else
            {
                if (c1p > c2p)
                    return 1;
                else
                    return -1;
            }
        }
        
        /// <summary>
        /// Repairs inconsistent primary and shadow fields. The direction depends on which progress
        /// counter CRC checks out, and each copied group is logged into repairedData.
        /// </summary>
        public override void PrepareRepairDataForCard() 
        {
			// Both flags start false, so a CRC entry missing from the list counts as a failed
			// copy.
			bool ProgressCounterIsCorrect = false;
			bool ProgressCounterSHIsCorrect = false;
			
			if(_origCardCRCs!=null && _origCardCRCs.Count > 0 )
			{
				// Only the CRC list of the first segment is checked.
				foreach(CardMemoryCrcBase actualcrc in _origCardCRCs[0])
				{
					if(actualcrc.ValueName == FieldNames.CRC_Progress)
					{
						ProgressCounterIsCorrect = CalculateC_CRC8(actualcrc);
					}
					else if(actualcrc.ValueName == FieldNames.CRC_Progress_sh)
					{
						ProgressCounterSHIsCorrect = CalculateC_CRC8(actualcrc);
					}
				}
            }
			StringBuilder repairedData = new StringBuilder();
			// Both counters are read before anything is changed. The branch tests below use these
			// snapshot values.
			int ProgressCounter = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter));
			int ProgressCounter_sh = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter_sh));
			int VZ = 0;
			string cardIDString = "000000";

            // Extracts VZ and card_id from the pending value string, and each must be followed by
            // "|". For "|VZ=12|card_id=00A1B2|", Substring(0,6) gives "|VZ=12", so VZ becomes 12;
            // Substring(7,14) gives "card_id=00A1B2", so the card id becomes "00A1B2". If the VZ
            // text does not parse, VZ stays 0.
            if (_SetValueString != string.Empty)
            {
                int pos1 = _SetValueString.IndexOf("|VZ");
                int pos2 = _SetValueString.IndexOf("|", pos1 + 1);
                string VZval = _SetValueString.Substring(pos1, pos2 - pos1);
                VZval = VZval.Replace("|VZ=", "");
                int.TryParse(VZval, out VZ);

                int pos1b = _SetValueString.IndexOf("card_id=");
                int pos2b = _SetValueString.IndexOf("|", pos1b + 1);
                cardIDString = _SetValueString.Substring(pos1b, pos2b - pos1b);
                cardIDString = cardIDString.Replace("card_id=", "");
            }
			
			// Special case: the pending VZ equals both stored counters, the shadow CRC fails and
			// the card id matches. The shadow counter is then set one below VZ (12 becomes 11),
			// the shadow is marked good and the primary is marked bad. That steers control into
			// the shadow-to-primary branch below.
			if(VZ == ProgressCounter_sh && VZ == ProgressCounter &&
				!ProgressCounterSHIsCorrect && cardIDString == MemoryValueConverter.GetHexString(GetMemoryValueArray(FieldNames.CardId)))
			{
                SetValue(VZ - 1, FieldNames.ProgressCounter_sh,true);
				ProgressCounterSHIsCorrect = true;
				ProgressCounterIsCorrect = false;
			} 
			
			// Primary CRC passes and shadow CRC fails. Each primary group that differs from its
			// shadow is copied into the shadow.
			if(! ProgressCounterSHIsCorrect & ProgressCounterIsCorrect) // TO SH
			{
                if (!CompareValues(FieldNames.Balance, FieldNames.Sal_sh))
				{
					repairedData.Append("Balance to Sal_sh|");
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Balance)), FieldNames.Sal_sh, true);
                }

                if (!CompareValues(FieldNames.Sal2, FieldNames.Sal2_sh))
				{
					repairedData.Append("Sal2 to Sal2_sh|");
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Sal2)), FieldNames.Sal2_sh, true);

                    // Stat_sh is forced to Stat_C together with the credit, so that
                    // CRC_Sal2_Stat_sh is rebuilt over both fields.
                    SetValue(Stat_C, FieldNames.Stat_sh,true);
                    SetCRC_InData(FieldNames.CRC_Sal2_Stat_sh, true);
                }

                // The counter is copied when either the value or its CRC byte differs from the
                // shadow.
                if (!CompareValues(FieldNames.ProgressCounter,FieldNames.ProgressCounter_sh) ||
                !CompareValues(FieldNames.CRC_Progress, FieldNames.CRC_Progress_sh))
				{
					repairedData.Append("ProgressCounter to ProgressCounter_sh|");
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter)), FieldNames.ProgressCounter_sh,true);		
                    SetCRC_InData(FieldNames.CRC_Progress_sh, true);
                }

                // The date and AGZ1 share one CRC, so both are copied together and the CRC is
                // rebuilt once.
                if (!CompareValues(FieldNames.DM_zusDate1, FieldNames.DM_zusDate1_sh) ||
                !CompareValues(FieldNames.AGZ1, FieldNames.AGZ1_sh) ||
                !CompareValues(FieldNames.CRC_DM_zus1, FieldNames.CRC_DM_zus1_sh))
				{
					repairedData.Append("DM_zusDate1 to DM_zusDate1_sh + AGZ also|");
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.DM_zusDate1)), FieldNames.DM_zusDate1_sh, true);
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ1)), FieldNames.AGZ1_sh, true);
                    SetCRC_InData(FieldNames.CRC_DM_zus1_sh, true);
                }


                if (!CompareValues(FieldNames.DM_zusDate2, FieldNames.DM_zusDate2_sh) ||
                !CompareValues(FieldNames.AGZ2, FieldNames.AGZ2_sh) ||
                !CompareValues(FieldNames.CRC_DM_zus2, FieldNames.CRC_DM_zus2_sh))
				{
					repairedData.Append("DM_zusDate2 to DM_zusDate2_sh + AGZ also|");
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.DM_zusDate2)), FieldNames.DM_zusDate2_sh, true);
                    SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ2)), FieldNames.AGZ2_sh, true);
                    SetCRC_InData(FieldNames.CRC_DM_zus2_sh, true);
                }
			}
			else 
			{	
				// Shadows are copied to primaries when the primary CRC fails, which includes the
				// case where both CRCs fail. They are also copied when both CRCs pass and the
				// primary counter is above the shadow, for example primary 8 and shadow 7. When
				// both pass and the primary is at or below the shadow, nothing is copied.
				if((ProgressCounterIsCorrect && ProgressCounterSHIsCorrect && ProgressCounter > ProgressCounter_sh) || !ProgressCounterIsCorrect) // TO GENERAL
				{					
                    if (!CompareValues(FieldNames.Balance, FieldNames.Sal_sh))
					{
						repairedData.Append("shadowbalance to balance|");
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Sal_sh)), FieldNames.Balance, true);
                        SetCRC_InData(FieldNames.CRC_Balance, true);
                    }

                    if (!CompareValues(FieldNames.Sal2, FieldNames.Sal2_sh))
					{
						repairedData.Append("Sal2_sh to Sal2|");
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Sal2_sh)),FieldNames.Sal2,true);

                        SetValue(Stat_C, FieldNames.Stat,true);
                        SetCRC_InData(FieldNames.CRC_Sal2_Stat, true);
                    }

                    if (!CompareValues(FieldNames.ProgressCounter, FieldNames.ProgressCounter_sh))
					{
						repairedData.Append("ProgressCounter_sh to ProgressCounter|");
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter_sh)), FieldNames.ProgressCounter,true);
                        SetCRC_InData(FieldNames.CRC_Progress, true);
							
                    }

                    if (!CompareValues(FieldNames.DM_zusDate1, FieldNames.DM_zusDate1_sh) ||
                    !CompareValues(FieldNames.AGZ1, FieldNames.AGZ1_sh) ||
                    !CompareValues(FieldNames.CRC_DM_zus1, FieldNames.CRC_DM_zus1_sh))
					{
						repairedData.Append("DM_zusDate1_sh to DM_zusDate1 + AGZ also|");
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.DM_zusDate1_sh)), FieldNames.DM_zusDate1, true);
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ1_sh)), FieldNames.AGZ1, true);
                        SetCRC_InData(FieldNames.CRC_DM_zus1, true);
                    }


                    if (!CompareValues(FieldNames.DM_zusDate2, FieldNames.DM_zusDate2_sh) ||
                    !CompareValues(FieldNames.AGZ2, FieldNames.AGZ2_sh) ||
                    !CompareValues(FieldNames.CRC_DM_zus2, FieldNames.CRC_DM_zus2_sh))
					{
						repairedData.Append("DM_zusDate2_sh to DM_zusDate2 + AGZ also|");
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.DM_zusDate2_sh)), FieldNames.DM_zusDate2, true);
                        SetValue(MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ2_sh)), FieldNames.AGZ2, true);
                        SetCRC_InData(FieldNames.CRC_DM_zus2, true);
                    }
				}
			}
            
			// Runs after either branch. Stat and Stat_sh are checked separately against Stat_C,
			// and only the CRC of the copy that is rewritten is refreshed.
			byte[] Stat_C_Array = new byte[] { Stat_C }; 

            if (!CompareArrays(Stat_C_Array, GetMemoryValueArray(FieldNames.Stat)))
			{
				repairedData.Append("Stat");
                SetValue(Stat_C, FieldNames.Stat, true);
                SetCRC_InData(FieldNames.CRC_Sal2_Stat, true);
            }

            if (!CompareArrays(Stat_C_Array, GetMemoryValueArray(FieldNames.Stat_sh)))
			{
				repairedData.Append(FieldNames.Stat_sh);
                SetValue(Stat_C, FieldNames.Stat_sh, true);
                SetCRC_InData(FieldNames.CRC_Sal2_Stat_sh, true);
            }

            // The log entry is written even when no group was repaired, in which case the text is
            // empty.
            CardReader.Logging.Logger_Reader.WriteEntry("RepairCardData", repairedData.ToString());
        }
        
        /// <summary>
        /// Appends one line to "inkonsistentsonreader.pcslog" in a "log" folder under the working
        /// directory. The line holds a minute-precision timestamp, the card id and the pending
        /// value string if there is one. Calling GetCardID here also clears both per-cycle counter
        /// flags.
        /// </summary>
        protected void WritePossibleOTra()
        {
            StringBuilder _entry = new StringBuilder("");
            if (_SetValueString != "")
            {
                _entry.Append("Transaction marked as false--");
                _entry.Append("Values to book:" + _SetValueString);
            }            
            // The folder is created on first use so that the StreamWriter does not fail on a
            // missing directory.
            if (!Directory.Exists("log"))
                Directory.CreateDirectory("log");

            using (StreamWriter Stw = new StreamWriter(Path.Combine("log", "inkonsistentsonreader.pcslog"), true))
            {
                Stw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "; Karte:" + GetCardID() + (_entry.ToString() != ""? " - Werte:" + _entry.ToString():""));
            }
        }

        /// <summary>
        /// Returns true when nothing is pending. It returns false when asked about
        /// ProgressCounter_sh directly, or when the pending writes of segment 0 include
        /// ProgressCounter_sh.
        /// </summary>
        public override bool IsWritingOK(string ActValueName = "")
        {
            if (_WritingValues == null)
                return true;
            else if(ActValueName == FieldNames.ProgressCounter_sh)
            {
                // Only the direct name check writes the log line. A match found in the pending
                // list returns false without logging.
                WritePossibleOTra();
                return false;
            }
            else
            {
                if (_WritingValues.Count > 0)
                {

                    if (_WritingValues.ContainsKey(0))
                    {
                        foreach (CardMemoryValueBase t in _WritingValues[0])
                        {
                            if (t.ValueName == FieldNames.ProgressCounter_sh)
                                return false;
                        }
                    }
                }
                return true;
            }

        }
        /// <summary>
        /// Builds "SSC-SC-cardid". The first part is the first SSC byte in decimal, the second is
        /// the SC bytes read as one big-endian hex number in decimal, and the last is the card id
        /// in hex. For example, SSC 3, SC bytes 01 02 (hex 0102, that is 258) and card id 00A1B2
        /// give "3-258-00A1B2". Without SC the result starts with "-".
        /// </summary>
        public string GetCardID()
        {
			// Clearing these flags lets the next SetProgressCounter(-1) and ActionIsSetted
			// increment again. IsValidCard and WritePossibleOTra both call this method, so they
			// clear the flags too.
			ActionCounterSetted = false;
			ProgressCounterSetted = false;
            string cardid = MemoryValueConverter.GetHexString(GetMemoryValueArray(FieldNames.CardId));
            string identificationid = string.Empty;
            byte[] sscarr = GetMemoryValueArray(FieldNames.SC);

            if (sscarr != null)
            {
                // Only the first SSC byte is used, and SSC is read only when SC exists.
                byte[] sscarrshort = GetMemoryValueArray(FieldNames.SSC);
                identificationid = Convert.ToString(sscarrshort[0]);

                string hexresult = string.Empty;
                foreach (byte b in sscarr)
                {
                    hexresult += b.ToString("X2");
                }

                // ulong.Parse throws OverflowException when SC holds more than 8 bytes.
                identificationid += "-" + ulong.Parse(hexresult, System.Globalization.NumberStyles.HexNumber);
            }
            
            return identificationid + "-" + cardid;
        }

        public int GetMainGroup()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.MainGoup));
        }

        public  int GetSubGroup()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.SubGroup));
        }

        /// <summary>
        /// ActionType 1 leaves the lock state as it is; writes already pending in this cycle are
        /// kept. Groups and price list are then written with one shared checksum, and the KS flag
        /// is kept on the price list if it is already active.
        /// </summary>
        public void CardTransliterate(CardAction Action)
        {
			// The lock state changes only when ActionType is not 1, and only for the two listed
			// flag values; any other flag leaves ValidTo as it is.
			if(Action.ActionType != 1)
			{
				switch(Action.gesperrt)
				{
					case SperrFlags.Komplett_gesperrt: LockCard(Action);break;
					case SperrFlags.Nicht_gesperrt: UnlockCard(Action);break;
				}
			}
            
			if(Action.HGrp != null)
				SetValue(Action.HGrp.Value,FieldNames.MainGoup,true);
			
			if(Action.UGrp != null)
				SetValue(Action.UGrp.Value,FieldNames.SubGroup,true);
			
			if(Action.PriceList != null)
			{
				int newpl = Action.PriceList.Value;
				// While KS is active, a new price list of 6 is written as 38 (6 | 32).
				if(IsKSAktiv())
				{
					newpl = newpl | HospitalityConstants.KS_FLAG;
				}
				SetValue(newpl,FieldNames.PriceList,true);
			}
			
			// One CRC covers main group, subgroup and price list, so it is rebuilt once when any
			// of them was given.
			if(Action.HGrp != null || Action.UGrp != null || Action.PriceList != null)
			{
				SetCRC_InData(FieldNames.CRC_Hg_UG_PL_KS,true);
			}
			
            // A cost center number is written to both event number fields, and Convert.ToInt32
            // throws on non-numeric text. Without a cost center number, the action counter is set
            // to Action.Zaehler instead.
            if (Action.CostCenterNumber != null && Action.CostCenterNumber != string.Empty)
            {
                SetValue(Convert.ToInt32(Action.CostCenterNumber), FieldNames.KST_EventNumber,true);

                SetValue(Convert.ToInt32(Action.CostCenterNumber), FieldNames.KST_EventNumber_sh,true);

                SetCRC_InData(FieldNames.CRC_KST_Cur,true);
                SetCRC_InData(FieldNames.CRC_KST_Cur_sh,true);
            }
            else
            {
                SetActionCounter(Action.Zaehler);
            }
            
            // Has no effect if the counter was already raised since the last GetCardID.
            SetProgressCounter(-1);
        }

        /// <summary>
        /// ResetKS only rewrites the price list without the KS flag. Otherwise the card gets the KS
        /// flag, a ValidTo, the fixed hospitality groups and the consumation id as event number,
        /// and the progress counter is raised.
        /// </summary>
        public void SetGuestServiceValues(Gusthospitality HospitalityValues)
        {
            if (!HospitalityValues.ResetKS)
            {
                // A price level of 0 means keep the card's stored level. The stored value may
                // already carry the flag, and OR-ing again leaves it unchanged: 37 | 32 = 37.
                if (HospitalityValues.PriceLevel == 0)
                {
                    int oriPricelevel = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.PriceList));
					if(oriPricelevel != HospitalityValues.PriceLevel)
					{
						HospitalityValues.PriceLevel = oriPricelevel;
					}
                }

                int pricelevelInt = HospitalityValues.PriceLevel;
                               
                pricelevelInt = pricelevelInt | HospitalityConstants.KS_FLAG;
                                                
                SetValue(pricelevelInt,"Price_List", true);
                
                SetValidTo(HospitalityValues.ConsumationDate);
                
                SetValue(HospitalityConstants.SubGroup,"SubGroup", true);
                SetValue(HospitalityConstants.MainGroup,"MainGroup", true);
                SetCRC_InData("CRC_Hg_UG_PL_KS",true);
                              
                int KstEventid = 0;
                // A non-numeric consumation id leaves KstEventid at 0, and 0 is written to both
                // event number fields.
                int.TryParse(HospitalityValues.ConsumationId, out KstEventid);
                SetValue(KstEventid, FieldNames.KST_EventNumber,true);
                SetValue(KstEventid, FieldNames.KST_EventNumber_sh,true);
                SetCRC_InData(FieldNames.CRC_KST_Cur,true);
                SetCRC_InData(FieldNames.CRC_KST_Cur_sh,true);
                SetProgressCounter(-1);
            }
            else
            {
                // GetPRiceLevel strips the KS flag, so writing its result back turns KS off. For
                // example, a stored 37 becomes 5.
                int oriPriceLevel = GetPRiceLevel();
                SetValue(oriPriceLevel,"Price_List", true);
                SetCRC_InData("CRC_Hg_UG_PL_KS",true);
            }
            
        }

        /// <summary>
        /// XOR clears the flag only when it is set: 37 gives 5 and 5 stays 5.
        /// </summary>
        public int GetPRiceLevel()
        {
            int pl = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.PriceList));
            if ((pl & HospitalityConstants.KS_FLAG) != 0)
                return pl ^ HospitalityConstants.KS_FLAG;
            else
                return pl;
        }

        public DateTime getValidTo()
        {
            return ByteArrayExtension.ByteArray_To_DateTime_CYRETIXFormat(GetMemoryValueArray(FieldNames.ValidTo));
        }

        public  DateTime getSubvent1()
        {
            return ByteArrayExtension.ByteArray_To_DateTime_DosFormat(GetMemoryValueArray(FieldNames.DM_zusDate1));
        }

        public int GetAGZ1()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ1));
        }

        public int GetAGZ2()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ2));
        }

        public  DateTime getSubvent2()
        {
            return ByteArrayExtension.ByteArray_To_DateTime_DosFormat(GetMemoryValueArray(FieldNames.DM_zusDate2));
        }

        /// <summary>
        /// Always returns DateTime.MinValue (year 1), so IsValidCard skips its ValidFrom checks.
        /// </summary>
        public DateTime getValidFrom()
        {
            return new DateTime();
        }


        /// <summary>
        /// Locks by moving ValidTo to GesperrtAb. IsValidCard then rejects the card once that day
        /// has ended.
        /// </summary>
        public void LockCard(CardAction ActionTodo)
        {
            SetValidTo(ActionTodo.GesperrtAb);
        }

        /// <summary>
        /// The date goes through the card's byte format and is written as an int. The CRC it shares
        /// with Version is then rebuilt.
        /// </summary>
        protected void SetValidTo(DateTime ValidTo)
        {
            byte[] newvalidto = DateTimeExtension.DateTime_To_ByteArray_CYRETIXFormat(ValidTo);
            SetValue(MemoryValueConverter.GetInt(newvalidto),FieldNames.ValidTo,true);
            SetCRC_InData(FieldNames.Crc_ValidToVersion, true);
        }

        /// <summary>
        /// A null action, or a GesperrtAb in year 1999 or earlier, falls back to the fixed default
        /// end date.
        /// </summary>
        public void UnlockCard(CardAction Action)
        {
            DateTime Validto = new DateTime(2034, 12, 31);
            if(Action != null)
            {
                if (Action.GesperrtAb.Year > 1999)
                    Validto = Action.GesperrtAb;
            }
            SetValidTo(Validto);
        }


        /// <summary>
        /// Credit is kept in Sal2 and subtracted here. Sal 500 with Sal2 0 gives 500; Sal 0 with
        /// Sal2 200 gives -200.
        /// </summary>
        public decimal GetBalance()
        {
            return MemoryValueConverter.GetDecimal(GetMemoryValueArray(FieldNames.Balance)) - MemoryValueConverter.GetDecimal(GetMemoryValueArray(FieldNames.Sal2));
        }

        public decimal getShadowBalance()
        {
            return MemoryValueConverter.GetDecimal(GetMemoryValueArray(FieldNames.Sal_sh)) - MemoryValueConverter.GetDecimal(GetMemoryValueArray(FieldNames.Sal2_sh));
        }
        
        public int GetProgressCounter()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter));
        }

        public int getShadowProgressCounter()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter_sh));
            
        }
        
        public bool IsKSAktiv()
        {
            int pricelist = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.PriceList));

            return (pricelist & HospitalityConstants.KS_FLAG) != 0;
        }

        /// <summary>
        /// A negative amount becomes credit instead. SetCredit calls back here with 0 and
        /// FromSetCredit true. In that case the credit is cleared only when the card holds credit
        /// and the new balance is non-zero. This avoids endless recursion between the two methods.
        /// Writes already pending in this cycle are kept.
        /// </summary>
        protected void SetBalance(int balancetoset, bool FromSetCredit)
        {
            // A negative amount goes to SetCredit: -200 calls SetCredit(200), which zeroes the
            // balance through SetBalance(0, true).
            if (balancetoset < 0)
            {
                SetCredit(Math.Abs(balancetoset));
            }
            else
            {         
                // From a public call (FromSetCredit false), credit is always cleared first. When
                // SetCredit(0) calls back with 0 and true, the condition is false, so the
                // recursion stops after one level.
                if (!(GetCredit() == 0 || balancetoset == 0) || !FromSetCredit)
                {
                    SetCredit(0);
                }

                // Both copies get the same value and one shared CRC.
                SetValue(balancetoset,FieldNames.Balance,true);                
                SetValue(balancetoset,FieldNames.Sal_sh, true);
                SetCRC_InData(FieldNames.CRC_Balance, true);

                SetProgressCounter(-1);
            }
        }

        public void SetBalance(int balancetoset)
        {
            SetBalance(balancetoset, false);
        }

        protected int GetCredit()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Sal2));
        }

        /// <summary>
        /// Clears the balance first, which also raises the progress counter, then writes the credit
        /// to Sal2 and Sal2_sh. The amount passes through a two-byte array before it is written. A
        /// negative input is stored as its absolute value.
        /// </summary>
        public void SetCredit(int creditamount)
        {
            int creditavaliable = Math.Abs(creditamount);
            SetBalance(0, true);

            byte[] creditbytes = creditavaliable.Int_ToByteArray(2);
            int creditInt = MemoryValueConverter.GetInt(creditbytes);

            SetValue(creditInt,FieldNames.Sal2,true);
            SetValue(creditInt,FieldNames.Sal2_sh,true);

            // Stat and Stat_sh are forced to Stat_C so that both Sal2 CRCs are built over a known
            // Stat byte.
            SetValue(Stat_C,FieldNames.Stat, true);
            SetValue(Stat_C,FieldNames.Stat_sh, true);

            SetCRC_InData(FieldNames.CRC_Sal2_Stat,true);
            SetCRC_InData(FieldNames.CRC_Sal2_Stat_sh, true);
        }

        /// <summary>
        /// Set by SetProgressCounter and cleared by GetCardID. While set, a -1 request does
        /// nothing.
        /// </summary>
        public bool ProgressCounterSetted { get; set; }

        /*
         * int ProgressCounter: values greater null set the progresscounter manually, 
         * if -1 set, the progresscounter will be increment
         */
        public void SetProgressCounter(int ProgressCounter)
        {            
            // -1 increments at most once per cycle, while an explicit value is always written.
            // With a stored 41, the first -1 writes 42 to both copies, a second -1 does nothing
            // and SetProgressCounter(50) writes 50. Because -1 is the increment signal, it can
            // never be written as an explicit value.
            if(!ProgressCounterSetted || ProgressCounter != -1)
            {
                int newProgress = 0;
                if (ProgressCounter == -1)
                {
                    newProgress = GetProgressCounter();
                    newProgress++;
                }
                else
                    newProgress = ProgressCounter;

                SetValue(newProgress,FieldNames.ProgressCounter,true);
                SetValue(newProgress, FieldNames.ProgressCounter_sh,true);

                SetCRC_InData(FieldNames.CRC_Progress,true);
                SetCRC_InData(FieldNames.CRC_Progress_sh,true);
                ProgressCounterSetted = true;
            }          
        }
        
        /// <summary>
        /// Computes validity from ValidTo and TMPF. It then logs a card dump and runs CheckCrcs
        /// before returning, and the GetCardID call for the dump clears the per-cycle counter
        /// flags.
        /// </summary>
        public bool IsValidCard()
        {
			
            bool ret = true;
            DateTime ValidFrom = getValidFrom();
            DateTime ValidTo = getValidTo();

            // ValidTo is pushed to 23:59:59 of its day, so a card stays valid through its last
            // day.
            ValidTo = ValidTo.AddHours(23);
            ValidTo = ValidTo.AddMinutes(59);
            ValidTo = ValidTo.AddSeconds(59);

            if (ValidFrom.Year > 1900)
            {
                if (ValidFrom >= DateTime.Now)
                    ret = false;
            }

            // A ValidTo with year 1900 or earlier disables the expiry check.
            if (ValidTo.Year > 1900)
            {
                if (ValidTo <= DateTime.Now)
                    ret = false;
            }

            if (ret)
            {
                if (ValidFrom >= ValidTo)
                {
                    ret = false;
                }
            }
					
			// Expiry and the TMPF lock byte are checked independently, and either one alone
			// rejects the card.
			if(GetGuestCardLockedValue() == LockedGuestCard)
				ret = false;
			
            LogCardDump(GetCardID());
            CheckCrcs();
            return ret;
        }

        /// <summary>
        /// Returns the event number as a decimal string. FillStruct and GetMatrixString use it as
        /// the cost center value.
        /// </summary>
        public string GetCostCenterField()
        {
            return MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.KST_EventNumber)).ToString();
        }

        /// <summary>
        /// true writes the locked TMPF value and false the unlocked one, then the progress counter
        /// is raised. SetGuestCardSpecificValues takes the opposite sense and does not raise the
        /// counter.
        /// </summary>
        public void ResetGuestCard(bool setreset)
        {
			if(setreset)
			{
				SetValue(LockedGuestCard,FieldNames.TMPF,true);
			}
			else
			{
				SetValue(unlockedGuestCard, FieldNames.TMPF,true);
			}
            SetProgressCounter(-1);
        }

        /// <summary>
        /// Always throws, so the card id cannot be written through this class.
        /// </summary>
        public void SetCardID(string cardid)
        {
            throw new NotSupportedException();
        }
	
        /// <summary>
        /// Set by SetActionCounter and ActionIsSetted and cleared by GetCardID. While set,
        /// ActionIsSetted does nothing.
        /// </summary>
        public bool ActionCounterSetted { get; set; }

        /// <summary>
        /// Writes an explicit value to both event number fields, and setting the flag blocks the
        /// automatic increment in ActionIsSetted.
        /// </summary>
        public void SetActionCounter(int actionCounter) //kst
        {
            SetValue(actionCounter,FieldNames.KST_EventNumber,true);
            SetValue(actionCounter,FieldNames.KST_EventNumber_sh,true);
            SetCRC_InData(FieldNames.CRC_KST_Cur,true);
            SetCRC_InData(FieldNames.CRC_KST_Cur_sh,true);
            ActionCounterSetted = true;
        }

        /// <summary>
        /// Increments the event number once per cycle. GetActionCounter returns 0 while KS is
        /// active, so the value written then is 1, whatever is stored.
        /// </summary>
        public void ActionIsSetted()
        {
            if (!ActionCounterSetted)
            {
                int newValue = GetActionCounter();
                newValue++;
                SetValue(newValue,FieldNames.KST_EventNumber,true);
                
                SetValue(newValue,FieldNames.KST_EventNumber_sh,true);
                SetCRC_InData(FieldNames.CRC_KST_Cur,true);
                SetCRC_InData(FieldNames.CRC_KST_Cur_sh,true);
                ActionCounterSetted = true;
            }
        }

        public int GetActionCounter()
        {
            int actCounter = 0;
            if (IsKSAktiv())
                return actCounter;
            
            actCounter = MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.KST_EventNumber));
            return actCounter;
        }
		
		/// <summary>
		/// Returns true on every call.
		/// </summary>
		public override bool SetGuestCardSpecificValues(bool shouldCardBeActive)
		{
            if(shouldCardBeActive)
				SetValue(unlockedGuestCard,FieldNames.TMPF,true);
			else
				SetValue(LockedGuestCard,FieldNames.TMPF,true);
            
            return true;
			
		}
		
		/// <summary>
		/// Only the first byte is returned. A null or empty TMPF array throws.
		/// </summary>
		public byte GetGuestCardLockedValue() 
		{
			return GetMemoryValueArray(FieldNames.TMPF)[0];
		}

        /// <summary>
        /// The category depends only on the KS flag in the price list.
        /// </summary>
        internal CardReaderCardCategory getCategory()
        {
            if (IsKSAktiv())
                return CardReaderCardCategory.COSTCENTERCARD;

            return CardReaderCardCategory.EMPLOYEECARD;
        }

        /// <summary>
        /// Handles only the names listed below, and any other name is ignored. A value that fails
        /// to parse becomes 0, or DateTime.MinValue for dates, and is still written.
        /// </summary>
        public override void SetValue(string name, string Value)
        {
            Int32 exists = 0;
            switch (name)
            {
                // Rewrites both Stat bytes and their CRCs without changing any amounts.
                case "SALSTATREP":
                    SetValue(Stat_C, FieldNames.Stat, true);
                    SetValue(Stat_C, FieldNames.Stat_sh, true);
                    SetCRC_InData(FieldNames.CRC_Sal2_Stat, true);
                    SetCRC_InData(FieldNames.CRC_Sal2_Stat_sh, true);
                    break;

                // Unlike SetBalance, this writes the balance without clearing credit and without
                // raising the progress counter.
                case "SAL": //balance
                    int newVal;
                    int.TryParse(Value, out newVal);
                    SetValue(newVal,FieldNames.Balance,true);
                    SetValue(newVal,FieldNames.Sal_sh, true);
                    SetCRC_InData(FieldNames.CRC_Balance, true);
                    break;

                case "SAL2": //credit
                    int newVal2;
                    int.TryParse(Value, out newVal2);
                    SetValue(newVal2,FieldNames.Sal2,true);
                    SetValue(Stat_C, FieldNames.Stat,true);
                    SetValue(newVal2, FieldNames.Sal2_sh,true);
                    SetValue(Stat_C, FieldNames.Stat_sh,true);
                    SetCRC_InData(FieldNames.CRC_Sal2_Stat,true);
                    SetCRC_InData(FieldNames.CRC_Sal2_Stat_sh,true);

                    break;

                // The string overload renames DM1 to DM_zusDate1 before calling here, so name is a
                // real field name in that path. The date is parsed with the current culture and
                // stored in DOS format.
                case "DM1": //subvention1Date
                case "DM_zusDate1":
                    DateTime subventionDate1;
                    DateTime.TryParse(Value, out subventionDate1);
                    byte[] DM1bytearray = subventionDate1.DateTime_To_ByteArray_DOS();
                    exists = MemoryValueConverter.GetInt(DM1bytearray);
                    SetValue(exists, name, true);
                    SetValue(exists, name + "_sh", true);
                    SetCRC_InData(FieldNames.CRC_DM_zus1, true);
                    SetCRC_InData(FieldNames.CRC_DM_zus1_sh, true);
                    break;

                case "DM2":
                case "DM_zusDate2":
                    DateTime subventionDate2;
                    DateTime.TryParse(Value, out subventionDate2);
                    byte[] DM2bytearray = subventionDate2.DateTime_To_ByteArray_DOS();
                    exists = MemoryValueConverter.GetInt(DM2bytearray);
                    SetValue(exists, name, true);
                    SetValue(exists, name + "_sh", true);
                    SetCRC_InData(FieldNames.CRC_DM_zus2, true);
                    SetCRC_InData(FieldNames.CRC_DM_zus2_sh, true);
                    break;


                // The AGZ fields share the CRC of their date, so both date CRCs are rebuilt.
                case "AGZ1":
                    int.TryParse(Value, out exists);
                    SetValue(exists, name, true);
                    SetValue(exists, name + "_sh", true);
                    SetCRC_InData(FieldNames.CRC_DM_zus1, true);
                    SetCRC_InData(FieldNames.CRC_DM_zus1_sh, true);
                    break;

                case "AGZ2":
                    int.TryParse(Value, out exists);
                    int.TryParse(Value, out exists);
                    SetValue(exists,name,true);
                    SetValue(exists, name + "_sh",true);
                    SetCRC_InData(FieldNames.CRC_DM_zus2, true);
                    SetCRC_InData(FieldNames.CRC_DM_zus2_sh, true);
                    break;

                // Passes an explicit value, so the counter is written even if it was already
                // raised in this cycle.
                case "VZ":
                case "ProgressCounter":

                    int.TryParse(Value, out exists);
                    SetProgressCounter(exists);
                    break;
            }
        }

        /// <summary>
        /// Builds "KEY=value|" pairs with a trailing "|". Several keys are fixed: DCF is always
        /// 60000, and WRP, CURPIN, PIN, VAR1, REFUNDCODED and REFUND are always 0.
        /// </summary>
        public string GetMatrixString()
        {
            string csep = "|";
            string Ret = string.Empty;

            // The first UID byte is appended as a decimal number.
            Ret += "MCD=" + _uidArray[0] + csep;
            Ret += "MSN=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.MSN)) + csep;
            Ret += "MCC=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.MCC)) + csep;
            Ret += "DCF=" + 60000 + csep;
            Ret += "WRP=" + 0 + csep;
            Ret += "SSC=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.SSC)) + csep;
            Ret += "SC=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.SC)) + csep;
            Ret += "CARD_ID=" + MemoryValueConverter.GetHexString(GetMemoryValueArray(FieldNames.CardId)) + csep;
            Ret += "IDCC=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.IDCC)) + csep;
            Ret += "TMPF=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.TMPF)) + csep;
            Ret += "SAL=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Balance)) + csep;
            Ret += "VZ=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.ProgressCounter)) + csep;
           
            Ret += "FIRMA=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.MainGoup)) + csep;
            Ret += "ABTEILUNG=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.SubGroup)) + csep;
            // PL is reported without the KS flag, and KSAKTIV reports the flag on its own.
            Ret += "PL=" + GetPRiceLevel() + csep;
            Ret += "KSAKTIV=" + (IsKSAktiv() ? "1": "0") + csep;
            Ret += "CURPIN=" + 0 + csep;

            Ret += "SAL2=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Sal2)) + csep;
            Ret += "STAT=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Stat)) + csep;
            Ret += "AGZ1=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ1)) + csep;
            DateTime subvdate = ByteArrayExtension.ByteArray_To_DateTime_DosFormat(GetMemoryValueArray(FieldNames.DM_zusDate1));

            Ret += "DM1=" + subvdate.ToString("yyyyMMdd") + csep;
            Ret += "AGZ2=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.AGZ2)) + csep;
            subvdate = getSubvent2();
            Ret += "DM2=" + subvdate.ToString("yyyyMMdd") + csep;
            Ret += "PIN=" + 0 + csep;

            Ret += "EXP=" + getValidTo().ToString("yyyyMMdd") + csep;
            Ret += "VERS=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Version)) + csep;
            Ret += "VAR1=" + 0 + csep;

            Ret += "REFUNDCODED=" + 0 + csep;
            Ret += "REFUND=" + 0 + csep;
            Ret += "KS=" + GetCostCenterField() + csep;
            Ret += "CURRENCY=" + MemoryValueConverter.GetInt(GetMemoryValueArray(FieldNames.Currency)) + csep;

            return Ret;
        }
        /// <summary>
        /// The base overload runs first, even for an empty string. The list is then split on "|",
        /// and only SAL (with SAL2), AGZ1, AGZ2, DM1, DM2 and VZ are collected and passed on.
        /// </summary>
        public override void SetValue(string ValuesToSet)
        {
            base.SetValue(ValuesToSet);

            if (ValuesToSet == string.Empty)
                return;

            double? Points = null;
            // The same list is split twice: str drives the outer loop, and dbstr is searched for
            // SAL2 when SAL is met.
            string[] str = ValuesToSet.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            string[] dbstr = ValuesToSet.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

            double sal = 0;
            double sal2 = 0;
            

            Dictionary<string, string> ValuesToDo = new Dictionary<string, string>();
            
            foreach (string actentry in str)
            {
                // Empty parts are dropped, so "SAL=" gives one part and is skipped by the length
                // check. "A=b=c" keeps only "b".
                string[] ValueEntry = actentry.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                DateTime ResultDDate = new DateTime();
                string DateFormat = null;
                if (ValueEntry != null)
                {
                    if (ValueEntry.Length > 1)
                    {
                        switch (ValueEntry[0])
                        {
                           case "SAL":
                                
                                // SAL2 is collected only when SAL is also present. A second SAL2
                                // entry, or any repeated collected key, makes Dictionary.Add
                                // throw.
                                foreach (string actDBEntry in dbstr)
                                {
                                    string[] DBValueEntry = actDBEntry.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                                    if (DBValueEntry[0] == "SAL2")
                                    {
                                        ValuesToDo.Add(DBValueEntry[0], DBValueEntry[1]);
                                        double.TryParse(DBValueEntry[1], out sal2);
                                    }
                                }
                                ValuesToDo.Add(ValueEntry[0], ValueEntry[1]);
                                
                                double.TryParse(ValueEntry[1], out sal);
                                Points = sal - sal2;
                                break;

                            case "AGZ1":
                            case "AGZ2":
                                ValuesToDo.Add(ValueEntry[0], ValueEntry[1]);
                                break;
                            case "DM1":
                                
                                DateFormat = "yyyyMMdd";
                                // "DM1" becomes "DM" + "_zusDate" + "1", that is "DM_zusDate1".
                                // The value must match yyyyMMdd exactly, and an unparseable date
                                // is skipped.
                                ValueEntry[0] = ValueEntry[0].Substring(0, 2) + "_zusDate" + ValueEntry[0].Substring(2, 1);
                                if (DateTime.TryParseExact(ValueEntry[1], DateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ResultDDate))
                                {
                                    ValuesToDo.Add(ValueEntry[0], ResultDDate.ToString());
                                }
                                break;

                            case "DM2":
                                DateFormat = "yyyyMMdd";
                                ValueEntry[0] = ValueEntry[0].Substring(0, 2) + "_zusDate" + ValueEntry[0].Substring(2, 1);
                                if (DateTime.TryParseExact(ValueEntry[1], DateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ResultDDate))
                                {
                                    ValuesToDo.Add(ValueEntry[0], ResultDDate.ToString());
                                }
                                break;

                            case "VZ":
                                // VZ is renamed to ProgressCounter, so the two-argument SetValue
                                // writes it as an explicit counter value.
                                ValueEntry[0] = FieldNames.ProgressCounter;
                                ValuesToDo.Add(ValueEntry[0], ValueEntry[1]);
                                break;

                        }
                    }
                }
            }
            // Each collected pair goes to the two-argument SetValue, which writes both copies and
            // their CRCs.
            foreach (KeyValuePair<string, string> kvp in ValuesToDo)
            {
                SetValue(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// The base fills the common fields first. The card-specific fields are then added, with
        /// the price list reported without the KS flag and the action counter as 0 while KS is
        /// active.
        /// </summary>
        public override void FillStruct(ref CardReaderCardInformation _CristrCardReaderInformation)
        {
            base.FillStruct(ref _CristrCardReaderInformation);
            _CristrCardReaderInformation.StructType = CardInformationType.LEGICASM;

            _CristrCardReaderInformation.CCGID = GetCostCenterField();
            _CristrCardReaderInformation.ShadowBalance = getShadowBalance();
            _CristrCardReaderInformation.ShadowProgressCounter = getShadowProgressCounter();
            _CristrCardReaderInformation.KSActiv = IsKSAktiv();
            _CristrCardReaderInformation.ActionCounter = GetActionCounter();
            _CristrCardReaderInformation.ValidTo = getValidTo();
            _CristrCardReaderInformation.PriceList = GetPRiceLevel();

            _CristrCardReaderInformation.SubventionDate1 = getSubvent1();
            _CristrCardReaderInformation.SubventionDate2 = getSubvent2();
            _CristrCardReaderInformation.AGZ1 = GetAGZ1();
            _CristrCardReaderInformation.AGZ2 = GetAGZ2();

            _CristrCardReaderInformation.CardCategory = getCategory();
        }


    }
}
