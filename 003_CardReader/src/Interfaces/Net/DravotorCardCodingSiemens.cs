/*
 * Codes Siemens open-payment Mifare Classic cards through the reader owned by the base class.
 * GetCard picks the memory layout from the request's card type and reads the card. WriteCard then
 * maps the public properties of the request's CC or PP part onto element names of that layout and
 * writes the changed memory. The layout set by SetType stays on the shared reader, so WriteCard
 * and GetElements work on whatever GetCard or DeleteCard last selected. DeleteCard fills every
 * element of the layout and codes the card with memory deletion switched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CardReader;
using CardReader.Files;
using CardReader.Device;
using CardReader.Control;
using CardReader.Reader;
using CardReader.CardContent;
using CardReader.Interfaces.Net.Communication_Classes;

namespace CardReader.Interfaces.Net
{
    public class DravotorCardCodingSiemens : DravotorCardCreator_Net
    {
        public DravotorCardCodingSiemens()
        {
            // InitReader compares this with the reader's project and marks the device NOTAVAILABLE
            // when they differ.
            _SupporteCardProject = CardProjects.mifare_openPayment;
        }
        private void SetType(CardTypes typ)
        {
            // CC uses the GID layout and PP the plain one; any other type leaves the current
            // layout in place.
            switch (typ)
            {
                case CardTypes.CC:
                    _cardReader.CardMemoryClss = _cardReader.ChipControl.SetMemory(CardReaderAvailableMemorys.MifareClassicOpenPaymentGID); break;
                case CardTypes.PP:
                    _cardReader.CardMemoryClss = _cardReader.ChipControl.SetMemory(CardReaderAvailableMemorys.MifareClassicOpenPayment); break;
                default: break;
            }
        }
        /// <summary>
        /// A null request is ignored. Coded is true when the forced read returns a non-empty card
        /// ID, and UID and CardInfo come from the reader information that this read just refreshed.
        /// </summary>
        public void GetCard(ref ReaderCom command)
        {
            string rs = string.Empty;
            if (command != null)
            {
               SetType(command.cType);
               rs = base.GetCardID(true);
               command.UID = _cardReader._CristrCardReaderInformation.UID;
               command.CardInfo = _cardReader._CristrCardReaderInformation;
               command.Coded = rs != string.Empty;
            }
        }
        /// <summary>
        /// Collects each element name of the current layout once, in first-seen order; a name found
        /// under both page 0 and page 1 appears only once.
        /// </summary>
        private List<string> GetElements()
        {
            List<string> infos = new List<string>();
            foreach (KeyValuePair<int, Dictionary<string, CardMemoryValueBase>> el in _cardReader.CardMemoryClss.ContainingElements)
            {
                foreach (KeyValuePair<string, CardMemoryValueBase> pair in el.Value)
                {
                    if (!infos.Contains(pair.Key))
                        infos.Add(pair.Key);
                }
            }
            return infos;
        }
        public bool WriteCard(ReaderCom todo)
        {
            if (todo != null)
            {
                bool NothingChanged;
                // Element names come from the layout already on the reader, and WriteCard does not
                // call SetType, so GetCard with the same card type must come first.
                List<string> infos = GetElements();
                Dictionary<string, string> writingValues;
                switch (todo.cType)
                {
                    case CardTypes.CC:
                        writingValues = GetWritingValues(todo.CCCard);
                        break;
                    case CardTypes.PP:
                        writingValues = GetWritingValues(todo.PPCard);
                        break;
                    default:
                        return false;
                }
                // NothingChanged turns true as soon as one value is set, and only then are CRCs
                // repaired and the card written.
                NothingChanged = false;
                foreach (KeyValuePair<string, string> valpair in writingValues)
                {
                    // Property names match as prefixes, so a property Group matches elements
                    // Group_0 and Group_1, and both get the same value.
                    List<string> val = infos.FindAll(el => el.StartsWith(valpair.Key));
                    if (val.Count > 0)
                    {
                        foreach (string v in val)
                        {
                            // Reaching a KCUseC element stops the matches for this property only;
                            // the counter is set further down instead.
                            if (v.StartsWith("KCUseC"))
                                break;
                            _cardReader.SetValue(v, valpair.Value);
                            NothingChanged = true;
                        }
                    }
                }
                // On an already coded card the counter is read from PPCard, even for a CC request;
                // a request without a PP part carries no counter and leaves the card's as read.
                if (todo.Coded && todo.PPCard != null)
                {
                    if (StaticStdLib.IsInterfaceImplemented(_cardReader.CardMemoryClss, typeof(ICashSegment)))
                    {
                        int number = 0;
                        // An empty or unparsable counter parses as 0.
                        int.TryParse(todo.PPCard.KCUseCounter, out number);
                        ((ICashSegment)_cardReader.CardMemoryClss).SetProgressCounter(number);
                    }
                    // For this exact layout the page is switched and the counter is set again, so
                    // it is applied before and after the switch.
                    if (_cardReader.CardMemoryClss.GetType() == typeof(OpenPayment_MifareClassic))
                    {
                        OpenPayment_MifareClassic cl = (OpenPayment_MifareClassic)_cardReader.CardMemoryClss;
                        cl.SwitchPage();
                        int number = 0;
                        int.TryParse(todo.PPCard.KCUseCounter, out number);
                        ((ICashSegment)_cardReader.CardMemoryClss).SetProgressCounter(number);
                    }
                }
                // A PP request for an uncoded card first codes a fresh key card with zero
                // counters, group, valid-through date and key card number; PPCard must be non-null
                // here.
                if (!todo.Coded && todo.cType == CardTypes.PP)
                {
                    //Write KeyCard not coded Card
                    int number = 0;
                    Dictionary<int, Dictionary<string, string>> _Definition = new Dictionary<int, Dictionary<string, string>>();
                    Dictionary<string, string> _definitions = new Dictionary<string, string>();
                    _definitions.Add("KCUseCounter_1_1", "0");
                    _definitions.Add("KCUseCounter_2_1", "0");
                    _definitions.Add("KCUseCouner_1_2", "0");
                    _definitions.Add("KCUseCounter_2_2", "0");
                    _definitions.Add("Group_0", todo.PPCard.Group);
                    _definitions.Add("ValidThrough_0", todo.PPCard.ValidThrough);
                    string temp = todo.PPCard.KeyCard;
                    int.TryParse(temp, out number);
                    // The key card number is written as lowercase hex of at least two digits: "10"
                    // gives "0a", "255" gives "ff", and an unparsable value gives "00".
                    string key = number.ToString("x2");
                    _definitions.Add("KeyCard_0", key);
                    _Definition.Add(0, _definitions);
                    // The memory is reset before the definitions go in, so no earlier values
                    // remain in the layout.
                    ResetMemory();
                    SetInputetValues(_Definition);
                    // On the open-payment layout the card ID is set to the decimal key card number
                    // on the switched page.
                    if (_cardReader.CardMemoryClss.GetType() == typeof(OpenPayment_MifareClassic))
                    {
                        OpenPayment_MifareClassic cl = (OpenPayment_MifareClassic)_cardReader.CardMemoryClss;
                        cl.SwitchPage();
                        ((IUserSegment)_cardReader.CardMemoryClss).SetCardID(number.ToString());
                    }
                    // Codes the card without deleting memory, then reads it again so the reader
                    // information matches the new card.
                    CodingCard(false);
                    GetCardID(true);
                }
                // With no matched property the method returns false, even after the uncoded branch
                // has coded a card; otherwise it is true only when WriteAction returns 0.
                if (NothingChanged)
                {
                    _cardReader.CardMemoryClss.RepairCRCs();
                    return _cardReader.WriteAction() == 0;
                }
            }
            return false;
        }
        /// <summary>
        /// Overrides the global DeleteMemory setting for one coding run and restores it afterwards;
        /// the callback accepts every definition part.
        /// </summary>
        private void CodingCard(bool delete = false)
        {
            bool dl = Application.Application_Values_CardReader.ReaderSetting.MemoryHandling.DeleteMemory;
            Application.Application_Values_CardReader.ReaderSetting.MemoryHandling.DeleteMemory = delete;
            _cardReader.AddActualCardMemoryToCard((int t) => { return true; });
            Application.Application_Values_CardReader.ReaderSetting.MemoryHandling.DeleteMemory = dl;
        }
        public bool DeleteCard(ReaderCom com)
        {
            SetType(com.cType);
            List<string> elements;
            elements = GetElements();
            foreach (string el in elements)
            {
                // Each element gets a value built from its own name; for example, Group_0 is set
                // to "Group_0=0xFF".
                _cardReader.SetValue(el, el + "=0xFF");
            }
            // The method's result depends neither on this write result nor on the coding step.
            _cardReader.WriteAction();
            CodingCard(true);
            return true;
        }
        /// <summary>
        /// Turns each public property with a non-null value into a name and ToString pair, so null
        /// properties never overwrite card elements; card must not be null.
        /// </summary>
        private Dictionary<string, string> GetWritingValues(object card)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            PropertyInfo[] pops = card.GetType().GetProperties();
            foreach (PropertyInfo el in pops)
            {
                object temp = el.GetValue(card, null);
                if (temp != null)
                {
                    ret.Add(el.Name, temp.ToString());
                }
            }
            return ret;
        }
    }
}
