/*
 * Stores payment methods keyed by their lowercased Id, so an entry whose Id differs only in case
 * replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class WayOfPaymentDictionary : Dictionary<string, VismaWayOfPaymentEntry>
    {
        public void Add(VismaWayOfPaymentEntry payment)
        {
            // Lookups must lowercase as well: an entry with Id "Cash" is found under "cash" but
            // not under "Cash". A null Id throws here.
            if (ContainsKey(payment.Id.ToLower()))
            {
                this[payment.Id.ToLower()] = payment;
            }
            else
            {
                this.Add(payment.Id.ToLower(), payment);
            }
        }
    }
}
