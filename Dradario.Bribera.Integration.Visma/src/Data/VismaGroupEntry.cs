/*
 * A group with an Id and a Description, plus a ToString that prints both in brackets.
 */
using System;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class VismaGroupEntry
    {
        public string Id { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return string.Format("Id: [{0}], Description: [{1}]", Id, Description);
        }
    }
}
