/*
 * Reflection helpers that copy property values between objects and map properties marked with
 * IniEntryAttribute to and from a SettingFileBase. Each marked property names a section (Caption),
 * a key (Entry) and a DataType. FillSetting reads each key and converts it by DataType.
 * SaveSettings renders each current value through GetDefaultValueString, writes the keys whose
 * stored text differs, and saves the file once at the end. The attribute lookups return the first
 * matching attribute declared directly on the property. FillObject sets properties from name/value
 * pairs, and ClearFields sets writable properties to empty strings.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using System.Globalization;

using CardReader.Files;
using CardReader.Helper;

using CardReader.Logging;

using CardReader.Extenstions;

namespace CardReader.Reflection
{
    public static class ClassFactory
    {
        /// <summary>
        /// Copies each public property that is readable and writable, using the PropertyInfo of
        /// tofill's runtime type to read from newvalues, so both objects should be of that type.
        /// Reference-type values end up shared, not cloned. Nothing happens when tofill is null.
        /// </summary>
        public static void FillObjectFromOther<T>(this T tofill, T newvalues)
        {
            if (tofill != null)
            {
                PropertyInfo[] infos = tofill.GetType().GetProperties();
                foreach (PropertyInfo info in infos)
                {
                    if ((info.CanRead) && (info.CanWrite))
                    {
                        info.SetValue(tofill, info.GetValue(newvalues, null),null);                        
                    }
                }
            }
        }

        /// <summary>
        /// Renders the property's current value as INI text by DataType. Bools use
        /// Bool_To_String_IniFormat, and text and numbers use SafeString. Enums are unboxed to int
        /// first, so Beeplocation.PC is stored as "1". An unreadable property or one without the
        /// attribute gives "".
        /// </summary>
        public static String GetDefaultValueString<T>(this PropertyInfo prop, T otogett)
        {
         
            if (prop.CanRead)
            {
                string _value = "";
                IniEntryAttribute att = prop.GetIniEntryAttribute();
                if (att != null)
                {
                    switch (att.DataType)
                    {

                        case IniDataType._Bool:
                            Boolean test = (Boolean)prop.GetValue(otogett, null);
                            return test.Bool_To_String_IniFormat();
                          
                        case IniDataType._Text:
                        case IniDataType._Integer:
                        case IniDataType._Decimal:
                            object testAll = prop.GetValue(otogett, null);
                            return testAll.SafeString();
                        case IniDataType._Enum:
                            int testEnum = (int)prop.GetValue(otogett, null);
                            return testEnum.SafeString();                            
                    }

                }               

                return _value;
            }
            else
            {
                return "";
            }
        }

        public static IniEntryAttribute GetIniEntryAttribute( this PropertyInfo prop)
        {
            Attribute _test = ClassFactory.GetAttribute(typeof(IniEntryAttribute), prop);
            return (IniEntryAttribute)_test;
        }

        /// <summary>
        /// For each marked property, the stored text is compared with the rendered current value
        /// and written back when they differ. A key that is empty on both sides is also written, so
        /// empty entries still appear in the file. Save runs only when at least one value was
        /// written; a null file returns at once.
        /// </summary>
        public static void SaveSettings<T>(this SettingFileBase inifile, T otogett)
        {
            if (inifile == null)
                return;
            Type _type = otogett.GetType();
            bool _neededsave = false;

            foreach (var item in _type.GetProperties())
            {
                IniEntryAttribute att = item.GetIniEntryAttribute();
                if (att != null)
                {
                    string _val = inifile.getValue(att.Caption, att.Entry, true);
                    string _DefaultVal = item.GetDefaultValueString(otogett);

                    // Stored "EUR" against current "EUR" writes nothing; stored "" against current
                    // "" writes "".
                    if ((_DefaultVal != _val) || (_DefaultVal == "" && _val == ""))
                    {
                        _neededsave = true;
                        inifile.setValue(att.Caption, att.Entry, _DefaultVal, true, true);
                    }                   
                }
            }

            if (_neededsave)
            {
                inifile.Save();
                
            }
        }

        /// <summary>
        /// Fills marked properties from the file. An empty value leaves the property at its current
        /// default. TryParse leaves 0 on failure, so a malformed number sets the property to 0.
        /// </summary>
        public static void FillSetting<T>(this SettingFileBase propstofill,ref T otofill)            
        {
         
            Type _type = otofill.GetType();
            foreach (var item in _type.GetProperties())
            {
                IniEntryAttribute att = item.GetIniEntryAttribute();
                if (att != null)
                {
                    string _val = propstofill.getValue(att.Caption, att.Entry, true);

                    if (_val != String.Empty)
                    {
                        switch (att.DataType)
                        {
                            case IniDataType._Bool:

                                item.SetValue(otofill, _val.String_To_Bool(), null);
                                break;
                            case IniDataType._Decimal:
                                decimal bd = 0M;
                                // Uses the invariant culture and allows only a decimal point:
                                // "70.5" gives 70.5, while "-5" or "1,000" fail and give 0.
                                Decimal.TryParse(_val, NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out bd);
                                item.SetValue(otofill, bd, null);

                                break;
                            case IniDataType._Integer:
                            case IniDataType._Enum:
                                int x = 0;
                                Int32.TryParse(_val, out x);
                                item.SetValue(otofill, x, null);
                                break;

                            case IniDataType._Text:
                                item.SetValue(otofill, _val, null);
                                break;

                        }
                    }               
                }
            }
        }

        /// <summary>
        /// Looks only at attributes declared on the property itself (inherit false) and returns the
        /// first one of the requested type, or null.
        /// </summary>
        public static Attribute GetAttribute(Type typetosearch, PropertyInfo info)
        {
            object[] att = info.GetCustomAttributes(typetosearch, false);
            if (att.Length > 0)
            {
                return (Attribute)att[0];
            }
            return null;
        }

        /// <summary>
        /// Looks up each property by its exact name. Exceptions from SetValue, such as a type
        /// mismatch, are swallowed and that property is skipped.
        /// </summary>
        public static void FillObject<T>(ref T otofill, IEnumerable<KeyValuePair<string, object>> propstofill)
        {
            Type _type = otofill.GetType();

            foreach (KeyValuePair<String, Object> key in propstofill)
            {
                PropertyInfo info = _type.GetProperty(key.Key);
                if (info.CanWrite)
                {
                    try
                    {
                        info.SetValue(otofill, key.Value,null);

                    }
                    catch (Exception)
                    {
                       
                    }
                }
            }
        }
    }

    public class FillingAttributes : Attribute
    {
        public String Name;
    }



    public static class GenericExtenstions
    {

        /// <summary>
        /// Sets every writable property to "". Non-string properties make SetValue throw; the
        /// exception is logged at Debug level and the loop moves on. Null input returns at once.
        /// </summary>
        public static void ClearFields<T>(this T toclear)
        {
            if (toclear == null)
                return;

            PropertyInfo[] prop = toclear.GetType().GetProperties();
            foreach (var pr in prop)
            {
                if (pr.CanWrite)
                {
                    try
                    {
                        pr.SetValue(toclear, "",null);
                    }
                    catch (Exception ex)
                    {
                        Logger_Reader.WriteEntry("Clearfealds", ex.Message, Logging.DebugLevel.Debug);
                        
                    }
                }
            }


        }
    }
}
