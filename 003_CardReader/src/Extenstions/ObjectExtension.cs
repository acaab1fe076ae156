using System;

namespace CardReader.Extenstions
{
    /// <summary>
    /// Extensions for .NET Objects
    /// </summary>
    public static class ObjectExtension
    {
        public static string GetTypeName(this Type type)
        {
            string[] nameparts = type.ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Throws if the name is empty or consists only of dots.
            return nameparts[nameparts.Length - 1];
        }

        public static string GetTypeName(this string type)
        {
            string[] nameparts = type.ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            return nameparts[nameparts.Length - 1];
        }

        /// <summary>
        /// Converts an object to a string. This handles the case where the object may be null.
        /// </summary>
        /// <param name="tosafe">object</param>
        /// <returns></returns>
        public static string SafeString(this object tosafe)
        {
            if (tosafe == null)
            {
                return string.Empty;
            }
            else
            {
                return tosafe.ToString();
            }
        }

        /// <summary>
        /// Example: "2024-03-05" with "Y-m-d" gives 5 March 2024.
        /// </summary>
        public static DateTime Get_DateTime(this object odatestring, string DateFormat = "Y-m-d")
        {
            DateTime _date_value;
            _date_value = new DateTime();
            string datestring = SafeString(odatestring);
            if (datestring == "")
            {
                return _date_value;
            }
            string vday = string.Empty;
            string vmonth = string.Empty;
            string vyear = string.Empty;
            if (datestring.Length > 0)
            {
                string[] split;

                switch (DateFormat)
                {
                    case "Y-m-d":
                        split = datestring.Split(new char[] { '-' });
                        vyear = split[0];
                        vmonth = split[1];
                        vday = split[2];
                        break;
                    case "d.m.Y":
                        split = datestring.Split(new char[] { '.' });
                        vday = split[0];
                        vmonth = split[1];
                        vyear = split[2];
                        break;
                    case "mdY":
                        vmonth = datestring.Substring(0, 2);
                        vday = datestring.Substring(2, 2);
                        vyear = datestring.Substring(4, 4);
                        break;
                    case "yyyyMMdd":
                        vmonth = datestring.Substring(4, 2);
                        vyear = datestring.Substring(0, 4);
                        vday = datestring.Substring(6, 2);
                        break;
                }

                // A field that fails to parse becomes 0, and the constructor then throws instead
                // of returning a default.
                int month;
                int.TryParse(vmonth, out month);

                int day;
                int.TryParse(vday, out day);

                int year;
                int.TryParse(vyear, out year);

                _date_value = new DateTime(year, month, day);
            }
            return _date_value;
        }

        /// <summary>
        /// Converts an object to a decimal. This handles the cases where the object is null or cannot be converted to a decimal.
        /// </summary>
        /// <param name="tovonvert">object</param>
        /// <returns></returns>
        public static decimal Get_Decimal(this object tovonvert)
        {
            string safestring = SafeString(tovonvert);
            decimal converted;
            converted = 0;
            decimal.TryParse(safestring, out converted);
            return converted;
        }

        /// <summary>
        /// Converts an object to a long. This handles the cases where the object is null or cannot be converted to a long.
        /// </summary>
        /// <param name="tovonvert"></param>
        /// <returns></returns>
        public static long Get_Long(this object tovonvert)
        {
            string safestring = SafeString(tovonvert);
            long converted = 0;
            long.TryParse(safestring, out converted);
            return converted;
        }

        /// <summary>
        /// Converts an object to an int. This handles the cases where the object is null or cannot be converted to an int.
        /// </summary>
        /// <param name="ToShow">object</param>
        /// <returns></returns>
        public static int Get_Int(this object ToShow)
        {
            if (ToShow == null)
            {
                return 0;
            }
            string textstring = ToShow.ToString();
            int toreturn = 0;
            int.TryParse(textstring, out toreturn);
            return toreturn;
        }
    }
}
