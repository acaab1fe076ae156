/*
 * Two enums for the network interface: the card kinds PP and CC, and the actions. Every action
 * except None and READ carries a PP_ or CC_ prefix matching one of those kinds.
 */
namespace CardReader.Interfaces.Net.Communication_Classes
{
    public enum CardTypes
    {
        None,
        PP,
        CC
    }

    public enum OpalActions
    {
        None,
        READ,
        PP_INIT_CARD,
        PP_UPD_CUST_GRP,
        PP_BLOCK_CARD,
        PP_UNBLOCK_CARD,
        PP_TRF_BAL,
        PP_REMOVE,
        CC_WRITE_GID,
        CC_UPD_AUTOM_DT
    }
}
