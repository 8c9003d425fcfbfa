/*
 * A unit with an Id, a Description and DecimalFigures; UnitDictionary keys these by Id, and
 * VismaArticleEntry reads Description into Unit and DecimalFigures into UnitDecimalFigures.
 */
using System;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class VismaUnitEntry
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public double DecimalFigures { get; set; }

        public override string ToString()
        {
            return string.Format("Id: [{0}], Description: [{1}], Decimal figures: [{2}]", Id, Description, DecimalFigures);
        }
    }
}
