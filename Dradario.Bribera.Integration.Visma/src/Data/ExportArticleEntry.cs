/*
 * Shapes an article for XML export, mapping each property to a short element name under the root
 * "MD" with type name "MDD". String properties left null are left out of the output.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [XmlRoot("MD")]
    [XmlType("MDD")]
    [System.Serializable()]
    public class ExportArticleEntry
    {
        [XmlElement(ElementName = "Art")]  //Articlenumber
        public string ArticleNumber { get; set; }
        [XmlElement(ElementName = "N")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Dsc")]
        public string Description { get; set; }
        [XmlElement(ElementName = "U")]    //unit
        public string Unit { get; set; }
        [XmlElement(ElementName = "V")]    //Vat
        public double Vat { get; set; }
        [XmlElement(ElementName = "Cp")]     //Costprice
        public double CostPrice { get; set; }
        [XmlElement(ElementName = "Bc")]     //Barcode
        public string Barcode { get; set; }
        [XmlElement(ElementName = "A")]     //Active
        public bool Active { get; set; }
        [XmlElement(ElementName = "GN")]     //GroupName
        public string GroupName { get; set; }
        [XmlElement(ElementName = "SA")]     //Account number
        public string SalesAccount { get; set; }

        /// <summary>
        /// Prices are written as a "P" wrapper holding one element per PriceListPrice, and a null
        /// list leaves the wrapper out.
        /// </summary>
        [XmlArray("P")]  // Price
        public List<PriceListPrice> Prices{ get; set; }
        [XmlElement(ElementName = "Uid")]
        public string UnitId { get; set; }
        [XmlElement(ElementName = "GId")]
        public string GroupId { get; set; }
        [XmlElement(ElementName = "AId")]
        public string AccountId { get; set; }

    }
}
