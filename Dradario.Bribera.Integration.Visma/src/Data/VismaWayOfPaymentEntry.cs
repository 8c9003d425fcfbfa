/*
 * A payment method with an Id, a Description and an Account, plus a ToString that prints all three
 * in brackets; WayOfPaymentDictionary stores these under a lowercased Id.
 */
using System;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class VismaWayOfPaymentEntry
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Account { get; set; }
        
        public override string ToString()
        {
            return string.Format("Id: [{0}], Description: [{1}], Account: [{2}]", Id, Description, Account);
        }
    }
}
