namespace CardReader.Card
{
    /// <summary>
    /// Bit flags OR-ed into CardHandlingLoader_Base.TransactionStatus. CardWriteError and
    /// BookResult_DB_Error keep the values of eTransactionStatus.CardWriteError and DBError.
    /// </summary>
    public struct TransactionResult
    {
        public const int CardWriteError = 0x01;

        public const int BookResult_DB_Error = 0x02;

        public const int HasError = 0x10;

        public const int FileWriteOK = 0x20;
    }
}
