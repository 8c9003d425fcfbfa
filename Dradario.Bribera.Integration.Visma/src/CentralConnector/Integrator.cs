/**
 * @description   Ansvarar för uppdatering av artiklar mellan Visma och Central
 **/


using Dradario.Bribera.Integration.Visma.Service.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradario.Bribera.Integration.Visma.Service.CentralConnector
{
    /// <summary>
    /// Syncs articles between Visma and Central in both directions. It reads the last sync time
    /// from a file and collects article numbers changed in either system since then. For each one
    /// it compares the two copies and writes the winning side into the other system, then saves the
    /// pass start time as the next sync point. Update sets con, central and priceLists, and the
    /// other members depend on them.
    /// </summary>
    public class Integrator
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keyed by lowercased article number, holding the LastModified stamps of both systems as
        /// read after the article was last handled. It is static, so it survives the fresh
        /// Integrator created for every pass and lets UpdateArticle skip articles whose stamps have
        /// not moved.
        /// </summary>
        protected static Dictionary<string, UpdateInformation> LastUpdatedEntryInfo;

        public static DateTime LastUpdate { get; set; }
        
        /// <summary>
        /// Taken after both connections open but before the change lists are fetched. Saving it
        /// instead of the finish time keeps anything changed during the pass newer than the saved
        /// point, so the next pass lists it again.
        /// </summary>
        protected static DateTime ThisUpdateCheckStart { get; set; }
        
        protected Junktion central;
        protected Connector con;
        protected PriceListDictionary priceLists;

        /// <summary>
        /// Runs one full sync pass. Connections must open before the change lists are fetched,
        /// because both list methods call through central and con. LoadMiscVismaData must run
        /// before any UpdateArticle, because LoadVismaArticle walks priceLists. Every exit after
        /// the loop closes both connections and saves the new sync point.
        /// </summary>
        public void Update()
        {
            if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            LastUpdate = GetLastUpdated();
            // A missing or unreadable state file yields 1970-01-01 from GetLastUpdated, which is
            // lower than the configured initial time, so the first pass starts from
            // CentralSyncInitialTime.
            if (LastUpdate < DataJunction.ServiceConfig.CentralSyncInitialTime)
            {
                LastUpdate = DataJunction.ServiceConfig.CentralSyncInitialTime;
            }
            log.Info("Will update all articles changed after " + LastUpdate.ToString() + ".");
            int updated = 0;
            con = Connector.Connect();
            central = new Junktion(DataJunction.ServiceConfig.CentralUrl(), DataJunction.ServiceConfig.CentralUsername, DataJunction.ServiceConfig.CentralPassword, DataJunction.ServiceConfig.CentralMaxReceivedMessageSize, DataJunction.ServiceConfig.CentralMaxBufferSize);
            ThisUpdateCheckStart = DateTime.Now;
            if (LastUpdatedEntryInfo == null)
            {
                LastUpdatedEntryInfo = new Dictionary<string, UpdateInformation>();
            }
            List<string> arts = GetUpdatedArticlesList();
            LoadMiscVismaData();
            List<string> blackList = new List<string>();
            // Each line of the black list file is one article number, and repeated lines are
            // stored once. Any failure, such as a missing file, is swallowed and keeps whatever
            // lines were read, so an unopenable file means no black list.
            try
            {
                using (var file = new System.IO.StreamReader(DataJunction.ServiceConfig.FilterBlackListFile))
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        if (!blackList.Contains(line))
                        {
                            log.Debug("Article " + line + " will not be exported, exists in black list.");
                            blackList.Add(line);
                        }
                    }
                }
            }
            catch { }
            foreach (string artNum in arts)
            {
                // A stop request leaves the loop but still reaches the close, disconnect and save
                // steps below.
                if (ServiceEmployer.DesiredServiceState != ServiceState.Run) break;
                // An article is skipped when its number matches the FilterArticleNumber pattern or
                // equals a black list line exactly, compared case-sensitively.
                if (!ExportFile.RegExMatch(artNum, DataJunction.ServiceConfig.FilterArticleNumber) && !blackList.Contains(artNum))
                {
                    if (UpdateArticle(artNum)) updated++;
                }
            }
            central.Close();
            con.Disconnect();
            LastUpdate = ThisUpdateCheckStart;
            SetLastUpdated(LastUpdate);
            log.Info("Updated " + updated + " entries.");
        }

        /// <summary>
        /// Each lookup loads only while the service should run, and a skipped one leaves its
        /// VismaArticleEntry static null. The three lookups are stored on VismaArticleEntry
        /// statics, so all entries share them. priceLists keeps its previous value when skipped,
        /// which is null on a fresh instance.
        /// </summary>
        protected void LoadMiscVismaData()
        {
            GroupDictionary groups = null;
            UnitDictionary units = null;
            AccountDictionary accounts = null;
            if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                priceLists = con.GetVismaPriceLists();
                log.Debug(string.Format("Loaded {0} VismaPriceList entries from Visma.", priceLists.Count));
            }
            if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                groups = con.GetVismaGroups();
                log.Debug(string.Format("Loaded {0} VismaGroups entries from Visma.", groups.Count));
            }
            if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                units = con.GetVismaUnits();
                log.Debug(string.Format("Loaded {0} VismaUnits entries from Visma.", units.Count));
            }
            if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                accounts = con.GetVismaAccounts();
                log.Debug(string.Format("Loaded {0} VismaAccounts entries from Visma.", accounts.Count));
            }
            VismaArticleEntry.Accounts = accounts;
            VismaArticleEntry.Groups = groups;
            VismaArticleEntry.Units = units;
        }

        /// <summary>
        /// Returns true only when a write to Central or Visma was issued. Article numbers are
        /// lowercased for both lookups and cache keys. An article whose cached stamps equal both
        /// current stamps is skipped without any comparison. For example, cached Central T1 and
        /// Visma T2, with Central still at T1 and Visma still at T2, means no work.
        /// </summary>
        protected bool UpdateArticle(string artNum)
        {
            bool hasBeenUpdated = false;
            log.Debug("Now Examine " + artNum);
            Dradario.Lagerkoll.CentralServiceLibrary.ArticleEntry cEntry = central.GetArticle(artNum.ToLower());
            VismaArticleEntry vEntry = LoadVismaArticle(artNum.ToLower());
            bool entryUnchanged = false;
            if (LastUpdatedEntryInfo.ContainsKey(artNum.ToLower()))
            {
                // An article missing from a system compares as 1970-01-01 on both sides, so an
                // article still absent from one system matches its cached sentinel.
                if (LastUpdatedEntryInfo[artNum.ToLower()].LastUpdatedCentral == (cEntry == null ? new DateTime(1970,1,1) : cEntry.LastModified))
                {
                    if (LastUpdatedEntryInfo[artNum.ToLower()].LastUpdatedVisma == (vEntry != null ? vEntry.LastModified : new DateTime(1970,1,1)))
                    {
                        entryUnchanged = true;
                    }
                }
            }
            UpdateInEnum flagExists = UpdateInEnum.None;
            if (!entryUnchanged)
            {
                try {
                    // ComparedArticleEntry holds both copies and decides the direction through
                    // Update. The shown code then writes Central or Visma from it.
                    ComparedArticleEntry compArt = new ComparedArticleEntry();
                    compArt.Central = cEntry;
                    compArt.Visma = vEntry;
                    flagExists = compArt.Update;
                    if (compArt.Update == UpdateInEnum.Central)
                    {
                        log.Debug("Updating Central with " + artNum);
                        central.Update(compArt.Central);
                        hasBeenUpdated = true;
                    }
                    else if (compArt.Update == UpdateInEnum.Visma)
                    {
                        log.Debug("Should update Visma with " + artNum);
                        hasBeenUpdated = UpdateVismaArticle(compArt.Visma, compArt.ExistsInVisma);
                    }
                    else
                    {
                        log.Debug("No update needed for " + artNum);
                    }
                    // Both sides are re-read after the write, so the cache holds the stamps the
                    // write itself produced. Otherwise the write would look like a fresh change on
                    // the next pass.
                    cEntry = central.GetArticle(artNum.ToLower());
                    vEntry = LoadVismaArticle(artNum.ToLower());
                    if (!LastUpdatedEntryInfo.ContainsKey(artNum.ToLower()))
                    {
                        LastUpdatedEntryInfo.Add(artNum.ToLower(), new UpdateInformation());
                    }
                    LastUpdatedEntryInfo[artNum.ToLower()].LastUpdatedCentral = cEntry.LastModified;
                    LastUpdatedEntryInfo[artNum.ToLower()].LastUpdatedVisma = vEntry.LastModified;
                }
                catch (Exception exc)
                {
                    // A failure leaves hasBeenUpdated as it was, so a write that happened before
                    // the failure still counts in Update's total.
                    log.Error("Error during update of article. Update flag: [" + flagExists + "]. Error: \n" + exc.StackTrace);
                }
            }
            return hasBeenUpdated;
        }

        /// <summary>
        /// existsInVisma picks update or create, and both receive priceLists. It returns true at
        /// its only return, and failures reach UpdateArticle's catch as exceptions.
        /// </summary>
        protected bool UpdateVismaArticle(VismaArticleEntry article, bool existsInVisma)
        {
            if (existsInVisma)
            {
                log.Debug("Updating visma with " + article.ArticleNumber);
                con.UpdateArticle(article, priceLists);
            }
            else
            {
                log.Debug("Creating " + article.ArticleNumber + " in Visma.");
                con.CreateArticle(article, priceLists);
            }
            return true;
        }

        /// <summary>
        /// Queries every loaded price list, passing the growing found dictionary back into
        /// FindArticle each time, and tracks the latest price change time across the lists. If the
        /// article record was modified at T1 and a price changed later at T2, LastModified is
        /// raised to T2, so a price change alone counts as a Visma modification. An exception on
        /// any list returns null, which the caller treats as absent from Visma.
        /// </summary>
        protected VismaArticleEntry LoadVismaArticle(string artNum)
        {
            DateTime latestPriceChanged = new DateTime(1970, 1, 1, 0, 0, 0);
            ArticleDictionary found = new ArticleDictionary();
            foreach (KeyValuePair<string, VismaPriceListEntry> priceList in priceLists)
            {
                try
                {
                    found = con.FindArticle(artNum, found, priceList.Value);
                    DateTime time = con.GetPriceChangedTime(artNum, priceList.Value);
                    if (latestPriceChanged < time) latestPriceChanged = time;
                }
                catch (Exception exc)
                {
                    log.Error("Exception caught: " + exc.Message + " " + exc.StackTrace);
                    return null;
                }
            }
            if (found.ContainsKey(artNum.ToLower()))
            {
                if (found[artNum.ToLower()].LastModified < latestPriceChanged)
                {
                    found[artNum.ToLower()].LastModified = latestPriceChanged;
                }
                return found[artNum.ToLower()];
            }
            return null;
        }

        /// <summary>
        /// Central's numbers come first and Visma's are appended only when not already present. The
        /// comparison is case-sensitive, so two spellings differing only in case both stay in the
        /// list.
        /// </summary>
        protected List<string> GetUpdatedArticlesList()
        {
            if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return new List<string>();
            List<string> articles = GetUpdatedCentralArticleList(LastUpdate);
            List<string> vismaArticles = GetUpdatedVismaArticlesList(LastUpdate);
            foreach (string vismaArt in vismaArticles)
            {
                if (!articles.Contains(vismaArt)) articles.Add(vismaArt);
            }
            return articles;
        }

        protected List<string> GetUpdatedCentralArticleList(DateTime lastUpdate)
        {
            if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return new List<string>();
            return central.GetUpdatedArticles(lastUpdate);
        }

        /// <summary>
        /// Merges articles whose prices changed with articles changed in the main price list whose
        /// id comes from configuration, without duplicates.
        /// </summary>
        protected List<string> GetUpdatedVismaArticlesList(DateTime lastUpdate)
        {
            List<string> articles = new List<string>();
            if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return articles;
            articles = con.GetArticleListOfPriceChangedArticles(lastUpdate);
            VismaPriceListEntry mainPricelist = new VismaPriceListEntry() {
                Id = DataJunction.ServiceConfig.VismaPriceList,
                VatIncluded = false
            };
            List<string> mainPriceListArticles = con.GetChangedVismaArticles(mainPricelist, lastUpdate);
            foreach (string art in mainPriceListArticles)
            {
                if (!articles.Contains(art)) articles.Add(art);
            }
            return articles;
        }

        /// <summary>
        /// Convert.ToDateTime parses with the current culture. A missing file or unparsable text
        /// keeps 1970-01-01.
        /// </summary>
        protected DateTime GetLastUpdated()
        {
            DateTime lastUpdated = new DateTime(1970, 1, 1);
            try {
                string fileContent = System.IO.File.ReadAllText(this.LastUpdatedDataFile);
                lastUpdated = Convert.ToDateTime(fileContent);
            } catch {}
            return lastUpdated;
        }

        /// <summary>
        /// The saved text has one-second precision, so the next pass starts from the start time
        /// with its fraction of a second dropped.
        /// </summary>
        protected void SetLastUpdated(DateTime lastUpdated)
        {
            System.IO.File.WriteAllText(this.LastUpdatedDataFile, String.Format("{0:yyyy-MM-dd HH:mm:ss}", lastUpdated));
        }

        /// <summary>
        /// The state file is named lastUpdated and sits in LocalDataPath, joined with a backslash.
        /// </summary>
        protected string LastUpdatedDataFile { get { return String.Format(@"{0}\lastUpdated", DataJunction.ServiceConfig.LocalDataPath); } }
    }
}
