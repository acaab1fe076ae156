/*
 * Output device for the console. Strings are printed on their own line, a bool is shown as a
 * single dot, and any other type is rejected with false. ClearDisplay clears the console and
 * InitializeDevice always succeeds; backlight, contrast and color are ignored.
 */
using System;

using System.Drawing;

namespace CardReader.OutputDevice
{
    public class OutPutDevice_Console : OutPutDevice_Base
    {
        protected override bool WriteReally(object ToWrite)
        {
            // Compares the exact runtime type, so ToWrite must not be null because GetType is
            // called on it.
            if (typeof(string) == ToWrite.GetType())
            {

            
                string towrite = (String)ToWrite;
                Console.WriteLine(towrite);
                return true;
            }
            else if (typeof(bool) == ToWrite.GetType())
            {
                // Writes no line break, so repeated bool writes build a row of dots.
                Console.Write(".");
                return true;
            }
            return false;
        }

        public override bool ClearDisplay()
        {
            Console.Clear();
            return true;  
        }

        public override bool InitializeDevice()
        {
            return true;
        }

        public override void SetBacklight(byte light)
        {
            
        }

        public override void SetContrast(byte contrast)
        {
            
        }

        public override void SetColor(System.Drawing.Color colortoset)
        {
            
        }
    }
}
