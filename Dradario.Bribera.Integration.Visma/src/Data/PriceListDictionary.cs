/*
 * Holds price list entries keyed by their Id and reports whether a given price list's prices
 * include VAT.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System;
using System.Linq;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class PriceListDictionary : Dictionary<string, VismaPriceListEntry>
    {
        public void Add(VismaPriceListEntry priceList)
        {
            // A repeated Id replaces the stored entry instead of throwing.
            if (ContainsKey(priceList.Id))
            {
                this[priceList.Id] = priceList;
                return;
            }

            Add(priceList.Id, priceList);
        }

        public bool IsVatIncluded(string priceListId)
        {
            try
            {
                // An unknown id makes First throw, and the catch then reports false.
                var entry = Values.First(x => x.Id == priceListId);

                return entry.VatIncluded;
            }
            catch
            {
                return false;
            }
        }
    }
}
