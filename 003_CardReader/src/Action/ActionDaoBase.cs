/*
 * Defines the shared contract for action sources: derived classes report whether a card has
 * pending actions, hand them out one by one, record bookings and reset actions. IsActionWorkable
 * compares an action with the values read from a card to decide whether writing it would change
 * anything. The shown derived classes raise HasCardActionQuery for the duration of HasCardAction.
 */
using System;
using System.Collections.Generic;
using CardReader.Logging;
namespace CardReader.Action
{
    public abstract class ActionDaoBase
    {

        protected ILogger _logger => Logger_Reader.Logger;

        public abstract bool ActionBooked(CardAction Action);
        public abstract bool HasCardAction(String Keycard);
        public abstract CardAction GetCardActions(String Keycard);
        public abstract void InitActionDao();

        /// <param name="p">Action number</param>
        public abstract void ResetAction(long p);

        /// <summary>
        /// The shown derived classes set this to true while HasCardAction runs and back to false
        /// before it returns.
        /// </summary>
        public bool HasCardActionQuery
        {
            get;
            set;
        }

        /// <summary>
        /// Action abfragen
        /// </summary>
        /// <param name="Keycard">Karteninhalt</param>
        /// <param name="response_ActionProgress">Empfangsstatus der Karte</param>
        /// <returns>Karteninhalt</returns>
        public virtual CardAction GetCardActions(String Keycard, bool response_ActionProgress)
        {
            // The response flag is ignored here; the call falls through to the one-argument
            // GetCardActions unless a derived class overrides this overload.
            var act = GetCardActions(Keycard);
            return act;
        }

        /// <summary>
        /// The default accepts every card type; a derived class can narrow it, which makes
        /// IsActionWorkable return false for the other types.
        /// </summary>
        protected virtual bool IsWriteCardType(string cardtype)
        {
            return true;
        }

        /// <summary>
        /// Returns true when the groups or the lock state of the card must change, or when the
        /// counter condition holds, provided every needed key exists.
        /// </summary>
        public bool IsActionWorkable(CardAction Action, Dictionary<string, object> ActualCardValues)
        {
            var result = false;


            Object temp;
            if (!ActualCardValues.TryGetValue("cardtype", out temp))
                return false;
            var actualcardtype = temp.ToString();

            if (!IsWriteCardType(actualcardtype))
                return false;

            // Reevaluation is only relevant for Actiontype less then 3
            if (Action.ActionType <= 2)
            {

                // A null HGrp or UGrp on the action never equals the card's int, so it counts as a
                // change: HGrp null against hgrp 3 gives true.
                if (!ActualCardValues.TryGetValue("hgrp", out temp))
                    return false;
                var kHgrp = Extenstions.ObjectExtension.Get_Int(temp);

                if (!ActualCardValues.TryGetValue("ugrp", out temp))
                    return false;
                var kUgrp = Extenstions.ObjectExtension.Get_Int(temp);

                if (Action.HGrp != kHgrp || Action.UGrp != kUgrp)
                {
                    result = true;
                }
            }

            if (!ActualCardValues.TryGetValue("cardstatus", out temp))
                return false;
            var kCardstatus = temp.ToString();


            // Example: Komplett_gesperrt against cardstatus "ACTIVE" is workable; against
            // "LOCKEDCARD" it is not, unless another check sets the result.
            if (Action.gesperrt == SperrFlags.Komplett_gesperrt && kCardstatus != "LOCKEDCARD")
            {
                result = true;
            }
            if (Action.gesperrt == SperrFlags.Freigeschaltet && kCardstatus == "LOCKEDCARD")
            {
                result = true;
            }
            // A missing counter key returns false even when a group or lock change was already
            // found.
            if (!ActualCardValues.TryGetValue("counter", out temp))
                return false;
            // Also workable when the action counter is at least the card counter, e.g. 5 >= 5
            // gives true.
            result = result || Action.Zaehler >= Extenstions.ObjectExtension.Get_Int(temp);
            return result;
        }

        /// <summary>
        /// Values count up from 0 (revalidation 0 to reevaluation_web 4). Chargment is set to 1 and
        /// so equals transliterate, then Booking 5 up to Kartensperrung 8.
        /// </summary>
        public enum ActionTypes
        {
            revalidation,
            transliterate,
            revalidation_transliterate,
            reevaluation,
            reevaluation_web,
            Chargment = 1,
            Booking = 5,
            SperrungVermindert,
            Sperrung,
            Kartensperrung
        }
    }
}
