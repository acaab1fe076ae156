/*
 * Interfaces for three card segments: actions (lock, unlock, transliterate, guest values), cash
 * (balance and progress counter) and user data (card ID, groups, price level).
 */
using System;

using CardReader.Action;

namespace CardReader.CardContent
{
    public interface IActionsSegment
    {
        void LockCard(CardAction Action);

        void UnlockCard(CardAction Action);

        void CardTransliterate(CardAction Action);

        void SetGuestServiceValues(CardReader.CardHandler.Model.Gusthospitality HospitalityValues);
        void ActionIsSetted();

        void ResetGuestCard(bool setreset);
    }

    public interface ICashSegment
    {
        /// <summary>
        /// GetBalance returns a decimal while SetBalance takes an int, so callers convert between
        /// the two.
        /// </summary>
        decimal GetBalance();

        int GetProgressCounter();

        void SetBalance(int balancetoset);

        void SetProgressCounter(int ProgressCounter);
    }


    public interface IUserSegment
    {
        bool IsValidCard();
        string GetCardID();

        void SetCardID(string cardid);

        int GetMainGroup();

        int GetSubGroup();

        int GetPRiceLevel();
    }
}
