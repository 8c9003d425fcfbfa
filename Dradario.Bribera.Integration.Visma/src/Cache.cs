/*
 * Holds one shared, lazily loaded copy of Visma groups, units, accounts, price lists, ways of
 * payment and articles, and reloads it when it is older than a configured timeout. Each public
 * static query first calls ValidateCache. Under one lock, ValidateCache creates the single
 * instance and runs LoadData when the data has expired or a reload is forced. LoadData reads every
 * table through one connector and then reads articles for each price list. It stops whenever the
 * service is no longer asked to run. The cache can also be written to and read back from a
 * Cache.dat file with DataContractSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceProcess;
using Dradario.Bribera.Integration.Visma.Service.Data;
using log4net;

namespace Dradario.Bribera.Integration.Visma.Service
{
	[Serializable]
	public class Cache
	{
		/// <summary>
		/// Guards creating and reloading the shared instance in ValidateCache.
		/// </summary>
		private static object locker = new object();
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		protected DateTime LastUpdated { get; set; }
		protected ArticleDictionary VismaArticles { get; set; }
		protected GroupDictionary VismaGroups { get; set; }
		protected UnitDictionary VismaUnits { get; set; }
		protected AccountDictionary VismaAccounts { get; set; }
		protected PriceListDictionary VismaPriceList { get; set; }
		protected WayOfPaymentDictionary WayOfPayments { get; set; }
		/// <summary>
		/// Single shared instance, created on the first ValidateCache call; the static accessors
		/// read its tables only after validating.
		/// </summary>
		private static Cache cache;
		private string defaultCustomerId;
		private string defaultPriceList;
		/// <summary>
		/// Set while LoadData runs. The lock is re-entrant for the same thread, so a nested
		/// ValidateCache call on that thread returns here instead of starting a second load.
		/// </summary>
		private static bool cacheIsBeingValidated = false;
	    public static ArticleDictionary Articles
		{
			get
			{
				ValidateCache();
				return cache.VismaArticles;
			}
		}

		/// <summary>
		/// Protected so that the instance is created through ValidateCache; it copies the
		/// configured default customer and default price list that lookups fall back on.
		/// </summary>
		protected Cache()
		{
			defaultCustomerId = DataJunction.ServiceConfig.VismaDefaultCustomer;
			defaultPriceList = DataJunction.ServiceConfig.VismaPriceList;
			log.Debug("Setting Default Price List to: " + defaultPriceList);
			log.Debug("Setting Customer Id to: " + defaultCustomerId);
		}
		protected void LoadData()
		{
			// Articles are cleared first, so an aborted load leaves an empty article table rather
			// than stale entries.
			VismaArticles= new ArticleDictionary();
			// Each of these checks stops the load as soon as the service should no longer run.
			// LastUpdated is then left unchanged, so the next ValidateCache treats the cache as
			// expired and loads again.
			if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            log.Info("Loading data from Visma into Data Cache.");
			var connector = Connector.Connect();
			if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            VismaGroups = connector.GetVismaGroups();
            log.Debug(String.Format("Loaded {0} VismaGroups entries from Visma.", VismaGroups.Count));
			if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            VismaUnits = connector.GetVismaUnits();
			log.Debug(String.Format("Loaded {0} VismaUnits entries from Visma.", VismaUnits.Count));
			if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            VismaAccounts = connector.GetVismaAccounts();
			log.Debug(String.Format("Loaded {0} VismaAccounts entries from Visma.", VismaAccounts.Count));
			if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            VismaPriceList = connector.GetVismaPriceLists();
			log.Debug(String.Format("Loaded {0} VismaPriceList entries from Visma.", VismaPriceList.Count));
            if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            WayOfPayments = connector.GetVismaWayOfPayment();
		    log.Debug(String.Format("Loaded {0} VismaWayOfPayment entries from Visma.", WayOfPayments.Count));
			// Articles read the lookup tables through these static fields, so the fields must be
			// set before any article is loaded.
			VismaArticleEntry.Accounts = VismaAccounts;
			VismaArticleEntry.Groups = VismaGroups;
			VismaArticleEntry.Units = VismaUnits;

			foreach (VismaPriceListEntry priceListEntry in VismaPriceList.Values)
			{
				if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
                log.Info("Loading articles for price list " + priceListEntry);
                // The dictionary is passed in and returned, so articles accumulate across all
                // price lists instead of being replaced for each list.
                VismaArticles = connector.GetVismaArticles(priceListEntry, VismaArticles);
				log.Debug(String.Format("Loaded {0} VismaArticle entries from Visma.", VismaArticles.Count));
			}
			// Set only after a complete load; the expiry check in ValidateCache compares against
			// this timestamp.
			LastUpdated = DateTime.Now;
			log.Debug(String.Format("Cache updated @[{0}]", LastUpdated));
		}
		protected void SerializeToDisk()
		{
			string path = DataJunction.ServiceConfig.LocalDataPath;
			using (FileStream fs = File.Create(path + "\\Cache.dat"))
			{
				DataContractSerializer formatter = new DataContractSerializer(typeof(Cache));
				Console.WriteLine("Serializing vector");
				formatter.WriteObject(fs, this);
				fs.Close();
			}
		}
		/// <summary>
		/// Returns null after logging a warning when the file is missing or cannot be read as a
		/// Cache.
		/// </summary>
		protected static Cache DeserializeFromDisk()
		{
			try
			{
				string path = DataJunction.ServiceConfig.LocalDataPath;
				DataContractSerializer formatter = new DataContractSerializer(typeof(Cache));
				using (FileStream fs = File.OpenRead(path + "\\Cache.dat"))
				{
					var load = (Cache)formatter.ReadObject(fs);
					fs.Close();
					fs.Dispose();
					log.Debug("Loaded cache data from disk.");
					return load;
				}
			}
			catch (Exception ex)
			{
				log.Warn("Unable to load cache data from disk. " + ex.Message);
			}
			return null;
		}
		public static void Update()
		{
		    ValidateCache(true);
		}
	    public static bool IsArticleValid(string articleNumber)
		{
			if (articleNumber == null) return false;
            ValidateCache();
			
			// The lookup uses the lower-cased number, so article numbers match whatever their
			// case.
			if (cache.VismaArticles.ContainsKey(articleNumber.ToLower())) return true;
			return false;
		}
	    public static bool IsPaymentValid(string payment)
	    {
	        if (payment == null) return false;
            ValidateCache();

	        if (cache.WayOfPayments.ContainsKey(payment.ToLower())) return true;
	        return false;
	    }
		public static double GetArticleVat(string articleNumber)
		{
		    ValidateCache();
			if (cache.VismaArticles.ContainsKey(articleNumber.ToLower()))
			{
				return cache.VismaArticles[articleNumber.ToLower()].Vat;
			}
			// An article that is not in the cache gets a VAT of 25.0.
			return 25.0;
		}
	    public static int GetUnitDecimalFigures(string articleNumber)
	    {
	        ValidateCache();
	        if (cache.VismaArticles.ContainsKey(articleNumber.ToLower()))
	        {
	            try
	            {
	                return (int) cache.VismaArticles[articleNumber.ToLower()].UnitDecimalFigures;
	            }
	            catch
	            {
	                // If the stored value cannot be cast, 4 is returned, the same value as for an
	                // unknown article.
	                return 4;
	            }
	        }
	        return 4;
	    }
		public static void ValidateCache(bool forceDataLoad = false)
		{
			lock (locker)
			{
				log.Debug("Cache data lock on!");
				log.Debug(String.Format("Validating cache. ForceDataLoad [{0}]", forceDataLoad));
			    if (cache == null)
			    {
			        cache = new Cache();
			    }
			    if (cacheIsBeingValidated)
			    {
			        return;
			    }

				// LastUpdated starts at DateTime.MinValue, so the first call always loads. With a
				// timeout of 30 and a last update at 10:00, any call at 10:30 or later reloads.
				if (cache.LastUpdated.AddMinutes(DataJunction.ServiceConfig.VismaArticleCacheTimeout) <= DateTime.Now || forceDataLoad)
				{   // Om datan i cache är äldre än x minuter
					log.Debug(String.Format("Cache has expired. Last update: [{0}]", cache.LastUpdated));
					cacheIsBeingValidated = true;
					try
					{
						cache.LoadData();
					}
					finally
					{
						cacheIsBeingValidated = false;
					}
				}
				else
				{
					log.Debug(String.Format("Cache is up to date. Last update: [{0}]", cache.LastUpdated));
				}
				log.Debug("Cache data lock off!");
			}
		}
		public static VismaPriceListEntry GetPriceListFromString(string s)
		{
		    ValidateCache();
			// Fallback order: the exact key, then the configured default price list, then the
			// first entry, and finally a placeholder with an empty Id when no price lists are
			// loaded.
			if (cache.VismaPriceList.ContainsKey(s)) return cache.VismaPriceList[s];
            if (cache.VismaPriceList.ContainsKey(cache.defaultPriceList)) return cache.VismaPriceList[cache.defaultPriceList];

			if (cache.VismaPriceList.Count > 0)
			    return cache.VismaPriceList.First().Value;

            return new VismaPriceListEntry { Description = "n/a", Id = "", VatIncluded = true };
		}
	}
}
