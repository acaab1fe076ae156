/*
 * Builds card-creation operations on top of the shared reader: memory layout selection, input
 * values for coding, key handling and a card ID search. Key calls reach the reader only when it
 * implements ICardReaderCreateCardDravotor, and they return false otherwise.
 * SearchCardIDFromCardToWrite stores a callback and starts card accepting. CardToReadFound later
 * stops accepting, sets FoundCardIDStatus and calls that callback with the best ID it can get.
 * Many other members pass straight through to the reader and need InitReader to have created it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CardReader.Files;
using CardReader.CardContent;
using CardReader.Control;
using CardReader.Device;
using CardReader.Reader;
using CardReader.Base;

namespace CardReader.Interfaces.Net
{
    public class DravotorCardCreator_Net : ElroRo_Net, ICardReaderCreateCardDravotor
    {
        /// <summary>
        /// Set_MemoryType sets this to true once a layout is chosen; nothing in this class sets it
        /// back.
        /// </summary>
        public bool MemorySetted = false;

        public delegate void cardidCallback(string cardid);
        /// <summary>
        /// CardToReadFound records here which path produced the reported ID.
        /// </summary>
        public enum CardIDStatus { None, OnlyUID, CardIDSettet_ExtAppl, CardIDReadableBoforeAdd };

        /// <summary>
        /// Only one search callback is kept, and a new search replaces the previous one.
        /// </summary>
        cardidCallback _searchcardidcallback;
        public CardIDStatus FoundCardIDStatus;

        /// <summary>
        /// Returns false when the reader does not implement the Dravotor creation interface instead
        /// of failing.
        /// </summary>
        public bool KeyExists(byte[] key)
        {
            if (StaticStdLib.IsInterfaceImplemented(_cardReader, typeof(ICardReaderCreateCardDravotor)))
                return ((ICardReaderCreateCardDravotor)_cardReader).KeyExists(key);
            return false;
        }
        public bool AddKey(byte[] key)
        {
            if (StaticStdLib.IsInterfaceImplemented(_cardReader, typeof(ICardReaderCreateCardDravotor)))
                return ((ICardReaderCreateCardDravotor)_cardReader).AddKey(key);
            return false;
        }
        public CardReaderMifareConnectionReturnCodes _MifareErrorCode
        {
            get
            {
                return _cardReader._MifareErrorCode;
            }
        }
        /// <summary>
        /// Returns null when there is no reader or chip control; with both present, the layout
        /// itself may still be null.
        /// </summary>
        public CardMemoryBase GetCardDefinition()
        {
            if (_cardReader != null)
                if (_cardReader.ChipControl != null)
                    return _cardReader.CardMemoryClss;
            return null;
        }
        public void SetCardReaderMemory(CardMemoryBase mem)
        {
            _cardReader.CardMemoryClss = mem;
        }
        /// <summary>
        /// Type 1 selects the GID layout and every other value the plain open-payment layout. Card
        /// accepting is stopped first if it is running. Without a reader or chip control nothing
        /// changes, MemorySetted included.
        /// </summary>
        public void Set_MemoryType(int Type)
        {
            if (_cardReader != null && _cardReader.ChipControl != null)
            {
                if (_cardReader.isStartCardAccepting)
                    _cardReader.StopCardAccepting();
                CardReaderAvailableMemorys memny = CardReaderAvailableMemorys.MifareClassicOpenPayment;
                if (Type == 1)
                {
                    memny = CardReaderAvailableMemorys.MifareClassicOpenPaymentGID;
                }
                MemorySetted = true;
                // ResetMemory builds the layout chosen here again: for the GID type only outside
                // the CASINO mode (NewCommands).
                _cardReader.NewCommands = memny != CardReaderAvailableMemorys.MifareClassicOpenPaymentGID;
                _cardReader.CardMemoryClss = _cardReader.ChipControl.SetMemory(memny); 
            }
        }
        public Dictionary<int, Dictionary<string, CardMemoryValueBase>> GetInputNeeded()
        {
            // legic_std asks for input only when UserKeyB is missing or empty and returns null for
            // a non-empty key. Both Mifare open-payment projects always return the layout's input
            // values, and other projects return null.
            if (_cardReader != null)
            {
                if (_cardReader.CardMemoryClss != null && _cardReader.ChipControl != null)
                {
                    switch (_cardReader.CardProject)
                    {
                        case CardProjects.legic_std:
                            {
                                Dictionary<string, byte[]> _UserKeys = _cardReader.ChipControl.RequiredKeys;
                                byte[] keytocheck;
                                if (_UserKeys.TryGetValue("UserKeyB", out keytocheck))
                                {
                                    if (keytocheck.Length == 0)
                                        return _cardReader.CardMemoryClss.ValuesForInput;
                                }
                                else
                                {
                                    return _cardReader.CardMemoryClss.ValuesForInput;
                                }
                            }
                            break;
                        case CardProjects.mifare_openPayment:
                            return _cardReader.CardMemoryClss.ValuesForInput;
                        case CardProjects.mifare_openPaymentGID:
                            return _cardReader.CardMemoryClss.ValuesForInput;
                        default:
                            break;
                    }
                }
            }
            return null;
        }
        public void SetInputetValues(Dictionary<int, Dictionary<string, string>> inputet)
        {
            // The outer index is not used: each name and value pair goes to SetValue in
            // enumeration order, so a name found under two indexes is set twice.
            foreach (KeyValuePair<int,Dictionary<string,string>> pair in inputet)
            {
                foreach (KeyValuePair<string,string> indi in pair.Value)
                {
                    _cardReader.SetValue(indi.Key, indi.Value);
                }
            }
        }
        public void SearchCardIDFromCardToWrite(cardidCallback _callback)
        {
            // With no reader or chip control the callback runs at once on the caller's thread with
            // ""; otherwise CardToReadFound calls it later.
            _searchcardidcallback = _callback;
            if (_cardReader == null)
            {
                _searchcardidcallback("");
                return;
            }
            if(_cardReader.ChipControl == null)
            {
                _searchcardidcallback("");
                return;
            }
            // The status is reset so that a search which finds nothing leaves None.
            FoundCardIDStatus = CardIDStatus.None;
            _cardReader.StartCardAccepting(new DelegateCarderNewCard(CardToReadFound));          
        }
        public void ResetMemory()
        {
            _cardReader.ResetMemory();
        }
        /// <summary>
        /// Mifare Classic counts access blocks and Legic Advant counts element indexes; any other
        /// card type, or a missing layout, gives 0.
        /// </summary>
        public int GetSegmentCount()
        {
            switch (_cardReader.crIInformation.CartType)
            {
                case CardReaderCardTypes.MifareClassic:
                    if (_cardReader.CardMemoryClss == null)
                        return 0;
                    if (((CardMemoryBaseMifare_Classic)_cardReader.CardMemoryClss)._accessBlocks == null)
                        return 0;
                    return ((CardMemoryBaseMifare_Classic)_cardReader.CardMemoryClss)._accessBlocks.Count;
                case CardReaderCardTypes.LegicAdvant:
                    if (_cardReader.CardMemoryClss == null)
                        return 0;
                    if (_cardReader.CardMemoryClss.ContainingElements == null)
                        return 0;
                    return _cardReader.CardMemoryClss.ContainingElements.Count;
            }
            return 0;
        }
        void CardToReadFound(CardReaderCardInformation info)
        {
            // A card without a UID is ignored, and the callback is not called.
            if (info.UID != string.Empty)
            {
                FoundCardIDStatus = CardIDStatus.OnlyUID;
                // Stopping runs on a new thread, so this handler goes on without waiting for the
                // stop to finish.
                Thread thread = new Thread(_cardReader.StopCardAccepting);
                thread.Start();
                switch (_cardReader.CardProject)
                {
                    // Online projects report the card ID as read and leave the status at OnlyUID.
                    case CardProjects.Online:
                        _searchcardidcallback(info.CardId);
                        return;
                    case CardProjects.legic_std:
                        {
                            Dictionary<string, byte[]> _UserKeys = _cardReader.ChipControl.RequiredKeys;
                            byte[] keytocheck;
                            // Only a non-empty UserKeyB leads to reading the user part; otherwise
                            // legic_std falls through to the general choice below.
                            if (_UserKeys.TryGetValue("UserKeyB", out keytocheck))
                            {
                                if (keytocheck.Length > 0)
                                {
                                    Kaba_User_5Byte usercardpart = new Kaba_User_5Byte(keytocheck);
                                    // A failed read reports "" alone: the card ID below is read
                                    // only from a card that was read.
                                    if (_cardReader.ReadData(usercardpart) != 0)
                                    {
                                        _searchcardidcallback("");
                                        return;
                                    }
                                    FoundCardIDStatus = CardIDStatus.CardIDSettet_ExtAppl;
                                    string cardid = usercardpart.GetCardID();
                                    _searchcardidcallback(cardid);                                    
                                    return;
                                }
                            }
                        }
                        break;
                }
                                        
                // Preference order: the card ID first, marked CardIDReadableBoforeAdd, then the
                // UID with status OnlyUID.
                if (info.CardId != string.Empty)
                {
                    FoundCardIDStatus = CardIDStatus.CardIDReadableBoforeAdd;
                    _searchcardidcallback(info.CardId);
                }
                else
                    _searchcardidcallback(info.UID);
            }
        }
        public bool IsCreateAble()
        {
            // True only for legic_std with the 4 bit clear in AvailableCards: 3 passes, while 5
            // fails because 5 & 4 is 4. InitReader fills DeviceInformationCollection only when a
            // port was given.
            return ((DeviceInformationCollection.AvailableCards & 4) == 0) && _cardReader.CardProject == CardProjects.legic_std;
        }
        public bool StopProgress
        {
            // Without a reader the getter returns false and the setter does nothing.
            get
            {
                if (_cardReader != null)
                    return _cardReader.StopProgress;
                else return false;
            }
            set
            {
                if (_cardReader != null)
                    _cardReader.StopProgress = value;
            }
        }
        public Dictionary<string, byte[]> GetKeysToControl()
        {
            // Null when there is no chip control; otherwise the chip control's own dictionary is
            // returned.
            if (_cardReader.ChipControl == null)
                return null;
            else return _cardReader.ChipControl.RequiredKeys;
        }
        public bool SearchKeyCard(byte[] key)
        {
            if (StaticStdLib.IsInterfaceImplemented(_cardReader, typeof(ICardReaderCreateCardDravotor)))
                return ((ICardReaderCreateCardDravotor)_cardReader).SearchKeyCard(key);
            return false;
        }
        public void Add_DefinitionToCard(DefinitionPartAdded temp)
        {
            _cardReader.AddActualCardMemoryToCard(temp);
            // After the reader has added the memory, the callback is called once more with
            // 16777215.
            temp(16777215);
        }
        /// <summary>
        /// Makes a shallow copy: each list is new, but the CardMemoryValueBase objects are shared
        /// with the source.
        /// </summary>
        Dictionary<int, List<CardMemoryValueBase>> CloneCardMemonry(Dictionary<int, List<CardMemoryValueBase>> toclone)
        {
            Dictionary<int, List<CardMemoryValueBase>> ret = new Dictionary<int, List<CardMemoryValueBase>>();
            foreach (KeyValuePair<int, List<CardMemoryValueBase>> indi in toclone)
            {
                ret.Add(indi.Key, new List<CardMemoryValueBase>(indi.Value));
            }
            return ret;
        }
        internal string GetSaldoStringForDisplay(decimal p)
        {
            return _cardReader.GetSaldoStringForDisplay(p);
        }
        internal void WriteToDisplay(string p)
        {
            _cardReader.WriteToDisplay(p);
        }
        public bool CardNothingChangedSetBalance
        {
            get
            {
                return _cardReader.CardNothingChangedSetBalance;
            }
            set
            {
                _cardReader.CardNothingChangedSetBalance = value;
            }
        }
        internal decimal GetBalance()
        {
            return _cardReader.GetBalance();
        }

        internal string GetAmountStringForDisplay(decimal amount, decimal oldamount)
        {
            return _cardReader.GetAmountStringForDisplay(amount, oldamount);
        }
    }
}
