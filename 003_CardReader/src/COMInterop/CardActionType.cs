namespace CardReader.COMInterop
{
    /// <summary>
    /// Action types set through the COM class. The numbers are the CardAction.ActionType codes
    /// that CardReaderBase.SetAction routes to CardTransliterate: 0 writes validity and lock
    /// state, 1 writes main and sub group.
    /// </summary>
    public enum CardActionType
    {
        SetValid = 0,
        SetGroups = 1
    }
}
