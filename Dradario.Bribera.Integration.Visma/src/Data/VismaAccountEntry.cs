/*
 * An account with an Id, a description and a sales account, plus a ToString that prints all three
 * in brackets.
 */
using System;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class VismaAccountEntry
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string SalesAccount { get; set; }

        public override string ToString()
        {
            return string.Format("Id: [{0}], Description: [{1}], SalesAccount: [{2}]", Id, Description, SalesAccount);
        }
    }
}
