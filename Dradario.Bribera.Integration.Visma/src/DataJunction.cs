/*
 * Holds service configuration per instance and through a static property that GroupDictionary
 * reads for its fallback group code.
 */
using Dradario.Bribera.Integration.Visma.Service.Data;
using System.Xml.Serialization;
using log4net;

namespace Dradario.Bribera.Integration.Visma.Service
{
    public class DataJunction
    {
		public ServiceConfiguration Config { get; set; }
        public static ServiceConfiguration ServiceConfig { get; set; }
    }
}
