/*
 * Holds five tax amounts in hundredths, one per TaxIndexes slot. The amounts are filled from a
 * JSON list whose entries are themselves ReceiptTax objects, so the class also serves as the entry
 * type. SetTaxes parses that list into the slots, Format renders one amount with a comma decimal,
 * and CalculateTax adds the slots.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;

namespace RKSComponent
{
    public class ReceiptTax
    {
        /// <summary>
        /// Each value selects which rate property SetTaxes fills from an entry.
        /// </summary>
        public enum TaxIndexes
        { 
            Null,
            Normal,
            Discount1,
            Discount2,
            Special
        }

        [BsonElement("rkstaxid")]
        public TaxIndexes RKSTaxId { get; set; }

        [BsonElement("amount")]
        public long Amount { get; set; }

        /// <summary>
        /// Expects a JSON array such as [{"rkstaxid":1,"amount":2000}], with the enum stored as its
        /// number by default. A later entry with the same id overwrites an earlier one. Any parse
        /// failure resets every rate, so a partly read list never survives.
        /// </summary>
        public void SetTaxes(string data)
        {
            ResetTaxes();

            // Empty input leaves all rates at zero.
            if (data.Length == 0)
            {
                return;
            }

            try
            {
                List<ReceiptTax> taxlist = BsonSerializer.Deserialize<List<ReceiptTax>>(data);
                foreach (ReceiptTax tax in taxlist)
                {
                    switch (tax.RKSTaxId)
                    {
                        case TaxIndexes.Null:
                            NullRate = tax.Amount;
                            break;
                        case TaxIndexes.Normal:
                            NormalRate = tax.Amount;
                            break;
                        case TaxIndexes.Discount1:
                            Discount1Rate = tax.Amount;
                            break;
                        case TaxIndexes.Discount2:
                            Discount2Rate = tax.Amount;
                            break;
                        case TaxIndexes.Special:
                            SpecialRate = tax.Amount;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                ResetTaxes();
            }
        }

        void ResetTaxes()
        {
            NullRate = 0;
            NormalRate = 0;
            Discount1Rate = 0;
            Discount2Rate = 0;
            SpecialRate = 0;
        }

        public string Format (long amount)
        {
            string sighn = "";
            if (amount < 0)
            {
                amount = -amount;
                sighn = "-";
            }

            // Amounts are hundredths: -1234 gives "-12,34" and 5 gives "0,05". The sign is removed
            // first, so the remainder is never negative.
            return string.Format("{0}{1},{2}",sighn,amount / 100,(amount % 100).ToString("D2"));
        }

        public long CalculateTax()
        {
            // Sum of all five slots, in hundredths.
            return (NullRate + NormalRate + Discount1Rate + Discount2Rate + SpecialRate);
        }

        public long NullRate { get; set; }
        public long NormalRate { get; set; }
        public long Discount1Rate { get; set; }
        public long Discount2Rate { get; set; }
        public long SpecialRate { get; set; }
    }
}
