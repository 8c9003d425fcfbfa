/*
 * Maps a price list id to its PriceListPrice and lets callers set or read the VAT-inclusive and
 * VAT-exclusive amounts one at a time, creating the entry on the first set.
 */
using System.Collections.Generic;
using System;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class PriceListPriceDictionary : Dictionary<string, PriceListPrice>
    {
        public void Add(PriceListPrice priceListPrice)
        {
            // A repeated Id replaces the stored object.
            if (ContainsKey(priceListPrice.Id))
            {
                this[priceListPrice.Id] = priceListPrice;
                return;
            }

            Add(priceListPrice.Id, priceListPrice);
        }

        public void SetIncVat(string id, double price)
        {
            // An existing entry is updated in place, so the other amount set earlier survives; a
            // new entry starts with the other amount at 0.
            if (ContainsKey(id))
                this[id].IncVat = price;
            else
                Add(new PriceListPrice { Id = id, IncVat = price });
        }

        public double GetIncVat(string id)
        {
            // A missing id reads as 0.0, which looks the same as a stored zero price.
            if (ContainsKey(id))
                return this[id].IncVat;

            return 0.0d;
        }

        public void SetExVat(string id, double price)
        {
            if (ContainsKey(id))
                this[id].ExVat = price;
            else
                Add(new PriceListPrice { Id = id, ExVat = price });
        }

        public double GetExVat(string id)
        {
            if (ContainsKey(id))
                return this[id].ExVat;

            return 0.0d;
        }
    }
}
