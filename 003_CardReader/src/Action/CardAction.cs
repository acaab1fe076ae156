/*
 * Holds one action for a card as plain properties, filled by the action sources and compared with
 * a card's read values in IsActionWorkable. Status carries the lifecycle: 0 for an open action,
 * the only kind the file loader keeps; -1 for a row that failed to parse; and 99 once booked,
 * which makes the file source's ActionBooked return at once.
 */
using System;
using System.Collections.Generic;

namespace CardReader.Action
{
    /// <remarks>Action for a  card</remarks>
    public class CardAction
    {

        #region protected member

        protected String _KeyCard;
        protected DateTime _GueltigAb;
        protected SperrFlags _gesperrt;
        protected DateTime _GesperrtAb;

        protected String _SperrGrund;
        /// <summary>
        /// Compared in IsActionWorkable with the card's counter: an action whose Zaehler is at
        /// least the card value is workable.
        /// </summary>
        protected int _zaehler = 0;
        protected long _type;
        protected long _tabId;
        protected DateTime _durchgefuehrtAm;
        /// <summary>
        /// Nullable, so an empty PriceList column in CYRETIX stays null rather than 0.
        /// </summary>
        protected int? _PriceList = null;

        // Action values
        protected decimal _AmountToBook;
        protected long _ActionNumber;
        protected string _CostCenterNumber;
        protected decimal _ActualAmount;
        protected int _ProgressCounter;
        protected int _ActionCounter;
        protected long _KeyCardUID;
        protected int _BackBookingNumber;
        /// <summary>
        /// Nullable groups: a null value never equals the card's group in IsActionWorkable, so it
        /// makes the action workable for ActionType 0 to 2.
        /// </summary>
        protected int? _HGrp;
        protected int? _UGrp;
        protected int _Status;

        protected string _ActionBaseType;
        #endregion

        /// <summary>
        /// Not initialised here, so it is null until a caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, object> CustomValues;

        #region public Methoden
        public long ActionNumber { get { return _ActionNumber; } set { _ActionNumber = value; } }
        public long KeyCardUID { get { return _KeyCardUID; } set { _KeyCardUID = value; } }
        public int ProgressCounter { get { return _ProgressCounter; } set { _ProgressCounter = value; } }
        public decimal ActualAmount { get { return _ActualAmount; } set { _ActualAmount = value; } }
        public string CostCenterNumber { get { return _CostCenterNumber; } set { _CostCenterNumber = value; } }
        public int ActionCounter { get { return _ActionCounter; } set { _ActionCounter = value; } }
        public decimal AmountToBook { get { return _AmountToBook; } set { _AmountToBook = value; } }
        public int? PriceList { get { return _PriceList; } set { _PriceList = value; } }
        /// <summary>
        /// CYRETIX fills this from the action number column.
        /// </summary>
        public int BackBookingNumber { get { return _BackBookingNumber; } set { _BackBookingNumber = value; } }
        /// <summary>
        /// CYRETIX sets "CYRETIX_Action" on every action it parses.
        /// </summary>
        public String ActionBaseType { get { return _ActionBaseType; } set { _ActionBaseType = value; } }


        /// <summary>
        /// Karteninhalt
        /// </summary>
        public String CardId
        {
            // For CYRETIX this is the SSC-SC-number id, which also keys the loaded action lists.
            get { return _KeyCard; }
            set { _KeyCard = value; }
        }

        public DateTime GueltigAb
        {
            get { return _GueltigAb; }
            set { _GueltigAb = value; }
        }

        /// <summary>
        /// Komplett_gesperrt and Freigeschaltet are compared in IsActionWorkable with whether the
        /// card reports LOCKEDCARD.
        /// </summary>
        public SperrFlags gesperrt
        {
            get { return _gesperrt; }
            set { _gesperrt = value; }
        }

        /// <summary>
        /// CYRETIX stores its ValidTo column here.
        /// </summary>
        public DateTime GesperrtAb
        {
            get { return _GesperrtAb; }
            set { _GesperrtAb = value; }
        }

        /// <summary>
        /// CYRETIX stores its RueckPLU column here.
        /// </summary>
        public String SperrGrund
        {
            get { return _SperrGrund; }
            set { _SperrGrund = value; }
        }

        public int Zaehler
        {
            get { return _zaehler; }
            set { _zaehler = value; }
        }

        /// <summary>
        /// Holds an ActionTypes value as long; values 0 to 2 also trigger the group comparison in
        /// IsActionWorkable.
        /// </summary>
        public long ActionType
        {
            get { return _type; }
            set { _type = value; }
        }

        public long TabID
        {
            get { return _tabId; }
            set { _tabId = value; }
        }

        public DateTime DurchGefuehrtAm
        {
            get { return _durchgefuehrtAm; }
            set { _durchgefuehrtAm = value; }
        }


        /// <summary>
        /// Hauptgruppe
        /// </summary>
        /// <remarks>Main group</remarks>
        public int? HGrp
        {
            get { return _HGrp; }
            set { _HGrp = value; }
        }

        /// <summary>
        /// Untergruppe
        /// </summary>
        /// <remarks>Sub group</remarks>
        public int? UGrp
        {
            get { return _UGrp; }
            set { _UGrp = value; }
        }
        /// <summary>
        /// Aktion gebucht
        /// </summary>
        /// <remarks>Action booked. Status 99</remarks>
        public int Status
        {
            get { return _Status; }
            set { _Status = value; }
        }
        #endregion
    }
}
