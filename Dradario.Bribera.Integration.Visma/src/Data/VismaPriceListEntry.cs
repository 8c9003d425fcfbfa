/*
 * A price list with an Id, a description and a VatIncluded flag; PriceListDictionary keys these by
 * Id, and IsVatIncluded reads the flag.
 */
using System;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class VismaPriceListEntry
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public bool VatIncluded { get; set; }

        public override string ToString()
        {
            return string.Format("Id: [{0}], Description: [{1}], VatIncluded: [{2}]", Id, Description, VatIncluded);
        }
    }
}
