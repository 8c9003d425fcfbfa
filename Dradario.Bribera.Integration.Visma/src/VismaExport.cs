/*
 * Reads groups, units, accounts, price lists and articles from a Visma company database through
 * the AdkNet4Wrapper Api into in-memory dictionaries, marks unwanted articles inactive and passes
 * the article set to ExportFile.Save. Connect must open the database before any Load method, and
 * LoadPriceLists must run before LoadArticles, because articles are read once per loaded price
 * list id. Every Load method walks one table with OpenDB, MoveFirst, a do-while over MoveNext and
 * CloseDB. Each walk also stops early once ServiceEmployer.DesiredServiceState is no longer Run.
 * The account, group and unit dictionaries are shared with VismaArticleEntry through static fields
 * set in the constructor.
 */
using System;
using AdkNet4Wrapper;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Dradario.Bribera.Integration.Visma.Service.Data;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dradario.Bribera.Integration.Visma.Service
{
    public class VismaExport
    {
        /// <summary>
        /// One logger shared by all instances of this class.
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(VismaExport));

        /// <summary>
        /// Passed by ref to AdkOpen together with sysFtg; both come unchanged from the
        /// configuration.
        /// </summary>
        private string sysPath;
        private string sysFtg;
        /// <summary>
        /// Path of a text file read by RemoveBlackListed, with one article number per line.
        /// </summary>
        private string blackListFile;

        private ArticleDictionary articleDic;
        private AccountDictionary accountDic;
        private GroupDictionary groupDic;
        private UnitDictionary unitDic;
        private PriceListDictionary priceListDic;
        /// <summary>
        /// Maps a Visma sales account to a Cashier account; the key "EMPTY" stands for a blank
        /// account in GetTranslatedAccount.
        /// </summary>
        private Dictionary<string, string> accountTransDic;

        private string ftpUrl;
        private string ftpUser;
        private string ftpPass;
        private string toVismaPath;
        private string toBriberaPath;


        public string GroupIdFilter { get; set; }
        public string GroupNameFilter { get; set; }
        public string AccountIdFilter { get; set; }
        public string SalesAccountFilter { get; set; }
        public string VatFilter { get; set; }
        public string BarcodeFilter { get; set; }
        public string ArticleNameFilter { get; set; }
        public string ArticleNumberFilter { get; set; }
        protected List<string> ArticleNumberFilterList {get;set;} 
        public DateTime DateFilter { get; set; }
        public string UsePriceList { get; set; }

        public ArticleDictionary Articles
        {
            get { return articleDic; }
        }

        /// <summary>
        /// Copies connection, filter and path settings from config and creates empty dictionaries.
        /// Dictionary.Add throws ArgumentException if two account mappings share the same Visma
        /// key, so duplicates in the configuration stop construction.
        /// </summary>
        public VismaExport(ServiceConfiguration config)
        {
            log.Debug("Using config: " + config.ToString());

            ftpUrl = config.FtpServer;
            ftpUser = config.FtpUsername;
            ftpPass = config.FtpPassword;
            toVismaPath = config.FtpVismaPath;
            toBriberaPath = config.FtpBriberaPath;

            ArticleNumberFilter = config.FilterArticleNumber;
            ArticleNameFilter = config.FilterArticleName;
            BarcodeFilter = config.FilterBarcode;
            GroupIdFilter = config.FilterGroupId;
            GroupNameFilter = config.FilterGroupName;
            AccountIdFilter = config.FilterAccountId;
            SalesAccountFilter = config.FilterSalesAccount;
            VatFilter = config.FilterVat;
            ArticleNumberFilterList = new List<string>();
            DateFilter = new DateTime(1970, 1, 1);

            sysPath = config.VismaSystemPath;
            sysFtg = config.VismaCompanyPath;
            UsePriceList = config.VismaPriceList;

            blackListFile = config.FilterBlackListFile;

            articleDic = new ArticleDictionary();
            accountDic = new AccountDictionary();
            groupDic = new GroupDictionary();
            unitDic = new UnitDictionary();
            priceListDic = new PriceListDictionary();
            accountTransDic = new Dictionary<string, string>();
            
            foreach (AccountMapping acMap in config.AccountTranslation)
            {
                log.Debug(string.Format("Adding accountmapping Visma:[{0}] -> Cashier:[{1}]", acMap.Visma, acMap.Cashier));
                accountTransDic.Add(acMap.Visma, acMap.Cashier);
            }

            //Referera till dictionaries i VismaArticleEntry för att få korrekt sökning per artikel.
            VismaArticleEntry.Accounts = accountDic;
            VismaArticleEntry.Groups = groupDic;
            VismaArticleEntry.Units = unitDic;

        }

        public void Connect()
        {
            // A nonzero lRc means the open failed; the error text is then fetched into a 200-space
            // buffer, logged and thrown as a plain Exception.
            Api.ADKERROR error = Api.AdkOpen(ref sysPath, ref sysFtg);
            if (error.lRc != 0)
            {
                log.Debug("Connectiong to Visma using syspath: " + sysPath + " and ftgpath: " + sysFtg);
                // The Api writes into a preallocated string, so the buffer is filled to the length
                // passed as the last argument.
                string errText = new String(' ', 200);
                int errorType = 0;
                Api.AdkGetErrorText(ref error, errorType, ref errText, 200);
                log.Info("Error: " + errText);
                throw new Exception(errText);
            }
        }

        public void Disconnect()
        {
            log.Debug("Disconnecting from Visma.");
            Api.AdkClose();
        }

        /// <summary>
        /// Reads database 22, field 0 as Id (6 chars) and field 1 as Description (25 chars), into
        /// groupDic. The do-while handles the first record before MoveNext is checked, so it relies
        /// on MoveFirst throwing when no record can be reached.
        /// </summary>
        public void LoadGroups()
        {
            log.Debug("Loading groups from Visma");
            int myData = OpenDB(22);
            MoveFirst(myData);

            do
            {
                String groupId = new String(' ', 6);
                String groupDesc = new String(' ', 25);

                Api.AdkGetStr(myData, 0, ref groupId, 6);
                Api.AdkGetStr(myData, 1, ref groupDesc, 25);

                groupDic.Add(
                    new VismaGroupEntry()
                    {
                        Id = groupId,
                        Description = groupDesc
                    }
                );

                log.Debug("Loaded Id: [" + groupId + "], Description: [" + groupDesc + "].");
            }
            // Ends when MoveNext reports code 79 or when a stop is requested, after which the data
            // handle is released.
            while (
                MoveNext(myData) && ServiceEmployer.DesiredServiceState == ServiceState.Run
                );
            CloseDB(myData);
        }

        public void LoadUnits()
        {
            log.Debug("Loading Units from Visma.");
            // Same walk as LoadGroups on database 24, taking fields 0, 3 and 4; field 4 is read as
            // a double into DecimalFigures.
            int myData = OpenDB(24);
            MoveFirst(myData);

            do
            {
                String unitId = new String(' ', 6);
                String unitDesc = new String(' ', 25);
                Double unitDecimals = 0.0;

                Api.AdkGetStr(myData, 0, ref unitId, 6);
                Api.AdkGetStr(myData, 3, ref unitDesc, 25);
                Api.AdkGetDouble(myData, 4, ref unitDecimals);

                unitDic.Add(
                    new VismaUnitEntry()
                    {
                        Id = unitId,
                        Description = unitDesc,
                        DecimalFigures = unitDecimals
                    }
                );

                log.Debug("Loaded Id: [" + unitId + "], Description: [" + unitDesc + "], Decimal figures: [" + unitDecimals + "]");
            }
            while (
                MoveNext(myData) && ServiceEmployer.DesiredServiceState == ServiceState.Run
                );
            CloseDB(myData);
        }

        /// <summary>
        /// Reads database 23, fields 0 to 2, into accountDic, then appends one dummy account.
        /// </summary>
        public void LoadAccounts()
        {
            log.Info("Loading Article Accounts.");
            int myData = OpenDB(23);
            MoveFirst(myData);

            do
            {
                String accountId = new String(' ', 6);
                String accountDesc = new String(' ', 25);
                String accountSales = new String(' ', 6);

                Api.AdkGetStr(myData, 0, ref accountId, 6);
                Api.AdkGetStr(myData, 1, ref accountDesc, 25);
                Api.AdkGetStr(myData, 2, ref accountSales, 6);


                accountDic.Add(
                    new VismaAccountEntry()
                    {
                        Id = accountId,
                        Description = accountDesc,
                        SalesAccount = accountSales
                    }
                );

                log.Debug("Loaded Id: [" + accountId + "], Description: [" + accountDesc + "], SalesAccount: [" + accountSales + "]");
            }
            while (
                MoveNext(myData) && ServiceEmployer.DesiredServiceState == ServiceState.Run
                );
            CloseDB(myData);

            // Added after the table walk so that an empty account id has an entry, and its
            // SalesAccount "EMPTY" matches the key GetTranslatedAccount uses for blank accounts.
            accountDic.Add(
                    new VismaAccountEntry()
                    {
                        Id = "",
                        Description = "Dummy",
                        SalesAccount = "EMPTY"
                    });

            log.Debug("Loaded Id: [], Description: [Dummy], SalesAccount: [EMPTY]");
        }

        public void LoadPriceLists()
        {
            log.Info("Loading Price list.");
            int myData = OpenDB(26);
            MoveFirst(myData);

            do
            {
                String priceListId = new String(' ', 8);
                String priceListDesc = new String(' ', 25);
                bool isVatActive = false;

                int vatIncl = 0;

                Api.AdkGetStr(myData, 0, ref priceListId, 8);
                Api.AdkGetStr(myData, 1, ref priceListDesc, 25);
                // AdkGetBool returns an int; any nonzero value is taken as true.
                Api.AdkGetBool(myData, 4, ref vatIncl);

                if (vatIncl != 0)
                {
                    isVatActive = true;
                }

                priceListDic.Add(
                    new VismaPriceListEntry()
                    {
                        Id = priceListId,
                        Description = priceListDesc,
                        VatIncluded = isVatActive
                    });

                log.Debug(string.Format("Loaded Id: [{0}], Description: [{1}], VatIncluded: [{2}]", priceListId, priceListDesc, isVatActive));
            }
            while (
                MoveNext(myData) && ServiceEmployer.DesiredServiceState == ServiceState.Run
                );
            CloseDB(myData);
        }

        /// <summary>
        /// For each price list id, opens database 1, reads every article with its price for that
        /// list, and adds it to articleDic. After all lists it runs FilterArticles and then tries
        /// the export up to five times.
        /// </summary>
        public void LoadArticles()
        {
            // Captured so the save step can tell whether the service state changed while loading.
            ServiceState startState = ServiceEmployer.DesiredServiceState;

            // Copied to an array so the loop works on a fixed set of ids.
            string[] keys = priceListDic.Keys.ToArray();

            foreach (string p in keys)
            {
                if (ServiceEmployer.DesiredServiceState != ServiceState.Run)
                {
                    break;
                }

                log.Info("Loading Articles for Price list ``" + p + "´´.");
                int myData = OpenDB(1);
                bool isVatIncl = VatIncluded(p);
                String pl = p;

                // Field 44 is set to the price list id before positioning on the first record; the
                // price from field 45 is then passed to SetPrice with the same id.
                Api.AdkSetStr(myData, 44, ref pl);

                MoveFirst(myData);

                do
                {
                    String artNo = new String(' ', 16);
                    String artName = new String(' ', 30);
                    String artDesc = new String(' ', 30);
                    String artAccNo = new String(' ', 6);
                    String artGroupNo = new String(' ', 6);
                    String artUnit = new String(' ', 4);
                    String artBarcode = new String(' ', 32);
                    Double artPrice = 0.0;
                    double artVat = 0.0;
                    int date = 0;
                    string dt = new String(' ', 50);
                    DateTime artDate = new DateTime(1970, 01, 01, 00, 00, 00);


                    Api.AdkGetStr(myData, 0, ref artNo, 16);
                    Api.AdkGetStr(myData, 1, ref artName, 30);
                    Api.AdkGetStr(myData, 2, ref artDesc, 30);
                    Api.AdkGetStr(myData, 4, ref artGroupNo, 6);
                    Api.AdkGetStr(myData, 5, ref artAccNo, 6);
                    Api.AdkGetStr(myData, 7, ref artUnit, 4);
                    Api.AdkGetStr(myData, 67, ref artBarcode, 32);
                    Api.AdkGetDouble(myData, 45, ref artPrice);          // Kronor + öre

                    // VAT percent is looked up by article number rather than read from the record.
                    Api.AdkGetVatpercentOnArticle(ref artNo, ref artVat);

                    // The date comes as a long, is turned into text by AdkLongToDate and then
                    // parsed with the current culture. If parsing fails, the exception is
                    // swallowed and LastModified stays 1970-01-01 00:00:00.
                    Api.AdkGetDate(myData, 75, ref date);

                    Api.AdkLongToDate(date, ref dt, 50);
                    try
                    {
                        artDate = Convert.ToDateTime(dt);
                    }
                    catch
                    {

                    }

                    //Article - artDic
                    VismaArticleEntry newArt = new VismaArticleEntry();
                    newArt.ArticleNumber = artNo;
                    newArt.Name = artName;
                    newArt.Description = artDesc;
                    newArt.GroupId = artGroupNo;
                    newArt.AccountId = artAccNo;
                    newArt.Unit = artUnit;
                    newArt.Barcode = artBarcode;
                    newArt.LastModified = artDate;
                    newArt.SetPrice(artPrice, artVat, isVatIncl, p); // Prisuträkning ska göras här.
                    // Every loaded article starts active; only FilterArticles sets articles
                    // inactive.
                    newArt.Active = true; // Valfri default
                    articleDic.Add(newArt);

                    log.Debug("Loaded " + newArt.Describe());
                }
                while (
                    MoveNext(myData) && ServiceEmployer.DesiredServiceState == ServiceState.Run
                );
                CloseDB(myData);
            }

            log.Info("Totally " + articleDic.Count + " Articles loaded.");
            // Filtering runs once, after every price list has been loaded.
            FilterArticles();
                        
            bool saved = false;
            int i = 0;
            // Up to 5 attempts with a one-second pause after each failure. Example: three failed
            // saves and a fourth that succeeds leave i at 3 and saved true. If DesiredServiceState
            // differs from startState, the loop breaks without saving.
            while (!saved && i < 5)
            {
                try
                {
                    if (ServiceEmployer.DesiredServiceState == startState)
                    {
                        log.Info("Saving data, may take a few minutes.");
                        ExportFile.Save(articleDic, ftpUrl, ftpUser, ftpPass, toBriberaPath);
                        saved = true;
                    }
                    else
                    {
                        break;
                    }
                }
                catch(Exception e)
                {
                    log.Error("Data saving was interupted. " + e.Message);
                    i++;
                    saved = false;
                    Thread.Sleep(1000); //vänta en sekund innan nästa försök.
                }
            }
        }
        #region Load functions
        /// <summary>
        /// Filter articles that is registered as "Not to be exported".
        /// </summary>
        public void FilterArticles()
        {
            // The blacklist is applied before the regex filters; neither removes entries from
            // articleDic, both only clear Active.
            RemoveBlackListed();

            foreach (VismaArticleEntry a in articleDic.Values)
            {
                if(ShallBeRemoved(a))
                {
                    log.Debug("[Filter] Setting article " + a.ArticleNumber + " to inactive.");
                    a.Active = false;
                }
            }
        }

        #endregion

        #region Supporting methods

        /// <summary>
        /// Rewrites every loaded account's SalesAccount through accountTransDic, so it must follow
        /// LoadAccounts. Example: with mapping Visma "3010" to Cashier "100", SalesAccount "3010"
        /// becomes "100". A blank SalesAccount takes the "EMPTY" mapping if one exists and is
        /// otherwise left unchanged.
        /// </summary>
        public void ApplyAccountTranslation()
        {
            foreach (VismaAccountEntry account in accountDic.Values)
            {
                account.SalesAccount = GetTranslatedAccount(account.SalesAccount);
            }
        }

        /// <summary>
        /// Connects to the current database.
        /// </summary>
        /// <param name="Database">Number of the sub-datbase</param>
        /// <returns>Datapointer to current struct</returns>
        private int OpenDB(int Database)
        {
            int pData = Api.AdkCreateData(Database); //Pointer till strukturen i adkminimal.dll, kan inte vara 0 om den ska fungera sen
            log.Debug("OpenDb #" + Database.ToString() + ". Got datapointer: " + pData.ToString());
            return pData;
        }

        /// <summary>
        /// Clear out current database from memory. Relese handles etc.
        /// </summary>
        /// <param name="pData">a datapointer (DLL memory handle)</param>
        private void CloseDB(int pData)
        {
            // Releases the handle from OpenDB; a nonzero lRc is turned into an Exception carrying
            // the Api error text.
            Api.ADKERROR retur = Api.AdkDeleteStruct(pData);
            if (retur.lRc != 0)
            {
                string errText = new String(' ', 200);
                int errorType = 0;
                Api.AdkGetErrorText(ref retur, errorType, ref errText, 200);
                throw new Exception(errText);
            }
        }

        /// <summary>
        /// Move to the first position in the database.
        /// </summary>
        /// <param name="pData">a datapointer (DLL memory handle)</param>
        private void MoveFirst(int pData)
        {
            // Throws with the Api error text on any nonzero lRc, which aborts the calling Load
            // method before its do-while starts.
            Api.ADKERROR retur = Api.AdkFirst(pData);
            if (retur.lRc != 0)
            {
                string errText = new String(' ', 200);
                int errorType = 0;
                Api.AdkGetErrorText(ref retur, errorType, ref errText, 200);
                throw new Exception(errText);
            }
        }

        /// <summary>
        /// Move to the next position in the databse (if allready not at last pos).
        /// </summary>
        /// <param name="pData">a datapointer (DLL memory handle)</param>
        /// <returns>True of successfull fetch, otherwise False.</returns>
        private bool MoveNext(int pData)
        {
            // Only return code 79 ends a walk; every other code, zero or not, returns true.
            Api.ADKERROR retur = Api.AdkNext(pData);
            if (retur.lRc == 79)
            {
                return false;
            }
            return true;
        }
        private bool VatIncluded(String priceList)
        {
            // A price list id not in priceListDic is treated as VAT-excluded.
            return priceListDic.ContainsKey(priceList) ? priceListDic[priceList].VatIncluded : false;
        }
        /// <summary>
        /// Blank or whitespace-only accounts are looked up under "EMPTY". When no mapping exists,
        /// the argument is returned unchanged, not "EMPTY". Example: "   " with an "EMPTY" to "900"
        /// mapping gives "900", and without that mapping gives "   ".
        /// </summary>
        private String GetTranslatedAccount(String account)
        {
            String realAccount = account;
            if (account.Trim() == "")
            {
                realAccount = "EMPTY";
            }

            if (!accountTransDic.ContainsKey(realAccount))
            {
                return account;
            }

            return accountTransDic[realAccount];
        }
        /// <summary>
        /// Each line is used exactly as read, without trimming, as an articleDic key. Any
        /// exception, including a missing or null file path, is swallowed, so without a readable
        /// file nothing is blacklisted.
        /// </summary>
        private void RemoveBlackListed()
        {
            try
            {
                using (StreamReader reader = new StreamReader(blackListFile))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (articleDic.ContainsKey(line))
                        {
                            articleDic[line].Active = false;
                            log.Debug("[Filter:Blacklist] Setting article " + articleDic[line] + " to inactive.");
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// True as soon as any one field matches its filter, evaluated left to right; empty filters
        /// never match. VAT is compared through its ToString text.
        /// </summary>
        private bool ShallBeRemoved(VismaArticleEntry art)
        {
            return
                RegExMatch(art.ArticleNumber, ArticleNumberFilter) ||
                RegExMatch(art.Name, ArticleNameFilter) ||
                RegExMatch(art.Barcode, BarcodeFilter) ||
                RegExMatch(art.GroupId, GroupIdFilter) ||
                RegExMatch(art.GroupName, GroupNameFilter) ||
                RegExMatch(art.AccountId, AccountIdFilter) ||
                RegExMatch(art.SalesAccount, SalesAccountFilter) ||
                RegExMatch(art.Vat.ToString(), VatFilter);
        }

        /// <summary>
        /// Case-insensitive search anywhere in the field unless the pattern is anchored. Example:
        /// filter "^9" matches "9001" but not "1900". An invalid pattern or a null field makes
        /// Regex throw, which is caught and returns false.
        /// </summary>
        private bool RegExMatch(string field, string match)
        {
            if (match == null || match == "") { return false; }
            
            try
            {
                return Regex.IsMatch(field, match, RegexOptions.IgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void WriteToFtp()
        {
            log.Info(String.Format("Uploading export file to Mid Tier: ftp://{0}/{1}/articleList", ftpUrl, toBriberaPath));
            String url = String.Format("ftp://{0}/{1}/articleList", ftpUrl, toBriberaPath);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);

            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.UsePassive = true;
            request.Credentials = new NetworkCredential(ftpUser, ftpPass);
            request.UseBinary = false;

            using (StreamWriter w = new StreamWriter(request.GetRequestStream()))
            {
                // Header lines all start with '#' and document the § separator and column order
                // expected by the reader of articleList.
                w.WriteLine("# I3AEv1.0");
                w.WriteLine("#");
                w.WriteLine("# BRIBERA 3 Article Import File");
                w.WriteLine("#");
                w.WriteLine("# Generated: " + DateTime.Now.ToString("yyyy-dd-MM HH:mm:ss"));
                w.WriteLine("# Article count: " + articleDic.Count);
                w.WriteLine("# Column separator: §");
                w.WriteLine("# Columns: ArticleNumber, HashCode, Active, Name, Description, Barcode, Unit, GroupName, SalesAccount, CostPrice, GrossPrice, NetPrice, Vat, LastModified");
                w.WriteLine("#");

                // Articles are written ordered by ArticleNumber, one line each from
                // VismaArticleEntry.ToString, inactive ones included.
                foreach (VismaArticleEntry art in articleDic.Values.OrderBy(x => x.ArticleNumber))
                {
                    w.WriteLine(art.ToString());
                }
                w.Flush();
            }
        }

        #endregion

    }

    /// <summary>
    /// Compared against ServiceEmployer.DesiredServiceState to end the table walks and the save
    /// loop early.
    /// </summary>
    public enum ServiceState
    {
        Run = 0,
        Stop = 1
    }
}
