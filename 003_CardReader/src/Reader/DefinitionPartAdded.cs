/*
 * Callback that is given an error code and returns a bool to its caller.
 */
namespace CardReader.Reader
{
    public delegate bool DefinitionPartAdded(int ErrorCode);
}
