/*
 * Reads CYRETIX action files: each semicolon-separated line with record type 4013 and a card
 * number other than 0 becomes a CardAction keyed by a composite card id. The CYRETIX action type
 * is mapped onto ActionTypes. The class plugs into the folder loading of ActionDaoFiles, while
 * booking through that base fails for this source and ResetAction does nothing.
 */
using System;
using CardReader.Logging;
using CardReader.Extenstions;
using System.IO;
using CardReader.Files;

namespace CardReader.Action
{
    /// <summary>
    /// Action für CYRETIX-Automaten
    /// </summary>
    public class CYRETIX_ActionDao : ActionDaoFiles
    {
        public CYRETIX_ActionDao(string Directory)
        {
            // Only stores the folder; loading and monitoring start with InitActionDao.
            _directory = Directory;            
        }

        #region Methoden   

        public override CardAction GetActionFromRow(String row)
        {
            var _Action = new CardAction();
            _Action.ActionBaseType = "CYRETIX_Action";
            try
            {
                // Double quotes are removed before splitting, so quoted fields are read without
                // them, but a semicolon inside quotes still splits the field.
                row = row.Replace("\"", "");
                var Row = row.Split(';');

                // Fewer than 15 fields means column 14, CostCenter, is missing, so the row is
                // skipped.
                if (Row.Length < 15)
                {
                    return null;
                }

                if (Row[(int)RowPositions.Satzart] != "4013") // Aktionssatz
                {
                    return null;
                }

                if (Row[(int)RowPositions.CardID] == "0")//KeineKarte
                {
                    return null;
                }

                _Action.BackBookingNumber = Row[(int)RowPositions.ActionNumber].Get_Int();

                var TempActionType = Row[(int)RowPositions.ActionType].Get_Int();

                // CYRETIX type 2 becomes reevaluation (3), 3 becomes reevaluation_web (4) and 4
                // becomes transliterate (1). Any other type leaves ActionType at 0, which is
                // revalidation.
                switch (TempActionType)  //map Action
                {
                    case 2:
                        _Action.ActionType = (long)ActionTypes.reevaluation;
                        break;
                    case 3:
                        _Action.ActionType = (long)ActionTypes.reevaluation_web;
                        break;
                    case 4:
                        _Action.ActionType = (long)ActionTypes.transliterate;
                        break;
                }

                _Action.SperrGrund = Row[(int)RowPositions.RueckPLU];

                // Example: SSC 1, SC 2 and card number 12345 give "1-2-12345", the key
                // HasCardAction looks up.
                _Action.CardId = Row[(int)RowPositions.SSC] + "-" + Row[(int)RowPositions.SC] + "-" + Row[(int)RowPositions.CardID];

                // Empty fields keep the defaults: 0 for amount and action counter, null for groups
                // and price list.
                if (Row[(int)RowPositions.Amount].Length > 0)
                    _Action.AmountToBook = Row[(int)RowPositions.Amount].Get_Decimal();

                if (Row[(int)RowPositions.MainGroup].Length > 0)
                    _Action.HGrp = Row[(int)RowPositions.MainGroup].Get_Int();

                if (Row[(int)RowPositions.SubGroup].Length > 0)
                    _Action.UGrp = Row[(int)RowPositions.SubGroup].Get_Int();

                if (Row[(int)RowPositions.PriceList].Length > 0)
                    _Action.PriceList = Row[(int)RowPositions.PriceList].Get_Int();

                // The valid-to date goes to GesperrtAb, which the layouts write as the card's valid-to
                // date.
                if (Row[(int)RowPositions.ValidTo].Length > 0)
                    _Action.GesperrtAb = Row[(int)RowPositions.ValidTo].Get_DateTime("d.m.Y");

                if (Row[(int)RowPositions.CostCenter].Length > 0)
                    _Action.CostCenterNumber = Row[(int)RowPositions.CostCenter];

                if (Row[(int)RowPositions.ActionCounter].Length > 0)
                    _Action.ActionCounter = Row[(int)RowPositions.ActionCounter].Get_Int();
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex, DebugLevel.None);
                // Status -1 makes AddFileToLists drop the row; fields filled before the error stay
                // on the object.
                _Action.Status = -1;// Aktion fehlerhaft
            }

            return _Action;
        }

        /// <summary>
        /// Throws, so ActionBooked on an CYRETIX action logs the error and returns false.
        /// </summary>
        protected override string GetBookingFileName()
        {
            throw new NotSupportedException();
        }

        protected override string GetBookedLine(CardAction bookedAction)
        {
            var ActionType = bookedAction.ActionType;

            switch (ActionType)
            {
                case (long)ActionTypes.revalidation_transliterate:
                    var Rrow = new SaleExportRowCYRETIX();
                    Rrow.SaleItem = SaleExportRowCYRETIX.SaleItems.MaschUmbuchung;
                    Rrow.ReceiptDate = bookedAction.DurchGefuehrtAm;
                    break;
            }
           
            return string.Empty;
        }

        public override void ResetAction(long p)
        {
            return;
        }


        #endregion
        /// <summary>
        /// Lage der Spalten in der Aktionszeile
        /// </summary>
        public struct RowPositions
        {
            /// <summary>
            /// Column indices after splitting on ';'; column 3 is not read.
            /// </summary>
            public const int Satzart = 0;
            public const int ActionNumber = 1;
            public const int ActionType = 2;
            public const int RueckPLU = 4;
            public const int CardID = 5;
            public const int SSC = 6;
            public const int SC = 7;
            public const int ActionCounter = 8;
            public const int Amount = 9;
            public const int MainGroup = 10;
            public const int SubGroup = 11;
            public const int PriceList = 12;
            public const int ValidTo = 13;
            public const int CostCenter = 14;
        }
    }
}
