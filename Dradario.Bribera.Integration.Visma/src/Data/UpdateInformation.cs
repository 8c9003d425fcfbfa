/*
 * Pairs an article number with two last-updated times, LastUpdatedVisma and LastUpdatedCentral.
 */
using System;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    public class UpdateInformation
    {
        public string ArticleNumber { get; set; }
        public DateTime LastUpdatedVisma { get; set; }
        public DateTime LastUpdatedCentral { get; set; }
    }
}
