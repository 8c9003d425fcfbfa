/*
 * One price list's price for an article, held both including and excluding VAT, serialized to XML
 * under short type and element names.
 */
using System;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    [XmlType("PLP")]
    [XmlRoot("PLPr")]
    public class PriceListPrice
    {
        public string Id { get; set; }

        [XmlElement(ElementName = "INC")]
        public double IncVat { get; set; }

        [XmlElement(ElementName = "EX")]
        public double ExVat { get; set; }

        public override int GetHashCode()
        {
            // Combines all three fields, so a null Id throws.
            return Id.GetHashCode() ^ IncVat.GetHashCode() ^ ExVat.GetHashCode();
        }
    }
}
