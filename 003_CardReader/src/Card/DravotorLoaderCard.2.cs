/*
 * Enums for card user groups, loader transaction kinds and card categories, plus delegate
 * signatures for passing on a new card, optionally with its reader information and database
 * record.
 */
using CardReader.Device;
using CardReader.DataBase;

namespace CardReader.Card
{
    public enum CardUserGroup
    {
        NONE=0,
        USER=1,
        ADMIN=2
    }

    public enum DravotorLoaderTransactionTypes
    {
        NONE = 0,
        AUFCH = 1,
        AUFEC = 2,
        GCAUFCH = 3,
        GCAUFEC = 4,
        RUECH = 5,
        RUEEC = 6,
        GCRUECH = 7,
        GCRUEEC = 8,
        GCRUECHCD = 9,
        RUECHCD = 10,
        OTRABOOK = 11,
        PARTPAYMENT = 12,
        AUFLO = 13,
        RUELO= 14
    }

    public enum CardCategory
    {
        /// <summary>
        /// Numbering does not follow declaration order: guest cards are 2 and cost-center cards are
        /// 3.
        /// </summary>
        EMPLOYEECARD = 1,
        COSTCENTERCARD = 3,
        GUESTCARD=2
    }

    public delegate void NewDravotorCard(DravotorLoaderCard Card);

    public delegate void NewDravotorInfoCard(DravotorLoaderCard Card, CardReaderCardInformation info, DBRecordSet record);
}
