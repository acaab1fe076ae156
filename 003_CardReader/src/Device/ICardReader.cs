using CardReader.Action;
using CardReader.Settings;
namespace CardReader.Device
{
    /// <summary>
    /// Card reader contract covering detection, writing, balance, display and beep output.
    /// </summary>
    public interface ICardReader
    {
        //wenn erfolgreich wird automatisch StopCardDetection aufgerufen.
	    void StartCardAccepting(DelegateCarderNewCard CardIDChangedcallback);
        /// <summary>
        /// Ends card detection that StartCardAccepting began.
        /// </summary>
        void StopCardAccepting();
        /// <summary>
        /// Returns an int status code for the queued card action.
        /// </summary>
        int setAction(CardAction ActionTodo);
	    void BlockUndBlockCard(SperrFlags flag);
	    //Karte reparieren bzw. neu codieren
	    //ActionReady wird nach Erfolg/MisErfolg aufgerufen int 0=klappt, -1 klappt nicht.
        void DoActionCard(DelegatevoidInt ActionReady);
        //Schreibt die Daten in der passenden Form auf die aufgelegte Karte.
        int WriteAction();
        /// <summary>
        /// Variant of WriteAction that takes no arguments and returns nothing.
        /// </summary>
        void WriteActionThread();
        void SetMoreThanOneCardDelegate(DelegateVoidNoParameter carddelegate);
        /// <summary>
        /// The overload with UID takes the card identifier as an extra argument.
        /// </summary>
        int SetBalance(double balance);
        int SetBalance(double balance, string UID);
        string GetCardID();
        /// <summary>
        /// The overload with reread takes a flag selecting whether the card is read again.
        /// </summary>
        string GetCardID(bool reread);

        /// <summary>
        /// Both display methods return a bool result.
        /// </summary>
        bool ClearDisplay();
        bool WriteToDisplay(string text);

        void Beep(Settings_Output.Beeplocation beeplocation, int frequency, int time);
    }
}
