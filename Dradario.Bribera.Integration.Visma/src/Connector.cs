/*
 * Wraps the Visma ADK calls in one shared Connector. Connect hands out a single instance that
 * opens the ADK on first use while the service is meant to run. The public methods then read
 * articles, groups, units, accounts, price lists and ways of payment into dictionaries, find
 * changed articles, create or update articles, and write notations as invoices or orders with
 * payments. Database access follows one pattern: OpenDB returns a handle, fields are read or set
 * by number on it, the cursor is moved with MoveFirst, MoveLast, MoveNext or MovePrevious, and
 * CloseDB releases the handle. A failed ADK call returns an ADKERROR with a nonzero lRc; its text
 * is fetched into a 200-character buffer, logged and usually thrown. Read loops end early when
 * ServiceEmployer.DesiredServiceState is no longer Run, so callers can get partial results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Reflection;
using AdkNet4Wrapper;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Dradario.Bribera.Integration.Visma.Models;
using System.Text;

#pragma warning disable 1591 // Comment missing for public/protected classes

namespace Dradario.Bribera.Integration.Visma.Service
{
    /// <summary>
    /// Outside subclasses, instances come only from Connect, because the constructor is protected.
    /// The static con field holds the shared instance, and Connected records whether AdkOpen has
    /// succeeded for it.
    /// </summary>
    public class Connector
    {
        private static readonly ILog log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Field definitions
        /// <summary>
        /// The Single instance connection member.
        /// </summary>
        protected static Connector con;
        /// <summary>
        /// The system and company paths are read once from the service config in the constructor
        /// and passed by ref to AdkOpen on every connect, so the wrapper may change these stored
        /// fields.
        /// </summary>
        private string sysPath;
        private string sysFtg;
        private string defaultCustomerId;
        /// <summary>
        /// The price list code used by the overload GetVismaArticles(articles), resolved through
        /// Cache.GetPriceListFromString at each call.
        /// </summary>
        private string defaultPriceList;
        /// <summary>
        /// Maps fixed lower-case payment names to account codes. Only names with a non-empty config
        /// value are present, so ValidatePayment and AddPayments fall back to the "default" key,
        /// and to an empty account when that key is missing too.
        /// </summary>
        private Dictionary<string, string> paymentMethods;
        #endregion

        #region Public Static Functions
        /// <summary>
        /// Returns a Singleton connection instance to Visma.
        /// </summary>
        /// <returns>A connected instance to Visma</returns>
        public static Connector Connect()
        {
            // The first call creates the instance and later calls reuse it, so the settings read
            // in the constructor stay as they were on that first call.
            if (con == null)
            {
                log.Debug("Creating new Connection to Visma.");
                con = new Connector();
            }
            else
            {
                log.Debug("Using old Connection to Visma.");
            }

            // The ADK is opened here only while the service is meant to run. In any other state
            // the instance may be returned unconnected, and most public methods call
            // ValidateConnection again themselves.
            if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
                con.ValidateConnection();

            return con;
        }
        #endregion

        protected bool Connected { get; set; }

        /// <summary>
        /// Copies the needed settings from DataJunction.ServiceConfig and also sets the static
        /// Notation.RoundingArticle from the config. It does not open the ADK; ConnectToVisma does
        /// that later.
        /// </summary>
        protected Connector()
        {
            Connected = false;
            sysPath = DataJunction.ServiceConfig.VismaSystemPath;
            sysFtg = DataJunction.ServiceConfig.VismaCompanyPath;
            defaultCustomerId = DataJunction.ServiceConfig.VismaDefaultCustomer;
            defaultPriceList = DataJunction.ServiceConfig.VismaPriceList;

            Notation.RoundingArticle = DataJunction.ServiceConfig.VismaRoundingArticleNumber;

            // Keys are fixed lower-case strings, and callers lower-case a notation's payment name
            // before lookup, so a payment named "Card" finds the "card" account.
            paymentMethods = new Dictionary<string, string>();
            if(!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.Default))
            {
                paymentMethods.Add("default", DataJunction.ServiceConfig.PaymentAccount.Default);
            }

            if(!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.Cash))
            {
                paymentMethods.Add("cash", DataJunction.ServiceConfig.PaymentAccount.Cash);
            }

            if(!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.Card))
            {
                paymentMethods.Add("card", DataJunction.ServiceConfig.PaymentAccount.Card);
            }

            if (!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.Check))
            {
                paymentMethods.Add("check", DataJunction.ServiceConfig.PaymentAccount.Check);
            }

            if(!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.Coupon))
            {
                paymentMethods.Add("coupon", DataJunction.ServiceConfig.PaymentAccount.Coupon);
            }

            if (!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.OtherGiftcard))
            {
                paymentMethods.Add("othergiftcard", DataJunction.ServiceConfig.PaymentAccount.OtherGiftcard);
            }

            if (!string.IsNullOrEmpty(DataJunction.ServiceConfig.PaymentAccount.OwnGiftcard))
            {
                paymentMethods.Add("owngiftcard", DataJunction.ServiceConfig.PaymentAccount.OwnGiftcard);
            }
        }
        /// <summary>
        /// Validates that we are connected to Visma and if not connect.
        /// </summary>
        protected void ValidateConnection()
        {
            log.Debug("Validating connection to Visma.");

            // Only the local Connected flag is checked and the ADK is not queried, so a reconnect
            // happens only after DisconnectFromVisma clears the flag or a connect attempt has
            // failed.
            if (!Connected)
            {
                log.Debug("Not connected to Visma.");
                ConnectToVisma();
            }
            else
            {
                log.Debug("Already connected to Visma.");
            }
        }
        /// <summary>
        /// Connects to the configured Visma instance.
        /// </summary>
        protected void ConnectToVisma()
        {
            log.Debug(string.Format("Connecting to Visma using SysPath: [{0}], SysFtg: [{1}]", sysPath, sysFtg));
            // Both paths go by ref as the wrapper's signature requires; a nonzero lRc in the
            // returned ADKERROR means the open failed.
            var ret = Api.AdkOpen(ref sysPath, ref sysFtg);
            if (ret.lRc != 0)
            {
                // The message buffer is pre-filled with 200 spaces, the same length passed to
                // AdkGetErrorText, so the text comes back padded. erType is passed by value and
                // therefore stays 0 in the log line.
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                log.Error(string.Format("Error occured during connection to Visma. Error type: [{0}], Error text: [{1}]", erType, msg));
                // Connected stays false after a failure, so the next ValidateConnection tries
                // AdkOpen again.
                throw new Exception(msg);
            }

            Connected = true;
        }

        /// <summary>
        /// Disconnects from Visma.
        /// </summary>
        protected void DisconnectFromVisma()
        {
            log.Debug(string.Format("Disconnecting from Visma."));
            // Connected is cleared after AdkClose, so the next ValidateConnection on the shared
            // instance opens the ADK again.
            Api.AdkClose();
            Connected = false;
        }

        /// <summary>
        /// Opens the specified DB in Visma.
        /// @see AdkDatabase
        /// @see AdkDatabase2
        /// </summary>
        /// <param name="Database">DB to open</param>
        /// <returns>The pointer to the opened DB</returns>
        private int OpenDB(int Database)
        {
            log.Debug(string.Format("Trying to open Visma DB: [{0}].", Database));
            // Returns the handle used by every Adk field and cursor call until CloseDB. The number
            // picks the table; for example, 1 opens the table that GetArticle reads from.
            return Api.AdkCreateData(Database);
        }
        /// <summary>
        /// Closes a database.
        /// </summary>
        /// <param name="pData">Pointer to the opened database.</param>
        private void CloseDB(int pData)
        {
            log.Debug(string.Format("Trying to close Visma DB: [{0}].", pData));

            // Each OpenDB needs exactly one CloseDB. VerifyError also calls this before it throws,
            // so code that reaches a catch after a failed VerifyError must not close the handle
            // again.
            var ret = Api.AdkDeleteStruct(pData);
            if (ret.lRc != 0)
            {
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                log.Error(string.Format("Error occured when trying to close a Visma DB. Error type: [{0}], Error text: [{1}]", erType, msg));
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Moves the active entry to the first entry i Visma.
        /// </summary>
        /// <param name="pData">Pointer to the database</param>
        private void MoveFirst(int pData)
        {
            log.Debug(string.Format("Moving to the first entry in DB: [{0}].", pData));

            // Throws when positioning fails. Callers call it before their do-while loops, so when
            // the table cannot be positioned the loop body never runs; otherwise it runs at least
            // once.
            var ret = Api.AdkFirst(pData);
            if (ret.lRc != 0)
            {
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                log.Error(string.Format("Error occured during moving to the first entry in DB. Error type: [{0}], Error text: [{1}]", erType, msg));
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Moves the active entry to the last entry i Visma.
        /// </summary>
        /// <param name="pData">Pointer to the database</param>
        private void MoveLast(int pData)
        {
            log.Debug(string.Format("Moving to the last entry in DB: [{0}].", pData));

            var ret = Api.AdkLast(pData);
            if (ret.lRc != 0)
            {
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                log.Error(string.Format("Error occured during moving to the last entry in DB. Error type: [{0}], Error text: [{1}]", erType, msg));
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Moves the active entry to the next entry i Visma.
        /// </summary>
        /// <param name="pData">Pointer to the database</param>
        private bool MoveNext(int pData)
        {
            log.Debug(string.Format("Moving to the next entry in DB: [{0}].", pData));

            var ret = Api.AdkNext(pData);
            // Any return code other than 0, such as 79 at the end, ends a walk.
            return ret.lRc == 0;
        }

        /// <summary>
        /// Move to the previous entry in the Opened DB.
        /// </summary>
        /// <param name="pData">Pointer to the database</param>
        private bool MovePrevious(int pData)
        {
            log.Debug(string.Format("Moving to the previous entry in DB: [{0}].", pData));

            var ret = Api.AdkPrevious(pData);
            // Same rule as MoveNext: any code other than 0 stops the backward walk.
            return ret.lRc == 0;
        }

        /// <summary>
        /// Extracts an article entry from the struct at <see paramref="pData"/>.
        /// </summary>
        /// <param name="pData">Pointer to the database</param>
        protected VismaArticleEntry GetArticle(int pData, string priceListId, bool priceIncludingVat = true)
        {
            // Each string buffer is allocated with the same length passed to its AdkGetStr call,
            // so values come back padded with spaces. This is why callers Trim before comparing
            // article numbers.
            var article = new string(' ', 16);
            var name = new string(' ', 30);
            var description = new string(' ', 30);
            var group = new string(' ', 6);
            var account = new string(' ', 6);
            var unit = new string(' ', 4);
            var barcode = new string(' ', 32);
            var price = 0.0d;
            var vat = 0.0d;
            var cost = 0.0d;
            var lastModLong = 0;
            var lastModified = new string(' ', 50);
            // Kept when the ADK date text cannot be parsed, because Convert.ToDateTime failures
            // are swallowed below. Such an article then looks older than any later cutoff in
            // GetChangedVismaArticles.
            var lastModifiedTime = new DateTime(1970, 1, 1, 0, 0, 0);
            var quantityInStock = 0.0;
            var quantityInReserved = 0.0;
            var isStockGoods = 0;

            Api.AdkGetStr(pData, 0, ref article, 16);
            Api.AdkGetStr(pData, 1, ref name, 30);
            Api.AdkGetStr(pData, 2, ref description, 30);
            Api.AdkGetStr(pData, 4, ref group, 6);
            Api.AdkGetStr(pData, 5, ref account, 6);
            Api.AdkGetStr(pData, 7, ref unit, 4);
            Api.AdkGetStr(pData, 67, ref barcode, 32);
            // ADK booleans arrive as ints; IsStockGoods treats only 1 as true.
            Api.AdkGetBool(pData, 6, ref isStockGoods);
            Api.AdkGetDouble(pData, 9, ref quantityInStock);
            Api.AdkGetDouble(pData, 10, ref quantityInReserved);
            Api.AdkGetDouble(pData, 46, ref cost);
            Api.AdkGetDouble(pData, 45, ref price);
            // VAT is looked up by the padded article number just read, not taken from the open
            // record.
            Api.AdkGetVatpercentOnArticle(ref article, ref vat);

            // The modification date arrives as a long, the ADK turns it into text, and
            // Convert.ToDateTime then parses that text with the current culture.
            Api.AdkGetDate(pData, 75, ref lastModLong);
            Api.AdkLongToDateTime(lastModLong, ref lastModified, 50);
            try
            {
                lastModifiedTime = Convert.ToDateTime(lastModified);
            }
            catch { }

            // Active is set to true for every article read here, whatever the record holds.
            var entry = new VismaArticleEntry()
            {
                ArticleNumber = article,
                Name = name,
                Description = description,
                GroupId = group,
                AccountId = account,
                UnitId = unit,
                Barcode = barcode,
                LastModified = lastModifiedTime,
                CostPrice = cost,
                Active = true,
                IsStockGoods = isStockGoods == 1,
                QuantityInStock = quantityInStock,
                QuantityReserved = quantityInReserved
            };

            // SetPrice receives the raw price from field 45, the VAT percent and whether the price
            // list includes VAT, and it tags the result with priceListId. The caller sets the same
            // list id in field 44 before reading.
            entry.SetPrice(price, vat, priceIncludingVat, priceListId);

            log.Debug(string.Format("Loaded VismaArticlEntry: [{0}]", entry.Describe()));

            return entry;
        }
        /// <summary>
        /// Returns the current price row's article number only if the row changed at or after
        /// ChangedAfter and its article|pricelist key differs from the row read on the previous
        /// call. Otherwise it returns null, which GetArticleListOfPriceChangedArticles treats as
        /// the end of its walk.
        /// </summary>
        protected string GetArticleNumberFromPriceList(int pData, DateTime ChangedAfter)
        {
            var article = new string(' ', 16);
            var lastModLong = 0;
            var lastModified = new string(' ', 50);
            var priceListId = new string(' ', 8);
            var lastModifiedTime = new DateTime(1970, 1, 1, 0, 0, 0);
            Api.AdkGetStr(pData, 1, ref article, 16);
            Api.AdkGetStr(pData, 0, ref priceListId, 8);
            Api.AdkGetDate(pData, 7, ref lastModLong);
            Api.AdkLongToDateTime(lastModLong, ref lastModified, 50);
            try
            {
                lastModifiedTime = Convert.ToDateTime(lastModified);
            }
            catch { }

            // The static key is replaced on every call, even when null is returned, which links
            // consecutive calls. For example, two rows in a row with key "A1|P" return the article
            // first and then null.
            var lastString = LastPriceListEntryAsString;
            LastPriceListEntryAsString = article + "|" + priceListId;

            if (lastModifiedTime >= ChangedAfter && lastString != LastPriceListEntryAsString)
            {
                return article;
            }
            
            return null;
        }
        /// <summary>
        /// Static, so it is shared by every call of GetArticleNumberFromPriceList. It starts as
        /// null, so the first row ever read never matches it.
        /// </summary>
        protected static string LastPriceListEntryAsString { get; set; }

        /// <summary>
        /// Disconnects from Visma.
        /// </summary>
        public void Disconnect()
        {
            // Only closes the ADK link; the instance stays in con, and a later Connect reopens it
            // through ValidateConnection.
            DisconnectFromVisma();
        }

        /// <summary>
        /// Fetches a list of all Articles currently in Visma.
        /// <seealso cref="ArticleDictionary"/>
        /// </summary>
        /// <param name="PriceList">The PriceList to fetch prices from.</param>
        /// <param name="articles">Dictionary to be populated with article data</param>
        /// <returns>A list of all articles currently in Visma</returns>
        public ArticleDictionary GetVismaArticles(VismaPriceListEntry PriceList, ArticleDictionary articles)
        {
            log.Debug("Going to retrieve a list of all articles in Visma.");

            ValidateConnection();

            // The price list id is written to field 44 of the handle before the walk, and
            // GetArticle is given the same id, so every price read is tagged with that list.
            int pData = OpenDB(1);

            string priceListID = PriceList.Id;
            Api.AdkSetStr(pData, 44, ref priceListID);

            MoveFirst(pData);
            // MoveFirst has already positioned the cursor on the first entry. The loop stops after
            // the entry on which MoveNext fails or the service leaves Run, keeping what was added
            // so far.
            do
            {
                //Hämtar hem artikeln
                articles.Add(GetArticle(pData, PriceList.Id, PriceList.VatIncluded));

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData));

            CloseDB(pData);

            // The dictionary passed in is filled and returned, so anything it held before the call
            // stays in it.
            return articles;
        }

        /// <summary>
        /// Fetches all registered Ways of Payment from Visma.
        /// <seealso cref="WayOfPaymentDictionary"/>
        /// </summary>
        /// <returns>A list of all way of payments currently in Visma.</returns>
        public WayOfPaymentDictionary GetVismaWayOfPayment()
        {
            log.Debug("Going to retrieve a list of all way of payments in Visma.");

            ValidateConnection();

            WayOfPaymentDictionary list = new WayOfPaymentDictionary();

            int pData = OpenDB(39);

            MoveFirst(pData);
            do
            {
                // Fresh space-filled buffers are made for every entry, sized to the lengths passed
                // to AdkGetStr.
                var idString = new string(' ', 8);
                var description = new string(' ', 20);
                var accountCode = new string(' ', 6);

                Api.AdkGetStr(pData, 0, ref idString, 8);
                Api.AdkGetStr(pData, 1, ref description, 20);
                Api.AdkGetStr(pData, 2, ref accountCode, 6);

                var entry = new VismaWayOfPaymentEntry()
                {
                    Id = idString,
                    Description = description,
                    Account = accountCode
                };

                list.Add(entry);
                log.Debug(string.Format("Loaded VismaWayOfPaymentDictionary: [{0}]", entry.ToString()));

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData));

            CloseDB(pData);

            return list;
        }

        /// <summary>
        /// Fetches a list of all 
        /// changed Articles currently in Visma.
        /// </summary>
        /// <param name="PriceList">The PriceList to fetch prices from.</param>
        /// <param name="GetEntriesModifiedAfter">The oldest date in visma that is of importance.</param>
        /// <returns>A list containing the names of all articles changed since the configured time</returns>
        public List<string> GetChangedVismaArticles(VismaPriceListEntry PriceList, DateTime GetEntriesModifiedAfter)
        {
            log.Debug("Going to retrieve a list of articles changed after " + GetEntriesModifiedAfter.ToString() + ".");
            var changedArticles = new List<string>();

            ValidateConnection();

            int pData = OpenDB(1);

            // In ADK_SORT_BY_SENSMOD order the walk starts at the last entry and moves backward,
            // stopping at the first entry that fails the test below.
            Api.AdkSetSortOrder(pData, Api.ADK_SORT_ORDER.ADK_SORT_BY_SENSMOD);

            string priceListID = PriceList.Id;
            Api.AdkSetStr(pData, 44, ref priceListID);

            MoveLast(pData);
            // A starting value whose trimmed text differs from the first entry's number, so the
            // first entry is never treated as a repeat.
            string prevArticle = "[MUST NOT HAPPEN... PLEASE!!!]";
            var moreTodo = true;
            do
            {
                //Hämtar hem artikeln
                VismaArticleEntry entry = GetArticle(pData, PriceList.Id, PriceList.VatIncluded);

                // An entry is added only if it was modified at or after the cutoff and its trimmed
                // number differs from the one just added; either failure ends the walk. For
                // example, with a cutoff on day 8 and entries read with changes on days 10, 9 and
                // 5, the first two are added and the third sets moreTodo to false.
                if (entry.LastModified >= GetEntriesModifiedAfter
                    && entry.ArticleNumber.Trim() != prevArticle.Trim())
                {
                    changedArticles.Add(entry.ArticleNumber);
                    prevArticle = entry.ArticleNumber;
                }
                else
                {
                    moreTodo = false;
                }
            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MovePrevious(pData) && moreTodo);

            CloseDB(pData);

            return changedArticles;
        }


        /// <summary>
        /// Walks the table opened with 37 backward in ADK_SORT_BY_SENSMOD order and collects the
        /// article numbers of price rows changed at or after the cutoff, each number once. The
        /// first null from GetArticleNumberFromPriceList ends the walk.
        /// </summary>
        public List<string> GetArticleListOfPriceChangedArticles(DateTime GetEntriesModifiedAfter)
        {
            var changedArticles = new List<string>();
            log.Debug("Going to retrieve a list of articles changed after " + GetEntriesModifiedAfter.ToString() + ".");

            ValidateConnection();

            int pData = OpenDB(37);

            Api.AdkSetSortOrder(pData, Api.ADK_SORT_ORDER.ADK_SORT_BY_SENSMOD);

            MoveLast(pData);

            var moreTodo = true;
            do
            {
                //Hämtar hem artikelns senaste prisändring
                var artikelNr = GetArticleNumberFromPriceList(pData, GetEntriesModifiedAfter);
                if(artikelNr == null)
                {
                    moreTodo = false;
                }
                else if (!changedArticles.Contains(artikelNr))
                {
                    changedArticles.Add(artikelNr);
                    log.Debug("PriceList change found on " + artikelNr);
                }


            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MovePrevious(pData) && moreTodo);

            CloseDB(pData);

            return changedArticles;
        }

        /// <summary>
        /// Searches and retreives an article from the visma database.
        /// </summary>
        /// <param name="artNum">The number of the article to be searched for.</param>
        /// <param name="articles">An ArticleDictionary to be populated.</param>
        /// <param name="PriceList">The PriceList to fetch prices from.</param>
        /// <returns>A list containing all articles matching the criteria.</returns>
        public ArticleDictionary FindArticle(string artNum, ArticleDictionary articles, VismaPriceListEntry PriceList)
        {
            // Does not call ValidateConnection, so the ADK must already be open, for example from
            // an earlier Connect while the service runs.
            string artNumVisma = artNum;
            string priceListId = PriceList.Id;

            int pData = OpenDB(1);

            // The article number in field 0 and the ADK_SORT_BY_ARTNR order are set before
            // AdkFind2; field 44 chooses the price list that GetArticle reads.
            Api.AdkSetStr(pData, 0, ref artNumVisma);
            Api.AdkSetStr(pData, 44, ref priceListId);
            Api.AdkSetSortOrder(pData, Api.ADK_SORT_ORDER.ADK_SORT_BY_ARTNR);
            var ret = Api.AdkFind2(pData, 0);
            // A failed search is logged only at debug level and leaves the dictionary unchanged,
            // so callers see a missing article as no new entry.
            if (ret.lRc != 0)
            {
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                log.Debug(string.Format("Error occured during searching for an Article in Visma. Error type: [{0}], Error text: [{1}]", erType, msg));
            }
            else
            {
                //Hämtar hem artikeln
                articles.Add(GetArticle(pData, PriceList.Id, PriceList.VatIncluded));
            }

            CloseDB(pData);

            log.Debug("ArticlDictionary contains " + articles.Count + " entries. ");

            return articles;
        }

        /// <summary>
        /// Gets the last time the price of an article was changed.
        /// </summary>
        /// <param name="artNum">Article number</param>
        /// <param name="PriceList">Price List</param>
        public DateTime GetPriceChangedTime(string artNum, VismaPriceListEntry PriceList)
        {
            // Returned unchanged when no matching row has a parsable date, so 1970-01-01 means
            // that no change date was found.
            var lastModifiedTime = new DateTime(1970, 1, 1, 0, 0, 0);

            ValidateConnection();

            string artNumVisma = artNum;
            string priceListId = PriceList.Id;
            string artnrTmp = "";

            int pData = OpenDB(37);

            // In this table field 1 holds the article number and field 0 the price list, the
            // reverse of the article table. The loop reads from wherever AdkFind2 left the cursor
            // and filters rows on the article number itself.
            Api.AdkSetStr(pData, 1, ref artNumVisma);
            Api.AdkSetStr(pData, 0, ref priceListId);
            Api.AdkSetSortOrder(pData, Api.ADK_SORT_ORDER.ADK_SORT_BY_ARTNR_PRNR);

            log.Debug("Finding price change time of " + artNum + " in price list " + PriceList.Id);
            var ret = Api.AdkFind2(pData, 0);

            // Search through all pricelist entries for articlenumber, find the last modified date.
            do
            {
                var lastModified = new string(' ', 50);
                var tmpTime = new DateTime(1970, 1, 1, 0, 0, 0);

                // This value must survive the iteration because the loop condition uses it. The
                // walk continues only while the row just read belongs to artNum, so it ends after
                // reading the first row of another article.
                artnrTmp = new string(' ', 16);
                Api.AdkGetStr(pData, 1, ref artnrTmp, 16);

                int lastModLong = 0;
                Api.AdkGetDate(pData, 7, ref lastModLong);
                Api.AdkLongToDateTime(lastModLong, ref lastModified, 50);

                try
                {
                    tmpTime = Convert.ToDateTime(lastModified);

                    // Keeps the latest date among rows whose trimmed, lower-cased number equals
                    // artNum. For example, rows dated day 3 and day 7 for the same article give
                    // day 7 in either order.
                    if(tmpTime > lastModifiedTime && artnrTmp.Trim().ToLower() == artNum.Trim().ToLower())
                    {
                        lastModifiedTime = tmpTime;
                        log.Debug("Change date found: " + tmpTime.ToString());
                    }

                }
                catch
                {
                    log.Error("Unable to parse date string.");
                }

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData) && artnrTmp.Trim().ToLower() == artNum.Trim().ToLower());

            CloseDB(pData);

            return lastModifiedTime;

        }

        /// <summary>
        /// Fetches a list of all Articles currently in Visma.
        /// <seealso cref="ArticleDictionary"/>
        /// </summary>
        /// <param name="articles">A ArticleDictionary to be populated.</param>
        /// <returns>A list of Visma articles.</returns>
        public ArticleDictionary GetVismaArticles(ArticleDictionary articles)
        {
            // Resolves the configured default price list code through Cache and passes the
            // resulting entry to the overload above.
            var priceList = Cache.GetPriceListFromString(defaultPriceList);
            return GetVismaArticles(priceList, articles);
        }



        /// <summary>
        /// Fetches a list of all Groups currently in Visma.
        /// <seealso cref="GroupDictionary"/>
        /// </summary>
        /// <returns>A list of all groups currently in Visma</returns>
        public GroupDictionary GetVismaGroups()
        {
            log.Debug("Going to retrieve a list of all groups in Visma.");

            ValidateConnection();

            var groups = new GroupDictionary();

            int pData = OpenDB(22);

            MoveFirst(pData);
            do
            {
                //Hämtar hem VAREGRUPP
                var article = new string(' ', 6);
                var name = new string(' ', 25);

                // Only the id and name are read for each group, into buffers of 6 and 25
                // characters that match the lengths passed.
                Api.AdkGetStr(pData, 0, ref article, 6);
                Api.AdkGetStr(pData, 1, ref name, 25);

                var entry = new VismaGroupEntry()
                {
                    Id = article,
                    Description = name,
                };

                groups.Add(entry);
                log.Debug(string.Format("Loaded GroupDictionary: [{0}]", entry.ToString()));

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData));

            CloseDB(pData);

            return groups;
        }
        /// <summary>
        /// Fetches a list of all Units currently in Visma.
        /// <seealso cref="UnitDictionary"/>
        /// </summary>
        /// <returns>A list of all units currently in Visma</returns>
        public UnitDictionary GetVismaUnits()
        {
            log.Debug("Going to retrieve a list of all units in Visma.");

            ValidateConnection();

            UnitDictionary list = new UnitDictionary();

            int pData = OpenDB(24);

            MoveFirst(pData);
            do
            {
                var id = new string(' ', 6);
                var description = new string(' ', 25);
                double decimalFigures = 0.0d;
                Api.AdkGetStr(pData, 0, ref id, 6);
                Api.AdkGetStr(pData, 3, ref description, 25);
                // The unit's decimal figures come back as a double and are stored unchanged on the
                // entry.
                Api.AdkGetDouble(pData, 4, ref decimalFigures);

                var entry = new VismaUnitEntry()
                {
                    Id = id,
                    Description = description,
                    DecimalFigures = decimalFigures
                };

                list.Add(entry);
                log.Debug(string.Format("Loaded VismaUnitEntry: [{0}]", entry.ToString()));

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData));

            CloseDB(pData);

            return list;
        }
        /// <summary>
        /// Fetches a list of all accounts currently in Visma.
        /// <seealso cref="AccountDictionary"/>
        /// </summary>
        /// <returns>A list of all accounts currently in Visma</returns>
        public AccountDictionary GetVismaAccounts()
        {
            log.Debug("Going to retrieve a list of all accounts in Visma.");

            ValidateConnection();

            var list = new AccountDictionary();

            int pData = OpenDB(23);

            MoveFirst(pData);
            do
            {
                //Hämtar hem KONTO
                var id = new string(' ', 6);
                var description = new string(' ', 25);
                var salesAccount = new string(' ', 6);

                Api.AdkGetStr(pData, 0, ref id, 6);
                Api.AdkGetStr(pData, 1, ref description, 25);
                // Field 2 gives the sales account stored with each account entry; the values stay
                // padded as read.
                Api.AdkGetStr(pData, 2, ref salesAccount, 6);

                var entry = new VismaAccountEntry()
                {
                    Id = id,
                    Description = description,
                    SalesAccount = salesAccount
                };

                log.Debug(string.Format("Loaded VismaAccountEntry: [{0}]", entry.ToString()));

                list.Add(entry);

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData));

            CloseDB(pData);

            return list;
        }

        /// <summary>
        /// Fetches a list of all PriceLists currently in Visma.
        /// <seealso cref="PriceListDictionary"/>
        /// </summary>
        /// <returns>A list of all PriceLists currently in Visma</returns>
        public PriceListDictionary GetVismaPriceLists()
        {
            log.Debug("Going to retrieve a list of all pricelists in Visma.");

            ValidateConnection();

            PriceListDictionary list = new PriceListDictionary();

            int pData = OpenDB(26);

            MoveFirst(pData);
            do
            {
                var id = new string(' ', 8);
                var description = new string(' ', 25);
                var vatIncluded = 0;
                var includingVat = false;

                Api.AdkGetStr(pData, 0, ref id, 8);
                Api.AdkGetStr(pData, 1, ref description, 25);
                Api.AdkGetBool(pData, 4, ref vatIncluded);
                // Any non-zero ADK boolean counts as VAT included here, whereas GetArticle accepts
                // only 1 for its stock flag.
                if (vatIncluded != 0)
                    includingVat = true;

                var entry = new VismaPriceListEntry()
                {
                    Id = id,
                    Description = description,
                    VatIncluded = includingVat
                };

                log.Debug(string.Format("Loaded VismaPriceListEntry: [{0}]", entry.ToString()));

                list.Add(entry);

            } while (ServiceEmployer.DesiredServiceState == ServiceState.Run && MoveNext(pData));

            CloseDB(pData);

            return list;
        }

        /// <summary>
        /// Determines if the specifed customer is to use VAT included in articles.
        /// </summary>
        /// <param name="customer">The customer to lookup.</param>
        /// <returns>True if customer is to use VAT included price, False if not.</returns>
        private bool VatIncludedForCustomer(string customer)
        {
            log.Debug(string.Format("Looking up customer [{0}] in Visma.", customer));

            ValidateConnection();

            string customerId = customer;

            // The customer id goes into field 0 of the table opened with 0 before AdkFind. A
            // failed search closes the handle and answers false, so ImportNotation then removes
            // VAT from the prices for an unknown customer.
            int pData = OpenDB(0);

            Api.AdkSetStr(pData, 0, ref customerId);

            Api.ADKERROR ret = Api.AdkFind(pData);
            if (ret.lRc != 0)
            {
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                log.Error(string.Format("Error occured while searching for customer [{2}]. Error type: [{0}], Error text: [{1}]", erType, msg, customer));
                CloseDB(pData);
                return false;
            }

            // The customer's price list code is read from field 43 into a 16-character buffer and
            // resolved through Cache; that list's VatIncluded is the answer.
            var priceList = new string(' ', 16);
            Api.AdkGetStr(pData, 43, ref priceList, 16);

            var priceListEntry = Cache.GetPriceListFromString(priceList);

            CloseDB(pData);

            return priceListEntry.VatIncluded;
        }

        /// <summary>
        /// Imports a Notation into Visma.
        /// </summary>
        /// <param name="note">The notation to import.</param>
        public void ImportNotation(Notation note, FileStatus file)
        {
            //Skip notations whose articles have already been imported
            if(file.ArticlesImported)
            {
                log.Info(string.Format("Ignoring to import Notation [{0}] into Visma. It has already been done, with errors...", note));
                return;
            }
            log.Info(string.Format("Trying to import Notation [{0}] into Visma.", note));

            ValidateConnection();

            // The steps run in a fixed order: validate against Cache, open table 6, set the header
            // fields, fill the rows, AdkAdd, mark as printed, AdkUpdate, then add payments.
            // ArticlesImported is set only after AdkUpdate succeeds, so if AddPayments throws
            // afterwards, a later call returns at the check above.
            Api.ADKERROR ret = new Api.ADKERROR();
            var articleErrors = "";
            var paymentErrors = "";

            // Both checks run before any handle is opened. A notation with unknown articles or
            // payment accounts therefore writes nothing to Visma and only sets the error fields on
            // file.
            bool articlesOK = ValidateArticles(note, out articleErrors);
            bool paymentOK = ValidatePayment(note, out paymentErrors);

            //We have an article or payment issue, this can be corrected at a later time...
            if(!articlesOK || !paymentOK)
            {
                file.HasImportErrors = true;
                file.ImportErrorMessage = articleErrors + paymentErrors;
                log.ErrorFormat("File {0} was not imported, because it contains data error. {1}", file.Filename, articleErrors);

                return;
            }

            int pData = OpenDB(6);
            try
            {
                // Asked before any field is set. VatIncludedForCustomer opens and closes its own
                // handle, and its answer decides below whether row prices are converted to
                // exclusive of VAT.
                bool vatIncluded = VatIncludedForCustomer(note.CustomerId);

                var setCustomer = note.CustomerId;
                log.Debug("Assigning customer");
                ret = Api.AdkSetStr(pData, 14, ref setCustomer);
                VerifyError(ret, string.Format("Error while assigning a customer [{0}] to an invoice.", setCustomer), pData);

                //Should this be an invoice or an order
                var isInvoice = (DataJunction.ServiceConfig.VismaImportAsInvoice) ? "F" : "N";
                log.Debug("Seting invoice type to " + isInvoice + ".");
                // "F" is written when VismaImportAsInvoice is set and "N" otherwise; payments are
                // added further down only in the "F" case.
                ret = Api.AdkSetStr(pData, 13, ref isInvoice);
                VerifyError(ret, string.Format("Error while setting invoice type to [{0}].", isInvoice), pData);

                //if this is a receipt, put the details in another field
                if(note.Type == NotationType.Receipt)
                {
                    // Receipts carry their number in field 28 with the prefix "Kvitto: "; other
                    // notation types leave this field unset.
                    var orderDescription = "Kvitto: " + note.ReceiptNumber;
                    log.Debug("Setting order number");
                    ret = Api.AdkSetStr(pData, 28, ref orderDescription);
                    VerifyError(ret, string.Format("Error while setting order number to [{0}].", orderDescription), pData);
                }

                //Setup the invoice date
                int lngDatum = 0;
                // The report date is formatted as yyyy-MM-dd text for AdkDateToLong, and the
                // resulting long is written to fields 8, 9 and 118.
                var strDate = string.Format("{0:yyyy-MM-dd}", note.ReportDate);
                log.Debug("Converting date to long");
                ret = Api.AdkDateToLong(ref strDate, ref lngDatum);
                VerifyError(ret, string.Format("Error while converting the date [{0}] to a long.", strDate), pData);

                log.Debug("Setting Date1");
                ret = Api.AdkSetDate(pData, 8, lngDatum);
                VerifyError(ret, string.Format("Error while setting Date1 to [{0}] in invoice.", strDate), pData);
                log.Debug("Setting Date2");
                ret = Api.AdkSetDate(pData, 9, lngDatum);
                VerifyError(ret, string.Format("Error while setting Date3 to [{0}] in invoice.", strDate), pData);
                log.Debug("Setting Date3");
                ret = Api.AdkSetDate(pData, 118, lngDatum);
                VerifyError(ret, string.Format("Error while setting Date3 to [{0}] in invoice.", strDate), pData);

                //Setup the ArticleRows
                log.Debug("Create data rows");
                // Allocates note.RowCount rows of type 7. rowNum follows each entry's position in
                // ArticleList, counting entries of every type, and an entry that is neither
                // Article nor Text leaves its row with no fields set.
                var articleRows = Api.AdkCreateDataRow(7, note.RowCount);

                int rowNum = 0;
                foreach (var entry in note.ArticleList)
                {
                    //the article
                    if (entry.Type == NotationArticleType.Article)
                    {
                        int articleRow = Api.AdkGetDataRow(articleRows, rowNum);

                        log.DebugFormat("Article: {0}", entry.ToString());

                        // The number is trimmed and lower-cased before it is written, and this
                        // same form is used for the VAT lookup in Cache below.
                        var setArticleNumber = entry.ArticleNumber.Trim().ToLower();
                        log.Debug("Setting article number");
                        ret = Api.AdkSetStr(articleRow, 0, ref setArticleNumber);
                        VerifyError(ret, string.Format("Error setting article number [{0}] in invoice.", setArticleNumber), pData);

                        log.Debug("Setting Quantity1");
                        // Count is rounded in place on the entry to the unit's decimal figures
                        // (for example 2.3456 with 2 decimals becomes 2.35), and the rounded value
                        // is written to both quantity fields.
                        entry.Count = Math.Round(entry.Count, Cache.GetUnitDecimalFigures(entry.ArticleNumber));
                        ret = Api.AdkSetDouble(articleRow, 2, entry.Count);
                        VerifyError(ret, string.Format("Error setting Quantity1 to [{0}] in invoice.", entry.Count), pData);

                        
                        log.Debug("Setting Quantity2");
                        ret = Api.AdkSetDouble(articleRow, 3, entry.Count);
                        VerifyError(ret, string.Format("Error setting Quantity2 to [{0}] in invoice.", entry.Count), pData);
                        
                        log.Debug("Calculating price");

                        // Price and discount are kept to 2 decimals; when the customer's list
                        // includes VAT they are written as given.
                        var setPrice = Math.Round(entry.PriceIncludingVat, 2);
                        var discount = Math.Round(entry.Discount, 2);

                        if(!vatIncluded)
                        {
                            var vat = Cache.GetArticleVat(setArticleNumber);
                            // Removes VAT from the price: with 25 percent VAT the divisor is 1.25,
                            // so 125.00 becomes 100.00.
                            var tmpVat = (vat / 100.0d) + 1.0d;
                            setPrice = entry.PriceIncludingVat / tmpVat;
                            setPrice = Math.Round(setPrice, 2);

                            log.Debug(string.Format("Current customer marked for not including VAT in articles. Price is recalculated from {0} to {1}.", entry.PriceIncludingVat, setPrice));

                            // Handle discount
                            if(entry.Discount != 0.0d && entry.DiscountType == DiscountTypeEnum.Currency)
                            {
                                // Only currency discounts are converted, for example 12.50 becomes
                                // 10.00 at 25 percent; percent discounts keep their value.
                                discount = entry.Discount / tmpVat;
                                discount = Math.Round(discount, 2);
                                log.Debug(string.Format("Current customer marked for not including VAT in articles. Discount is recalculated from {0} to {1}.", entry.Discount, discount));
                            }

                        }

                        log.Debug("Setting price on article");
                        ret = Api.AdkSetDouble(articleRow, 5, setPrice);
                        VerifyError(ret, string.Format("Error setting price [{0}] on article [{1}].", setPrice, setArticleNumber), pData);

                        // The discount fields are written only for a positive discount. Flag 8 is
                        // 1 for a currency discount and 0 otherwise.
                        if(entry.Discount > 0.0d)
                        {
                            log.Debug("Setting discount");
                            ret = Api.AdkSetDouble(articleRow, 7, discount);
                            VerifyError(ret, string.Format("Error setting dicount for article [{1}] to [{0}].", setPrice, setArticleNumber), pData);
                            
                            // Handle amount discount
                            if(entry.DiscountType == DiscountTypeEnum.Currency)
                            {
                                ret = Api.AdkSetBool(articleRow, 8, 1);
                            }
                            else
                            {
                                ret = Api.AdkSetBool(articleRow, 8, 0);
                            }
                            VerifyError(ret, "Error setting Amonunt Discount Flag to [1].", pData);
                        }
                    }
                    //text in the receipt
                    else if(entry.Type == NotationArticleType.Text)
                    {
                        int articleRow = Api.AdkGetDataRow(articleRows, rowNum);

                        var text = entry.Text;
                        // Row text is cut to its first 60 characters. Field 19 is set to "T" for a
                        // text row, and the text goes into field 14.
                        if(text.Length > 60)
                        {
                            text = text.Substring(0, 60);
                        }

                        log.Debug("Setting notation text");
                        var setTextType = "T";
                        ret = Api.AdkSetStr(articleRow, 19, ref setTextType);
                        VerifyError(ret, string.Format("Error setting row text type to [{0}] in invoice.", setTextType), pData);

                        ret = Api.AdkSetStr(articleRow, 14, ref text);
                        VerifyError(ret, string.Format("Error setting row text [{0}] in invoice.", text), pData);
                    }
                    rowNum++;
                }//foreach (var entry in note.ArticleList)

                //make final fixes & save the invoice
                log.Debug("Setting Head Rows");
                // The row set and its count are attached to the header in fields 103 and 104
                // before AdkAdd creates the record.
                ret = Api.AdkSetData(pData, 103, articleRows);
                VerifyError(ret, string.Format("Error setting Head Rows to [{0}]", articleRows), pData);

                log.Debug("Setting Head NRows");
                ret = Api.AdkSetDouble(pData, 104, note.RowCount);
                VerifyError(ret, string.Format("Error setting Head NRows to [{0}]", articleRows), pData);

                log.Debug("Adding articles.");
                ret = Api.AdkAdd(pData);
                VerifyError(ret, "Error adding articles to invoice.", pData);


                log.Debug("Setting Document printed.");
                // Set after AdkAdd, so AdkUpdate is what writes this flag to the created record.
                ret = Api.AdkSetBool(pData, 6, 1);
                VerifyError(ret, "Error setting Document Printed to 1", pData);

                log.Debug("Update entry");
                ret = Api.AdkUpdate(pData);
                VerifyError(ret, "Error while updating entry in Visma", pData);

                file.ArticlesImported = true;

                //Add payment entries
                if (DataJunction.ServiceConfig.VismaImportAsInvoice)
                {
                    log.Debug("Get invoice number of the created invoice.");
                    double invoiceNumber = 0;
                    // The number Visma assigned to the new invoice is read back from field 0, and
                    // every payment added below is linked to it.
                    ret = Api.AdkGetDouble(pData, 0, ref invoiceNumber);
                    VerifyError(ret, "Error while retrieving invoice number.", pData);

                    AddPayments(note, invoiceNumber);
                    file.MeansOfPaymentImported = true;
                }
                else
                {
                    // In the "N" case no payments are written, yet the file is still marked as
                    // having its payments imported.
                    file.MeansOfPaymentImported = true;
                }
            }
            catch (Exception e)
            {
                // The Swedish message goes to the separate import error file. The exception is
                // then rethrown with only its message, so the original stack trace survives only
                // in the log.
                WriteToErrorFile("Filen " + file.Filename + " kunde inte importeras i Visma. Felmeddelande: " + e.Message);
                log.Error("Unable to import Notation into Visma.");
                log.Error(e.Message);
                log.Error(e.StackTrace);

                throw new Exception(e.Message);
            }

            // Reached only on success; on a VerifyError failure the handle was already closed
            // before the throw.
            CloseDB(pData);

            log.Info(string.Format("Successfully imported Notation [{0}] into Visma.", note));

            // ImportedTime is set only after the whole import, payments included, has succeeded.
            file.ImportedTime = DateTime.Now;
        }


        /// <summary>
        /// Validates the articles in this Notation.
        /// </summary>
        /// <param name="note">The notation</param>
        /// <param name="errorMessage">Description of errors</param>
        /// <returns>true if all article numbers in the are valid, false if not</returns>
        protected bool ValidateArticles(Notation note, out string errorMessage)
        {
            // Collects every unknown article, one line each, instead of stopping at the first;
            // text rows are not checked.
            var retVal = true;

            var str = new StringBuilder();

            foreach (var entry in note.ArticleList)
            {
                if (entry.Type == NotationArticleType.Article)
                {
                    if(!Cache.IsArticleValid(entry.ArticleNumber.Trim()))
                    {
                        retVal = false;
                        str.AppendFormat("Article[{0}] does not exist in Visma.", entry.ArticleNumber);
                        str.AppendLine();
                    }
                }
            }

            errorMessage = str.ToString();
            return retVal;
        }

        /// <summary>
        /// Validates the payments in this Notation.
        /// </summary>
        /// <param name="note">The notation</param>
        /// <param name="errorMessage">Description of errors</param>
        /// <returns>true if all payment codes in the are valid, false if not</returns>
        protected bool ValidatePayment(Notation note, out string errorMessage)
        {
            var retVal = true;
            var str = new StringBuilder();
            var account = "";

            // Each payment name is lower-cased and mapped as in AddPayments, falling back to
            // "default" and then to an empty account, and Cache.IsPaymentValid judges the result.
            // For example, with only "default" configured, a payment named "Voucher" is checked
            // against the default account.
            foreach (var entry in note.Payments.Keys)
            {
                account = "";
                if(this.paymentMethods.ContainsKey(entry.ToLower()))
                {
                    account = paymentMethods[entry.ToLower()];
                }
                else
                {
                    if(this.paymentMethods.ContainsKey("default"))
                    {
                        account = paymentMethods["default"];
                    }
                }

                if(!Cache.IsPaymentValid(account))
                {
                    retVal = false;
                    str.AppendFormat("Method of Payment[{0} ({1})] does not exist in Visma. Check your config.", account, entry);
                    str.AppendLine();
                }
            }

            errorMessage = str.ToString();
            return retVal;
        }

        /// <summary>
        /// Adds the payment methods to a notation and updates Visma.
        /// </summary>
        /// <param name="note">The notation</param>
        /// <param name="invoiceNumber">Invoice number</param>
        protected void AddPayments(Notation note, double invoiceNumber)
        {
            string usedPaymentMethod;
            foreach (var entry in note.Payments.Keys)
            {
                usedPaymentMethod = "";
                log.Debug("Evaluating: " + entry);
                if(this.paymentMethods.ContainsKey(entry.ToLower()))
                {
                    usedPaymentMethod = paymentMethods[entry.ToLower()];
                }
                else
                {
                    if(this.paymentMethods.ContainsKey("default"))
                    {
                        usedPaymentMethod = paymentMethods["default"];
                    }
                }
                log.Debug("Using account: " + usedPaymentMethod);

                // Zero amounts are skipped and only logged. Any other amount, negative ones
                // included, becomes one head row with the text "Betalning " followed by the
                // payment name.
                if(note.Payments[entry] != 0)
                {
                    AddPaymentHeadRow(usedPaymentMethod, note.ReportDate.Value, invoiceNumber, note.Payments[entry], "Betalning " + entry);
                }
                else
                {
                    log.Info("Payment " + entry + " is ignored. Value is " + note.Payments[entry].ToString());
                }
            }
        }

        /// <summary>
        /// Adds a payment of type method into a prefilled invoice.
        /// </summary>
        /// <param name="paymentMethod">The payment method</param>
        /// <param name="PaymentDate">The date of the payment</param>
        /// <param name="invoiceNum">The number of the invoice</param>
        /// <param name="amount">The amount to be paid</param>
        /// <param name="text">The notation text</param>
        protected double AddPaymentHeadRow(string paymentMethod, DateTime PaymentDate, double invoiceNum, double amount, string text)
        {
            Api.ADKERROR ret;

            ValidateConnection();

            // Opens a separate handle on table 62 for each payment, fills it as row type "H" and
            // adds it. The row number read back from field 25 is returned so that a charge row can
            // refer to it through AddPaymentChargeRow's headerRowNumber.
            int pData = OpenDB(62);

            var paymentType = paymentMethod;

            log.Debug("Setting payment type to " + paymentType);
            ret = Api.AdkSetStr(pData, 11, ref paymentType);
            VerifyError(ret, "Error setting payment type on customer payment.", pData);

            var rowtext = text;
            log.Debug("Setting payment text to " + rowtext);
            ret = Api.AdkSetStr(pData, 9, ref rowtext);
            VerifyError(ret, "Error setting payment text on customer payment.", pData);

            log.Debug("Setting payment amount to " + amount);
            ret = Api.AdkSetDouble(pData, 7, amount);
            VerifyError(ret, "Error setting header rownumber on customer payment.", pData);

            log.Debug("Setting invoice number " + invoiceNum);
            ret = Api.AdkSetDouble(pData, 1, invoiceNum);
            VerifyError(ret, "Error setting invoice number on customer payment.", pData);

            var rowType = "H";
            log.Debug("Setting rowtype to " + rowType);
            ret = Api.AdkSetStr(pData, 37, ref rowType);
            VerifyError(ret, "Error setting rowtype on customer payment.", pData);

            var lngDatum = 0;
            var strDate = string.Format("{0:yyyy-MM-dd}", PaymentDate);
            log.Debug("Converting date to long");
            ret = Api.AdkDateToLong(ref strDate, ref lngDatum);
            VerifyError(ret, string.Format("Error while converting the date [{0}] to a long.", strDate), pData);

            log.Debug("Setting payment date");
            ret = Api.AdkSetDate(pData, 2, lngDatum);
            VerifyError(ret, string.Format("Error while setting payment date to [{0}] on payment.", strDate), pData);
            
            log.Debug("Add entry");
            ret = Api.AdkAdd(pData);
            VerifyError(ret, "Error while adding entry in Visma", pData);

            log.Debug("Get rownumber of the created payment entry.");
            double rowNumber = 0;
            // Read after AdkAdd, so the value comes from the entry that was just added.
            ret = Api.AdkGetDouble(pData, 25, ref rowNumber);
            VerifyError(ret, "Error while rownumber of customer payment.", pData);

            CloseDB(pData);

            return rowNumber;
        }

        /// <summary>
        /// Adds a payment of type method into a prefilled invoice.
        /// </summary>
        /// <param name="invoiceNum">The number of the invoice</param>
        /// <param name="amount">The amount to be paid</param>
        /// <param name="text">The notation text</param>
        /// <param name="headerRowNumber">The headerRow number as it has been assigned by Visma</param>
        protected void AddPaymentChargeRow(double invoiceNum, double amount, string text, double headerRowNumber)
        {
            Api.ADKERROR ret;

            ValidateConnection();

            // Writes a row of type "A" whose field 26 holds a head row number as returned by
            // AddPaymentHeadRow, with the amount in field 19.
            int pData = OpenDB(62);

            var rowtext = text;

            log.Debug("Setting payment text to " + rowtext);
            ret = Api.AdkSetStr(pData, 9, ref rowtext);
            VerifyError(ret, "Error setting payment text on customer payment.", pData);

            var rowType = "A";
            log.Debug("Setting rowtype to " + rowType);
            ret = Api.AdkSetStr(pData, 37, ref rowType);
            VerifyError(ret, "Error setting rowtype on customer payment.", pData);

            log.Debug("Setting header rowNumber to " + headerRowNumber);
            ret = Api.AdkSetDouble(pData, 26, headerRowNumber);
            VerifyError(ret, "Error setting header rownumber on customer payment.", pData);

            log.Debug("Setting payment amount to " + amount);
            ret = Api.AdkSetDouble(pData, 19, amount);
            VerifyError(ret, "Error setting header rownumber on customer payment.", pData);

            log.Debug("Add entry");
            ret = Api.AdkAdd(pData);
            VerifyError(ret, "Error while updating entry in Visma", pData);

            CloseDB(pData);
        }

        /// <summary>
        /// Verifies that there were no API errors.
        /// </summary>
        /// <param name="error">The error return from the last API call.</param>
        /// <param name="logText">The text to identify what step we are in.</param>
        /// <param name="pData">The Pointer to the database.</param>
        protected void VerifyError(Api.ADKERROR error, string logText, int pData)
        {
            // Closes the handle before throwing, so after a failed call the handle is released
            // once here and callers must not close it again. The thrown text is the padded ADK
            // message.
            if (error.lRc != 0)
            {
                var msg = new string(' ', 200);
                int erType = 0;
                Api.AdkGetErrorText(ref error, erType, ref msg, 200);
                log.Error(string.Format("{0} Error type: [{1}], Error text: [{2}]", logText, erType, msg));
                CloseDB(pData);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Writes an import error message to the specific logfile
        /// </summary>
        protected void WriteToErrorFile(string message)
        {
            log.Debug("Writing import error to separate logfile.");

            string importErrorsFilePath = DataJunction.ServiceConfig.ImportErrorFile;
            // Creates the file on first use and appends to it afterwards. Each line starts with
            // the current short date and time in the machine's culture.
            if (!System.IO.File.Exists(importErrorsFilePath))
            {
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(importErrorsFilePath))
                {
                    sw.WriteLine("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] " + message);
                }
            }
            else
            {
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(importErrorsFilePath))
                {
                    sw.WriteLine("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] " + message);
                }
            }
        }

        /// <summary>
        /// Creates an article in visma with data from the provided article.
        /// </summary>
        /// <param name="article">The article to create.</param>
        /// <param name="pList">The pricelist.</param>
        /// <returns>tue if successful, false if failed</returns>
        public bool CreateArticle(VismaArticleEntry article, PriceListDictionary pList)
        {
            // Does not call ValidateConnection, so the ADK must already be open. The price list
            // code here comes from config, not from pList, which is used in SetArticleFields only
            // to ask whether that list includes VAT.
            string articleNumber = article.ArticleNumber;
            string priceList = DataJunction.ServiceConfig.VismaPriceList;
            var retVal = false;

            int pData = OpenDB(1);

            try
            {
                Api.ADKERROR tmpErr = Api.AdkSetStr(pData, 0, ref articleNumber);
                VerifyError(tmpErr, string.Format("Error while setting article number to [{0}].", articleNumber), pData);

                tmpErr = Api.AdkSetStr(pData, 44, ref priceList);
                VerifyError(tmpErr, string.Format("Error while setting priceList to [{0}].", priceList), pData);

                SetArticleFields(pData, article, pList);

                // AdkAdd stores a new record built from the key and fields set above.
                tmpErr = Api.AdkAdd(pData);
                VerifyError(tmpErr, string.Format("Error while creating entry in Visma to [{0}].", article.Describe()), pData);

                retVal = true;
            }
            catch
            {
                // Errors are not passed on. The details are in the log written by VerifyError,
                // which has also closed pData.
                retVal = false;
            }

            if (retVal) CloseDB(pData);

            return retVal;
        }


        /// <summary>
        /// Updates an article in Visma
        /// </summary>
        public bool UpdateArticle(VismaArticleEntry article, PriceListDictionary pList)
        {
            string articleNumber = article.ArticleNumber;
            string priceList = DataJunction.ServiceConfig.VismaPriceList;
            var retVal = false;

            int pData = OpenDB(1);

            try
            {
                // The key fields are set and AdkFind2 positions the cursor on the existing record.
                // The fields set after that overwrite it, and AdkUpdate saves them.
                Api.AdkSetStr(pData, 0, ref articleNumber);
                Api.AdkSetStr(pData, 44, ref priceList);

                Api.AdkSetSortOrder(pData, Api.ADK_SORT_ORDER.ADK_SORT_BY_ARTNR);
                var ret = Api.AdkFind2(pData, 0);
                if (ret.lRc != 0)
                {
                    var msg = new string(' ', 200);
                    int erType = 0;
                    Api.AdkGetErrorText(ref ret, erType, ref msg, 200);
                    log.Error(string.Format("Error occured during searching for an Article in Visma. Error type: [{0}], Error text: [{1}]", erType, msg));
                    // Closed here before throwing, just as VerifyError does, so the catch below
                    // does not close it a second time.
                    CloseDB(pData);
                    throw new Exception(msg);
                }

                SetArticleFields(pData, article, pList);

                var tmpErr = Api.AdkUpdate(pData);
                VerifyError(tmpErr, string.Format("Error while updating entry in Visma to [{0}].", article.Describe()), pData);

                retVal = true;
            }
            catch
            {
                // As in CreateArticle, failure is reported only as false, with pData closed.
                retVal = false;
            }

            if (retVal) CloseDB(pData);

            return retVal;
        }


        /// <summary>
        /// Sets the values of the Visma Article.
        /// </summary>
        protected void SetArticleFields(int pData, VismaArticleEntry article, PriceListDictionary pList)
        {
            // Values are cut to the widths GetArticle reads (30, 30, 6, 6, 4 and 32), so longer
            // values are shortened instead of being passed on whole.
            var name = Truncate(article.Name, 30);
            var description = Truncate(article.Description, 30);
            var group = Truncate(VismaArticleEntry.Groups.GetGroupId(article.GroupName), 6);
            // The accounting code follows the article's VAT through GetAccountCode; a VAT with no
            // configured match gives an empty code.
            var accountCode = Truncate(GetAccountCode(article.Vat), 6);
            var unit = Truncate(VismaArticleEntry.Units.GetUnitId(article.Unit), 4);
            var barcode = Truncate(article.Barcode, 32);
            var cost = Math.Round(article.CostPrice, 2);
            var price = 0.0d;
            // The written price is the IncVat or ExVat value stored for the configured price list,
            // depending on whether pList says that list includes VAT.
            if(pList.IsVatIncluded(DataJunction.ServiceConfig.VismaPriceList))
            {
                price = article.Prices[DataJunction.ServiceConfig.VismaPriceList].IncVat;
            }
            else
            {
                price = article.Prices[DataJunction.ServiceConfig.VismaPriceList].ExVat;
            }

            // Every set is checked. A failure closes pData inside VerifyError, and the exception
            // reaches the catch in CreateArticle or UpdateArticle.
            var tmpErr = Api.AdkSetStr(pData, 1, ref name);
            VerifyError(tmpErr, string.Format("Error while setting article name to [{0}].", name), pData);
            tmpErr = Api.AdkSetStr(pData, 2, ref description);
            VerifyError(tmpErr, string.Format("Error while setting article description to [{0}].", description), pData);

            tmpErr = Api.AdkSetStr(pData, 4, ref group);
            VerifyError(tmpErr, string.Format("Error while setting group id to [{0}].", group), pData);

            tmpErr = Api.AdkSetStr(pData, 5, ref accountCode);
            VerifyError(tmpErr, string.Format("Error while setting accounting code to [{0}].", accountCode), pData);

            tmpErr = Api.AdkSetStr(pData, 7, ref unit);
            VerifyError(tmpErr, string.Format("Error while setting unit code to [{0}].", unit), pData);

            tmpErr = Api.AdkSetStr(pData, 67, ref barcode);
            VerifyError(tmpErr, string.Format("Error while setting barcode to [{0}].", barcode), pData);

            tmpErr = Api.AdkSetDouble(pData, 46, cost);
            VerifyError(tmpErr, string.Format("Error while setting purchase price to [{0}].", cost), pData);

            tmpErr = Api.AdkSetDouble(pData, 45, price);
            VerifyError(tmpErr, string.Format("Error while setting price to [{0}].", price), pData);

        }

        /// <summary>
        /// Gets an accounting code associated with a vat value
        /// </summary>
        protected string GetAccountCode(double vat)
        {
            try
            {
                // First throws when no configured code has exactly this VAT value; the exception
                // is swallowed and an empty string returned. Doubles compare exactly, so 25
                // matches 25.0 but not 24.999.
                var code = DataJunction.ServiceConfig.VismaAccountingCodes.First(x => x.Vat == vat);
                return code.Code;
            }
            catch { }
            return "";
        }


        protected string Truncate(string value, int maxLength)
        {
            // Null and empty values pass through unchanged. Otherwise, for example, "Kilogram"
            // with maxLength 4 gives "Kilo", and shorter strings are returned whole.
            if (string.IsNullOrEmpty(value)) return value;
            return value.Substring(0, Math.Min(value.Length, maxLength));
        }
    }
}

#pragma warning restore 1591 // Comment missing for public/protected classes
