/*
 * Marks a property with the INI section, key and value type that ClassFactory maps it to.
 */
using System;

namespace CardReader.Reflection
{
    [AttributeUsage(AttributeTargets.All)]
    public class IniEntryAttribute : Attribute
    {
        public String Caption;
        public String Entry;
        public IniDataType DataType = IniDataType._Text;
    }
}
