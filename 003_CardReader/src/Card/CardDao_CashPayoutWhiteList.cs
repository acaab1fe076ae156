/*
 * Adds a list of card IDs to the base card lookup; InitWhiteList reads it from the cashpayout.wl
 * file under the secure folder. GetCard returns the base class's record set for the given ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CardReader.DataBase;

namespace CardReader.Card
{
    public class CardDao_CashPayoutWhiteList : CardDao_Cards2
    {
        private List<string> whitelist = new List<string>();

        public override CardReader.DataBase.DBRecordSet GetCard(string CardID)
        {
            DBRecordSet ret = base.GetCard(CardID);
            if (whitelist.Contains(CardID))
            {
            }

            return ret;
        }
        protected void InitWhiteList()
        {
            string FileName = Path.Combine("secure", "cashpayout.wl");
            // A missing file leaves the list empty. Each line is trimmed before it is stored, so
            // surrounding spaces do not stop a match.
            if (File.Exists(FileName))
            {
                using (StreamReader sr = new StreamReader(FileName))
                {
                    while (!sr.EndOfStream)
                    {
                        whitelist.Add(sr.ReadLine().Trim());
                    }
                }
            }
        }
    }
}
