/*
 * Value types for settings entries: text, integer, enum, decimal or bool.
 */
namespace CardReader.Reflection
{
    public enum IniDataType
    {
        _Text,
        _Integer,
        _Enum,
        _Decimal,
        _Bool
    }
}
