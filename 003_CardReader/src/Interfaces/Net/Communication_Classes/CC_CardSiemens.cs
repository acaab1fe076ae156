/*
 * Plain holder for six string properties. Its only logic is Reset, which sets each public property
 * to an empty string through reflection.
 */
using System;

namespace CardReader.Interfaces.Net.Communication_Classes
{
    public class CC_CardSiemens
    {
        public string status { get; set; }

        public string ChipID { get; set; }

        public string ChipIDLong { get; set; }

        public string GID { get; set; }

        public string reserved { get; set; }

        public string Codierdatum { get; set; }

        public void Reset()
        {
            try
            {
                // Every property is a string, so SetValue with "" fits each one. Any exception is
                // caught and ignored.
                foreach (System.Reflection.PropertyInfo prop in this.GetType().GetProperties())
                {
                    prop.SetValue(this, "", null);
                }
            }
            catch (Exception e)
            {
            }
        }
    }
}
