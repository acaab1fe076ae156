/*
 * Lists the identity steps, with None as the zero default, then Select and three read steps.
 */
namespace CardReader.Control
{
    public enum IdentityAction
    {
        None,
        Select,
        ReadUser,
        ReadCash,
        ReadCommon,
    }
}
