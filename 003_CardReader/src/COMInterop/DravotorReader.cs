using CardReader.Action;
using CardReader.Device;
using CardReader.Interfaces.Net;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using CardReader.CardContent;
using System.IO;
using CardReader.Application;
using CardReader.Settings;

namespace CardReader.COMInterop
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("0D53A3E8-E51A-49C7-944E-E72A2064F938")]
    public class DravotorReader
    {
        /// <summary>
        /// Reader needed.
        /// </summary>
        DravotorCardCreator_Net _cardReader;
        /// <summary>
        /// Names reported to callers through AvailableHardware; InitReader does not check its type
        /// argument against this list.
        /// </summary>
        string[] _AvailableHardware = new[] { "LegicSM4200", "ACS" };



        /// <summary>
        /// The reader's decimal balance from ActualInfo is converted to double for COM callers.
        /// </summary>
        public double Balance
        {
            get
            {
                return (double)_cardReader.ActualInfo.Balance;
            }
        }

        public int Progresscounter
        {
            get
            {
                return _cardReader.ActualInfo.ProgressCounter;
            }
        }

        public CardReaderCardCategory CardCategory
        {
            get
            {
                return _cardReader.ActualInfo.CardCategory;
            }
        }

        public CardReaderCardStatus CardStatus
        {
            get
            {
                return _cardReader.ActualInfo.CardReaderCardStatus;
            }
        }

        public CardInvalidStatus InvalidStatus
        {
            get
            {
                return _cardReader.ActualInfo.CardInvalidStatus;
            }
        }

        /// <summary>
        /// Enum member name of CardStatus, for example "OK"; a value with no named member yields
        /// its number as text.
        /// </summary>
        public string CardStatusText
        {
            get
            {
                return this.CardStatus.ToString();
            }
        }

        public DeviceStatus DeviceStatus
        {
            get
            {
                return _cardReader.DeviceStatus;
            }
        }

        public string DeviceStatusText
        {
            get
            {
                return this.DeviceStatus.ToString();
            }
        }

        #region AvailableHardware
        /// <summary>
        /// Gibt Verfügbare Hardware zurück.
        /// </summary>
        public string[] AvailableHardware
        {
            get
            {
                return this._AvailableHardware;
            }
        }
        #endregion
        
        #region BalanceErrorText
        /// <summary>
        /// Gibt den Fehlertext des Readers zurück..
        /// </summary>
        public string BalanceErrorText
        {
            get
            {
                // Before InitReader or after Disconnect there is no reader, so an empty string is
                // returned instead of throwing.
                if (this._cardReader != null)
                {
                    return this._cardReader.ErrorText;
                }

                else
                {
                    return string.Empty;
                }
            }
        }
        #endregion


        /// <summary>
        /// Information für Kartenzugriff.
        /// </summary>
        private CardReaderCardInformation CardInformation { get; set; }


        #region StatusText
        /// <summary>
        /// Gibt den Text für ein Funktionsaufruf zurück.
        /// </summary>
        public string StatusText
        {
            get
            {
                string text = string.Empty;

                // Only three statuses have German texts; any other status returns the empty
                // string.
                switch (this._cardReader.ActualInfo.CardReaderCardStatus)
                {
                    case CardReaderCardStatus.CARDINVALID:
                        {
                            text = "Karte ungültig";
                            break;
                        }

                    case CardReaderCardStatus.OK:
                        {
                            text = "OK";
                            break;
                        }

                    case CardReaderCardStatus.READEREMPTY:
                        {
                            text = "Leser leer";
                            break;
                        }
                }

                return text;
            }
        }
        #endregion


        /// <summary>
        /// Gibt den Aufbau der Karten als String zurück.
        /// </summary>
        public string GetInformationStruct(string Type)
        {
            return this._cardReader.GetStructTextCustomerFormatet(Type);
        }


        public CardReaderCardInformation GetActualInfo()
        {
            // Without a reader, a new empty information object is returned instead of null.
            if (this._cardReader != null)
            {
                return this._cardReader.ActualInfo;
            }

            else
            {
                return new CardReaderCardInformation();
            }
        }

        /// <summary>
        /// Setzt tickets sperrung
        /// </summary>
        public void SetValid(DateTime validTo, DateTime validFrom)
        {
            // The action is handed over with setAction and written by the following WriteAction;
            // validTo goes into GesperrtAb and validFrom into GueltigAb, and the write result is
            // not returned.
            CardAction action = new CardAction();
            action.ActionType = (long)CardActionType.SetValid;
            
            action.GesperrtAb = validTo;
            action.GueltigAb = validFrom;
            this._cardReader.setAction(action);

            this._cardReader.WriteAction();
        }

        /// <summary>
        /// Setzt maingroup und secondgroup
        /// </summary>
        public void SetGroups(int mainGroup, int subGroup)
        {
            // Same pattern as SetValid: mainGroup goes to HGrp, subGroup to UGrp, then the action
            // is written at once.
            CardAction action = new CardAction();
            action.ActionType = (long)CardActionType.SetGroups;
            action.HGrp = mainGroup;
            action.UGrp = subGroup;
            this._cardReader.setAction(action);
            this._cardReader.WriteAction();
        }

        public void InitCard(string cardID)
        {
            // IDs beginning with "GID:" are coded as GID cards and written directly; any other ID
            // is written as KeyCard_0 by adding the card definition.
            bool iscc = cardID.StartsWith("GID:");
            Dictionary<string, string> cardValues = new Dictionary<string, string>();
            if (!iscc)
            {
                // The ID fills KeyCard_0 in input group 999 after ResetMemory, and
                // Add_DefinitionToCard codes the card with temp as its per-part callback.
                cardValues.Add("KeyCard_0", cardID);
                this._cardReader.ResetMemory();
                Dictionary<int, Dictionary<string, string>> tempInput = new Dictionary<int, Dictionary<string, string>>();
                tempInput.Add(999, cardValues);
                this._cardReader.SetInputetValues(tempInput);
                this._cardReader.Add_DefinitionToCard(temp);
            }
            else
            {
                // The whole ID, prefix included, is the GID text; the GID layout stores its ASCII
                // bytes.
                cardValues.Add("GID", cardID);
                // The coding date is the current local date in yyyyMMdd form.
                cardValues.Add("Codierdatum", DateTime.Now.ToString("yyyyMMdd"));
                this._cardReader.ResetMemory();

                Dictionary<int, Dictionary<string, string>> tempInput = new Dictionary<int, Dictionary<string, string>>();
                tempInput.Add(999, cardValues);
                this._cardReader.SetInputetValues(tempInput);
                // The checksum over GID and coding date is written with them.
                this._cardReader.RepairCRCs();
                this._cardReader.WriteAction();
            }
        }

        /// <summary>
        /// Callback for Add_DefinitionToCard that returns true whatever ErrorCode it gets.
        /// </summary>
        bool temp(int ErrorCode)
        {
            return true;
        }

        public string InvalidStatusText
        {
            get { return _cardReader.InvalidStatusText; }
        }


        private string _ProjectName = string.Empty;

        /// <summary>
        /// Setzt das Projekt.
        /// </summary>
        public void SetProject(string ProjectName)
        {
            // A project text of the form "ActiveDrv=<number>" selects a card memory type instead
            // of a project, e.g. "ActiveDrv=3" calls Set_MemoryType(3); any other text becomes
            // _ProjectName.
            string tempta = "ActiveDrv=";
            int ActiveDrv = 0;
            System.IO.File.WriteAllText("test.mich", ProjectName);
            if (ProjectName.StartsWith(tempta))
            {
                // Replace strips every occurrence of the prefix; text that is not an integer
                // leaves ActiveDrv at 0, so "ActiveDrv=x" selects memory type 0.
                int.TryParse(ProjectName.Replace(tempta, ""), out ActiveDrv);

                // The memory type is switched only on an existing reader in status OK; otherwise
                // the request is dropped without error.
                if (_cardReader != null && this._cardReader.DeviceStatus == DeviceStatus.OK)
                {
                    this._cardReader.Set_MemoryType(ActiveDrv);
                }
            }

            else
            {
                this._ProjectName = ProjectName;
            }
        }

        /// <summary>
        /// Reader settings.
        /// </summary>
        private string Typ;
        private string Port;
        private bool Logging;

        /// <summary>
        /// COM clients create the object through this parameterless constructor; the reader is set
        /// up later by InitReader.
        /// </summary>
        public DravotorReader()
        {
        }
        /// <summary>
        /// Initialisiert Reader.
        /// </summary>
        public void InitReader(string type, string port, bool logging)
        {

            // The settings are kept in fields because the parameterless InitReader overload reads
            // them.
            this.Typ = type;
            this.Port = port;
            this.Logging = logging;
            this.InitReader();
            
        }

        /// <summary>
        /// Init Reader.
        /// </summary>
        private void InitReader()
        {
            try
            {
                // A new reader object is created on each call and initialised with the stored
                // settings; StartCardAccepting then registers FillCardInformation to receive card
                // information.
                this._cardReader = new DravotorCardCreator_Net();
                this._cardReader.InitReader(Typ, Port, Logging);
                this._cardReader.StartCardAccepting(FillCardInformation);
            }

            catch (Exception ex)
            {
                // Exceptions are not passed to the COM caller; the message, port and type are
                // written to temp.cc in the working directory, and _cardReader may already hold
                // the new object.
                System.IO.File.WriteAllText("temp.cc", ex.Message + "  " + this.Port + " t: " + this.Typ);
            }
        }

        /// <summary>
        /// Information über Karte.
        /// </summary>
        private void FillCardInformation(CardReaderCardInformation cardinfo)
        {
            // Called by the reader's card acceptance; keeps the newest information for GetCardID
            // and ReadCard.
            this.CardInformation = cardinfo;
        }


        /// <summary>
        /// Set balance to card.
        /// </summary>
        /// <param name="balance"> Param to card.</param>
        /// <returns> success.</returns>
        public int SetBalance(double balance)
        {
            // The amount is scaled by 100 before it reaches the reader, e.g. 2.5 becomes 250; the
            // reader's return code is passed through.
            return this._cardReader.SetBalance((decimal)(balance * 100d));
        }

        /// <summary>
        /// Get id.
        /// </summary>
        /// <returns>Card id.</returns>
        public string GetCardID()
        {
            // Returns the ID from the information the acceptance callback stored last; before any
            // callback CardInformation is null.
            this.ReInitReader();
            return this.CardInformation.CardId;
        }

        /// <summary>
        /// Read card.
        /// </summary>
        public string ReadCard()
        {
            // Without a memory layout set, the ID comes from the last callback; with one,
            // GetCardID(true) is called first and ActualInfo then replaces CardInformation, so the
            // returned ID comes from ActualInfo.
            if (!this._cardReader.MemorySetted)
            {
                this.ReInitReader();
                return this.CardInformation.CardId;
            }

            else
            {
                var result = _cardReader.GetCardID(true);
                this.CardInformation = _cardReader.ActualInfo;
                return this.CardInformation.CardId;
            }
        }

        /// <summary>
        /// Reinit reader.
        /// </summary>
        private void ReInitReader()
        {
        }

        /// <summary>
        /// Get information to card.
        /// </summary>
        public string GetCardInformation(CARDINFORMATION informationtype)
        {

            string informationReturn = string.Empty;
            
            // Each requested item is read from ActualInfo and turned into text; an information
            // type not handled below returns the empty string.
            switch (informationtype)
            {
                case CARDINFORMATION.BALANCE:
                    {
                        informationReturn = this._cardReader.ActualInfo.Balance.ToString();
                        break;
                    }

                case CARDINFORMATION.PROGRESSCOUNTER:
                    {
                        informationReturn = this._cardReader.ActualInfo.ProgressCounter.ToString();
                        break;
                    }

                case CARDINFORMATION.SHADOWBALANCE:
                    {
                        informationReturn = this._cardReader.ActualInfo.ShadowBalance.ToString();
                        break;
                    }

                case CARDINFORMATION.UID:
                    {
                        informationReturn = this._cardReader.ActualInfo.UID;
                        break;
                    }

                case CARDINFORMATION.USERID:
                    {
                        informationReturn = this._cardReader.ActualInfo.CardId;
                        break;
                    }

            }

            return informationReturn;
        }

        /// <summary>
        /// Kann benutzt werden zum ermitteln des Networkreaders.
        /// </summary>
        public string GetVersion()
        {
            // Full name of the reader object's runtime type.
            return this._cardReader.GetType().ToString();
        }

        /// <summary>
        /// Disconnect reader.
        /// </summary>
        public void Disconnect()
        {
            if (this._cardReader != null)
            {
                // Dispose releases the reader and the field is cleared, so a second Disconnect
                // does nothing and InitReader can create a new reader.
                this._cardReader.Dispose();
                this._cardReader = null;
            }
        }

        /// <summary>
        /// Convert 
        /// </summary>
        public string ConvertCardIDFromHex(string cardID)
        {
            // The conversion is done by CardReaderFun.ConvertUID with the fixed argument "1".
            return CardReader.Control.CardReaderFun.ConvertUID(cardID, "1");
        }

        /// <summary>
        /// Init readerß Not more needed.
        /// </summary>
        public CASHINITSTATUS Init_CashSegment()
        {
            // Returns NOVIRGINCARD without touching the reader.
            return CASHINITSTATUS.NOVIRGINCARD;
        }

        /// <summary>
        /// Set blance to card. 
        /// </summary>
        public int Repair_Cash(double balance, int progresscounter)
        {
            return this._cardReader.SetBalance((decimal)balance);
        }

        /// <summary>
        /// Normaly virginated in expanded peace. 
        /// </summary>
        public CASHINITSTATUS VirginateCard()
        {
            // Like Init_CashSegment, this returns NOVIRGINCARD without any card access.
            return CASHINITSTATUS.NOVIRGINCARD;
        }

        /// <summary>
        /// Setzt alle Werte
        /// </summary>
        /// <param name="Values">Liste mit den Werten.</param>
        public int SetValueStr(string Values)
        {
            int result = 0;

            CardMemoryBase definition = null;

            if (_cardReader != null)
            {
                definition = _cardReader.GetCardDefinition();
            }

            // Exact type match: classes derived from LegicCYRETIX_Prime take the key=value branch
            // below.
            if (definition != null && definition.GetType() == typeof(LegicCYRETIX_Prime))
            {
                
                // The balance before the write is kept so the display can be given both the new
                // and the old balance.
                decimal currentBalance = _cardReader.GetBalance();

                // Card acceptance is stopped while the values are set and written, and restarted
                // after either outcome.
                _cardReader.StopCardAccepting();
                // The whole Values string goes to the reader's SetValue; a WriteAction result of 0
                // is treated as success.
                _cardReader.SetValue(Values);

                result = _cardReader.WriteAction();

                if (result == 0)
                {

                    decimal newbalance = _cardReader.GetBalance();
                    // On success the display shows the saldo text followed by the amount text
                    // computed from new and old balance, then the speaker beeps with the
                    // configured frequency and duration.
                    string CompleteDesposit = _cardReader.GetSaldoStringForDisplay(newbalance);
                    string Desposit = _cardReader.GetAmountStringForDisplay(newbalance, currentBalance);
                    _cardReader.WriteToDisplay(CompleteDesposit + Desposit);

                    Settings_Output displaysettings = Application.Application_Values_CardReader.ReaderSetting.DisplaySettings;
                    Console.Beep(displaysettings.BeepFrequenzy, displaysettings.BeepTime);
                    _cardReader.SetValue("");
                }

                else
                {
                    // After a failed write the reader's CardNothingChangedSetBalance flag is
                    // cleared.
                    _cardReader.CardNothingChangedSetBalance = false;
                }

                _cardReader.StartCardAccepting(FillCardInformation);
            }

            else if (definition != null)
            {
                // For other definitions the literal command "WriteData" writes pending values; any
                // other text is taken as key=value and only stored in the definition.
                if (Values == "WriteData")
                {
                    result = _cardReader.WriteAction();
                }

                else
                {
                    // Splitting on '=' drops empty parts: "Credit_1=0A" gives key "Credit_1",
                    // while "=5" or "abc" yields a single part and sets nothing; SetValue still
                    // receives the whole string including the key.
                    string[] var = Values.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                    string key = "";
                    if (var.Length > 1)
                    {
                        key = var[0];
                    }

                    if (key != "")
                    {
                        definition.SetValue(key, Values);
                    }
                }
            }

            // Stays 0 unless a WriteAction ran and returned a code, including when there is no
            // reader or definition.
            return result;
        }

    }
}
