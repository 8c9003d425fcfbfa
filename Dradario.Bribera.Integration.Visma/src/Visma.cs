/*
 * Wraps the Visma ADK record API for customers, articles, orders and invoices or delivery notes.
 * It turns record fields into the result objects the service returns and builds new orders and
 * notes from caller data. Connect must run first: it opens the connection and creates shared data
 * handles, which most public methods position with AdkFind, AdkFirst or AdkNext and read or write
 * by field number, and Disconnect releases them. Most Adk calls store their return code in the
 * shared error field, and Failed or CheckForErrors read it right after the call, either copying
 * Visma's text onto a result or throwing. Group, price list and account lists are pulled into
 * dictionaries at most once an hour and used to translate ids and to decide whether prices include
 * VAT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AdkNet4Wrapper;
using DradaRio.Bribera.ISUVisma.ServiceLibrary;

namespace Dradario.Bribera.Integration.Visma.Service
{
	/// <summary>
	/// Main class for working with Visma
	/// </summary>
	public class Visma
	{
		#region Members
		/// <summary>
		/// Handles to ADK data structures, created in Connect and released in Disconnect. OrderGet
		/// recreates orderData and OrderCreateNote recreates both orderData and invoiceData, so a
		/// handle value can change between calls.
		/// </summary>
		int customerData;
		int articleData;
		int groupData;
		int accountData;
		int pricelistData;
		int unitData;
		int invoiceData;
		int orderData;
		/// <summary>
		/// Price list id taken from the configuration. ArticleGet writes it into the article record
		/// before each find and uses its VAT setting for every article price.
		/// </summary>
		string UsePriceList;
		/// <summary>
		/// Times of the last successful load of each cached list. They start at DateTime.MinValue
		/// so the first Load call always fetches, and a failed load leaves them unchanged so the
		/// next call retries.
		/// </summary>
		DateTime accoutListLastRetrieve;
		DateTime groupListLastRetrieve;
		DateTime priceListLastRetrieve;
		/// <summary>
		/// Return code of the most recent Adk call that assigned it. Failed and the CheckForErrors
		/// overloads inspect it, so they must run before another call overwrites it.
		/// </summary>
		Api.ADKERROR error;
		/// <summary>
		/// The data junction object with all configuration and shared data
		/// </summary>
		DataJunction sharedData;
		/// <summary>
		/// Lookup tables filled by LoadAccountList, LoadGroupList and LoadPriceList. Each is null
		/// until its first successful load, which is why every reader checks for null before
		/// looking up a key.
		/// </summary>
		Data.AccountDictionary accounts;
		Data.GroupDictionary groups;
		Data.PriceListDictionary pricelists;
		/// <summary>
		/// Filter settings copied from sharedData.Config by the constructor.
		/// </summary>
		string articleNumberFilter;
		string articleNameFilter;
		string barcodeFilter;
		string groupIdFilter;
		string groupNameFilter;
		string accountIdFilter;
		string salesAccountFilter;
		string vatFilter;
		List<string> articleNumberFilterList;
		string blackListFile;
		/// <summary>
		/// log4net logger named after the declaring type, shared by all instances.
		/// </summary>
		protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		#endregion Members
		#region Properties
		/// <summary>
		/// The static object
		/// </summary>
		public static Visma VismaObj { get; set; }
		#endregion Properties

		#region Constructors
		/// <summary>
		/// Copies the price list id and filter settings from the configuration without contacting
		/// Visma, so Connect must still be called before any query.
		/// </summary>
		public Visma(DataJunction sharedData)
		{
			this.sharedData = sharedData;
			UsePriceList = sharedData.Config.VismaPriceList;
			articleNumberFilter = sharedData.Config.FilterArticleNumber;
			articleNameFilter = sharedData.Config.FilterArticleName;
			barcodeFilter = sharedData.Config.FilterBarcode;
			groupIdFilter = sharedData.Config.FilterGroupId;
			groupNameFilter = sharedData.Config.FilterGroupName;
			accountIdFilter = sharedData.Config.FilterAccountId;
			salesAccountFilter = sharedData.Config.FilterSalesAccount;
			vatFilter = sharedData.Config.FilterVat;
			articleNumberFilterList = new List<string>();
			blackListFile = sharedData.Config.FilterBlackListFile;

			priceListLastRetrieve = DateTime.MinValue;
			groupListLastRetrieve = DateTime.MinValue;
			accoutListLastRetrieve = DateTime.MinValue;
		}
		#endregion Constructors
		#region Methods

		#region Public visma api methods

		/// <summary>
		/// Connects to Visma
		/// </summary>
		public void Connect()
		{
			log.Debug("Trying to connect to Visma.");
			// Connector.Connect runs before any handle is created, so the handles below are only
			// made after the connection step.
			Connector.Connect();

			// These handles are shared by all methods, so a find or scan in one method moves the
			// current record the others see; for example, VatIncludedForCustomer repositions
			// customerData.
			customerData = Api.AdkCreateData(0);
			articleData = Api.AdkCreateData(1);
			groupData = Api.AdkCreateData(22);
			accountData = Api.AdkCreateData(23);
			pricelistData = Api.AdkCreateData(26);
			unitData = Api.AdkCreateData(24);
			invoiceData = Api.AdkCreateData(6);
			orderData = Api.AdkCreateData(2);
		}

		/// <summary>
		/// Disconnects from Visma
		/// </summary>
		public void Disconnect()
		{
			// Each delete has its own try, so a throw on one handle does not keep the rest from
			// being released; error ends up holding only the last delete's code.
			try
			{
				error = Api.AdkDeleteStruct(customerData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(articleData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(groupData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(accountData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(pricelistData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(unitData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(invoiceData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(orderData);
			}
			catch { }
			log.Debug("Disconnected from Visma");
		}

		/// <summary>
		/// Gets a articlles from Visma
		/// </summary>
		/// <param name="articleNumber">the articlenumber to fetch</param>
		/// <returns></returns>
		public ArticleGetResult ArticleGet(string articleNumber)
		{
			// The three lists are refreshed first so GetGroupName, GetAccount and VatIncluded
			// below see data no older than an hour. When a list has never loaded, those lookups
			// fall back to the raw id or to false.
			LoadGroupList();
			LoadPriceList();
			LoadAccountList();
			ArticleGetResult result = new ArticleGetResult();

			string articleNumberLocal = articleNumber;
			// Uses the VAT setting of the configured price list, not the customer's; the flag is
			// passed to SetPrice together with the price and the VAT percent.
			bool vatIncluded = VatIncluded(UsePriceList);
			string tempUsePriceList = UsePriceList;
			// The price list id goes into field 44 and the article number into field 0, both
			// before AdkFind; the local copies exist because AdkSetStr takes its strings by ref.
			Api.AdkSetStr(articleData, 44, ref tempUsePriceList);
			Api.AdkSetStr(articleData, 0, ref articleNumberLocal);
			error = Api.AdkFind(articleData);
			// Any nonzero code ends the call with Error status and Visma's text as the message,
			// and no fields are read.
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
				return result;
			}
			// Each buffer is created at the same length that is passed to the AdkGetStr call
			// filling it by ref.
			string s_articleNumber = new string(' ', 16);
			string s_name = new string(' ', 30);
			string s_description = new string(' ', 30);
			string s_groupId = new string(' ', 6);
			string s_accountId = new string(' ', 6);
			string s_unit = new string(' ', 4);
			string s_barcode = new string(' ', 32);
			double d_price = 0;
			double d_vat = 0;
			int i_last_modified = 0;
			string s_last_modified = new string(' ', 50);
			// Fallback date: if the converted date text cannot be parsed, LastModified stays
			// 1970-01-01, because the exception below is swallowed.
			DateTime d_last_modified = new DateTime(1970, 1, 1);
			double d_in_stock = 0;
			double d_available = 0;
			int valueInt = 0;
			Api.AdkGetStr(articleData, 0, ref s_articleNumber, 16);
			Api.AdkGetStr(articleData, 1, ref s_name, 30);
			Api.AdkGetStr(articleData, 2, ref s_description, 30);
			Api.AdkGetStr(articleData, 4, ref s_groupId, 6);
			Api.AdkGetStr(articleData, 5, ref s_accountId, 6);
			Api.AdkGetStr(articleData, 7, ref s_unit, 4);
			Api.AdkGetStr(articleData, 67, ref s_barcode, 32);
			// AdkGetBool returns the flag as an int, and only the value 1 counts as stock goods.
			Api.AdkGetBool(articleData, 6, ref valueInt);
			bool isStockGoods = valueInt == 1;
			Api.AdkGetDouble(articleData, 9, ref d_in_stock);
			Api.AdkGetDouble(articleData, 10, ref d_available);
			Api.AdkGetDouble(articleData, 45, ref d_price);
			// VAT comes from a per-article call keyed by the article number rather than from a
			// field of the found record.
			Api.AdkGetVatpercentOnArticle(ref articleNumberLocal, ref d_vat);
			Api.AdkGetDate(articleData, 75, ref i_last_modified);
			Api.AdkLongToDate(i_last_modified, ref s_last_modified, 50);

			try
			{
				d_last_modified = Convert.ToDateTime(s_last_modified);
			}
			catch
			{
			}

			result.Entry.ArticleNumber = s_articleNumber;
			result.Entry.Name = s_name;
			result.Entry.Description = s_description;
			// GetGroupName gives the cached description, or the id itself when the list is missing
			// or lacks the id.
			result.Entry.GroupName = GetGroupName(s_groupId);
			result.Entry.GroupId = s_groupId;
			result.Entry.AccountId = s_accountId;
			result.Entry.Unit = s_unit;
			result.Entry.Barcode = s_barcode;
			result.Entry.LastModified = d_last_modified;
			result.Entry.SetPrice(d_price, d_vat, vatIncluded);
			result.Entry.Active = true;
			// GetAccount maps the account id to its sales account through the cached list, again
			// falling back to the id.
			result.Entry.SalesAccount = GetAccount(s_accountId);
			result.Entry.IsStockGoods = isStockGoods;
			result.Entry.QuantityInStock = d_in_stock;
			result.Entry.QuantityReserved = d_available;

			return result;
		}

		/// <summary>
		/// Gets a customerlist from Visma
		/// </summary>
		/// <param name="queryString">a regular expression to evaluate</param>
		/// <remarks>
		/// Will search on id, name, organisationnumber, phone and shortname
		/// </remarks>
		/// <returns></returns>
		public QueryResult CustomerQuery(string queryString)
		{
			log.Debug("CustomerQuery called with queryString: " + queryString);
			QueryResult result = new QueryResult();
			// AdkFirst positions customerData on the first record. On failure the result gets
			// Error status, the loop below never runs and an empty list is returned.
			error = Api.AdkFirst(customerData);
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
			}
			// The pattern is built before the empty check, so it is compiled even for an empty
			// query, and a null queryString makes the Regex constructor throw. Matching here is
			// case-sensitive, unlike OrderQuery and QueryKeys.
			Regex queryRegex = new Regex(queryString);
			// The scan ends at the first return code other than 0, such as 79 at the end.
			while (error.lRc == 0)
			{
				string idValue = new string(' ', 16);
				Api.AdkGetStr(customerData, 0, ref idValue, 16);
				// An empty query lists every id. Otherwise the else-if chain tests id, name,
				// organisation number, phone and short name in turn and adds the id at most once,
				// on the first field that matches.
				if (queryString != String.Empty)
				{
					string name1Value = new string(' ', 50);
					Api.AdkGetStr(customerData, 1, ref name1Value, 50);
					string orgNumValue = new string(' ', 14);
					Api.AdkGetStr(customerData, 25, ref orgNumValue, 14);
					string phone1Value = new string(' ', 20);
					Api.AdkGetStr(customerData, 9, ref phone1Value, 20);
					string shortNameValue = new string(' ', 16);
					Api.AdkGetStr(customerData, 2, ref shortNameValue, 16);

					if (queryRegex.IsMatch(idValue))
					{
						result.ResultList.Add(idValue);
					}
					else if (queryRegex.IsMatch(name1Value))
					{
						result.ResultList.Add(idValue);
					}
					else if (queryRegex.IsMatch(orgNumValue))
					{
						result.ResultList.Add(idValue);
					}
					else if (queryRegex.IsMatch(phone1Value))
					{
						result.ResultList.Add(idValue);
					}
					else if (queryRegex.IsMatch(shortNameValue))
					{
						result.ResultList.Add(idValue);
					}
				}
				else
				{
					result.ResultList.Add(idValue);
				}
				error = Api.AdkNext(customerData);
			}
			log.Debug("Retrieved customer list of #" + result.ResultList.Count + " entries.");
			return result;
		}

		/// <summary>
		/// Gets a customer from Visma
		/// </summary>
		/// <param name="customerId">the id to find</param>
		/// <returns></returns>
		public CustomerGetResult CustomerGet(string customerId)
		{
			log.Debug("CustomerGet called with customerId: " + customerId); 
			CustomerGetResult result = new CustomerGetResult();
			string customerIdLocal = customerId;
			// The id is set into field 0 and AdkFind looks the customer up. On failure the result
			// carries Error and Visma's text, and no fields are read.
			Api.AdkSetStr(customerData, 0, ref customerIdLocal);
			error = Api.AdkFind(customerData);
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
				return result;
			}
			// valueString is reused, so each read first allocates a new space-filled buffer of
			// that read's width before calling AdkGetStr.
			string valueString = new string(' ', 16);
			Api.AdkGetStr(customerData, 0, ref valueString, 16);
			result.Entry.ID = valueString;
			
			valueString = new string(' ', 50);
			Api.AdkGetStr(customerData, 1, ref valueString, 50);
			result.Entry.Name = valueString;

			valueString = new string(' ', 14);
			Api.AdkGetStr(customerData, 25, ref valueString, 14);
			result.Entry.OrganisationNumber = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 9, ref valueString, 20);
			result.Entry.Phone1 = valueString;

			valueString = new string(' ', 16);
			Api.AdkGetStr(customerData, 2, ref valueString, 16);
			result.Entry.ShortName = valueString;

			valueString = new string(' ', 35);
			Api.AdkGetStr(customerData, 3, ref valueString, 35);
			result.Entry.AdressLine1 = valueString;

			valueString = new string(' ', 35);
			Api.AdkGetStr(customerData, 4, ref valueString, 35);
			result.Entry.AdressLine2 = valueString;

			valueString = new string(' ', 35);
			Api.AdkGetStr(customerData, 5, ref valueString, 35);
			result.Entry.StreetAddress = valueString;

			valueString = new string(' ', 12);
			Api.AdkGetStr(customerData, 6, ref valueString, 12);
			result.Entry.PostalCode = valueString;

			valueString = new string(' ', 24);
			Api.AdkGetStr(customerData, 7, ref valueString, 24);
			result.Entry.City = valueString;

			valueString = new string(' ', 24);
			Api.AdkGetStr(customerData, 8, ref valueString, 24);
			result.Entry.Country = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 9, ref valueString, 20);
			result.Entry.Phone1 = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 10, ref valueString, 20);
			result.Entry.Phone2 = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 74, ref valueString, 20);
			result.Entry.Phone3 = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 11, ref valueString, 20);
			result.Entry.Fax = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 88, ref valueString, 20);
			result.Entry.CellPhone = valueString;

			valueString = new string(' ', 50);
			Api.AdkGetStr(customerData, 22, ref valueString, 50);
			result.Entry.Reference = valueString;

			valueString = new string(' ', 50);
			Api.AdkGetStr(customerData, 12, ref valueString, 50);
			result.Entry.AltName = valueString;

			valueString = new string(' ', 35);
			Api.AdkGetStr(customerData, 13, ref valueString, 35);
			result.Entry.AltAdressLine1 = valueString;

			valueString = new string(' ', 35);
			Api.AdkGetStr(customerData, 14, ref valueString, 35);
			result.Entry.AltAdressLine2 = valueString;

			valueString = new string(' ', 35);
			Api.AdkGetStr(customerData, 15, ref valueString, 35);
			result.Entry.AltStreetAddress = valueString;

			valueString = new string(' ', 12);
			Api.AdkGetStr(customerData, 16, ref valueString, 12);
			result.Entry.AltPostalCode = valueString;

			valueString = new string(' ', 24);
			Api.AdkGetStr(customerData, 17, ref valueString, 24);
			result.Entry.AltCity = valueString;

			valueString = new string(' ', 24);
			Api.AdkGetStr(customerData, 18, ref valueString, 24);
			result.Entry.AltCountry = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 19, ref valueString, 20);
			result.Entry.AltPhone1 = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 20, ref valueString, 20);
			result.Entry.AltPhone2 = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 21, ref valueString, 20);
			result.Entry.AltFax = valueString;

			valueString = new string(' ', 20);
			Api.AdkGetStr(customerData, 75, ref valueString, 20);
			result.Entry.AltPhone3 = valueString;

			// Field 43 is the same field VatIncludedForCustomer reads to pick the customer's price
			// list.
			valueString = new string(' ', 16);
			Api.AdkGetStr(customerData, 43, ref valueString, 16);
			result.Entry.PriceListId = valueString;
			
			log.Debug("CustomerGet\n" + result.ToString());
			return result;
		}

		/// <summary>
		/// Reopens an existing order, writes delivered quantities onto its rows and then creates an
		/// invoice or delivery note from it. The order and invoice handles are deleted and
		/// recreated first, so the find and the add start from new records; the empty catches let
		/// these steps run even if one of them throws. artDic is keyed by row index, the same index
		/// OrderGet stores as Item.RowNumber.
		/// </summary>
		public OrderCreateNoteResult OrderCreateNote(double orderNumber, Dictionary<int, OrderUpdateEntry> artDic)
		{
			try
			{
				error = Api.AdkDeleteStruct(orderData);
			}
			catch { }
			try
			{
				error = Api.AdkDeleteStruct(invoiceData);
			}
			catch { }
			try
			{
				invoiceData = Api.AdkCreateData(6);
			}
			catch { }
			try
			{
				orderData = Api.AdkCreateData(2);
			}
			catch { }
			OrderCreateNoteResult result = new OrderCreateNoteResult();
			double orderNumberLocal = orderNumber;
			Api.AdkSetDouble(orderData, 0, orderNumberLocal);
			
			error = Api.AdkFind(orderData);

			// A failed find returns Error with Visma's text. Past this point, failures go through
			// CheckForErrors, which throws instead of filling the result.
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error [OrderGet: " + orderNumber + "]: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
				return result;
			}
			// The delivered flag in field 10 and the printed flag in field 6 are cleared and saved
			// one at a time before the rows change. They are set again after the row update below,
			// and each AdkUpdate is checked at once.
			error = Api.AdkSetBool(orderData, 10, 0);
			error = Api.AdkUpdate(orderData);
			this.CheckForErrors("Order delivered set to 0");

			error = Api.AdkSetBool(orderData, 6, 0);
			error = Api.AdkUpdate(orderData);
			this.CheckForErrors("Printed set to 0");

			// Fields 56 and 58 are zeroed on the record; they are saved by the AdkUpdate that
			// follows the row loop.
			Api.AdkSetDouble(orderData, 56, 0);
			Api.AdkSetDouble(orderData, 58, 0);
			
			double numberOfRows = 0;
			// The row count is read as a double; for example, 3 makes the loop visit rows 0, 1 and
			// 2.
			Api.AdkGetDouble(orderData, 104, ref numberOfRows);
			
			// go through rows and set the delivered quantity on the orderrows
			int tmpRow = 0;
			for (int r = 0; r < numberOfRows; r++)
			{
				// AdkGetData puts the handle of row r in tmpRow. A failure sets Error and the
				// message on the result, but the loop does not stop.
				this.error = Api.AdkGetData(orderData, 103, r, ref tmpRow);
				if (error.lRc != 0)
				{
					string errorText = new string(' ', 200);
					int errorType = 0;
					Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
					result.Status = ResultStatusEnum.Error;
					result.Message = errorText;
				}
				// Only rows whose index is a key in artDic get a new delivered quantity in field
				// 2. For example, keys 0 and 2 on a three-row order update rows 0 and 2 and leave
				// row 1 as it was.
				if (artDic.ContainsKey(r))
				{
					Api.AdkSetDouble(tmpRow, 2, artDic[r].DeliveredQuantity);
				}
			}
			error = Api.AdkUpdate(orderData);
			this.CheckForErrors("AdkSetDouble:553");

			error = Api.AdkSetBool(orderData, 6, 1);
			error = Api.AdkUpdate(orderData);
			this.CheckForErrors("Mark as printed");

			error = Api.AdkSetBool(orderData, 10, 1);
			error = Api.AdkUpdate(orderData);
			this.CheckForErrors("Mark as delivered");

			// create invoice 
			error = Api.AdkSetDouble(invoiceData, 1, orderNumber);
			CheckForErrors("AdkSetDouble:560");
			
			// F or N is chosen from VismaImportAsInvoice, the same choice NoteAdd makes for a new
			// note.
			string noteType = DataJunction.ServiceConfig.VismaImportAsInvoice ? "F" : "N";
			error = Api.AdkSetStr(invoiceData, 13, ref noteType);
			CheckForErrors("AdkSetStr:564");
			
			// AdkAdd creates the new record. Its field 0 is read back afterwards and returned as
			// NoteId.
			error = Api.AdkAdd(invoiceData);
			CheckForErrors("AdkSetStr:568");

			double invoiceNoteNumber = 0;
			Api.AdkGetDouble(invoiceData, 0, ref invoiceNoteNumber);
			CheckForErrors("AdkGetDouble:571");

            result.NoteId = invoiceNoteNumber.ToString();

            // Field 6 is then set to 1 on the new record and saved with AdkUpdate.
            error = Api.AdkSetBool(invoiceData, 6, 1);
			CheckForErrors("AdkSetBool");

			error = Api.AdkUpdate(invoiceData);
			CheckForErrors("AdkUpdate");

			log.Debug("CreateOrderNote\n" + result.ToString());
			return result;
		}

		/// <summary>
		/// Gets a orderlist from Visma
		/// </summary>
		/// <param name="queryString">a regular expression to evaluate</param>
		/// <remarks>
		/// Will search on ordernumber, customernumber, customername and contact
		/// </remarks>
		/// <returns></returns>
		public OrderQueryResult OrderQuery(string queryString)
		{
			// Scans every order from the first record and builds an entry for each one before
			// deciding whether it matches, so each order's fields are read even when the query
			// filters it out.
			log.Debug("OrderQuery called with queryString: " + queryString);
			OrderQueryResult result = new OrderQueryResult();
			// On failure the result gets Error and, as in CustomerQuery, the loop is skipped and
			// the list stays empty.
			error = Api.AdkFirst(orderData);
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error [OrderQuery: " + queryString + "]: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
			}
			Regex queryRegex = new Regex(queryString, RegexOptions.IgnoreCase);
			while (error.lRc == 0)
			{
				double orderNumberValue = 0;
				Api.AdkGetDouble(orderData, 0, ref orderNumberValue);
				string customerNumberValue = new string(' ', 16);
				Api.AdkGetStr(orderData, 14, ref customerNumberValue, 16);
				string customerNameValue = new string(' ', 50);
				Api.AdkGetStr(orderData, 15, ref customerNameValue, 50);
				string contactValue = new string(' ', 50);
				Api.AdkGetStr(orderData, 27, ref contactValue, 50);
				double totalPriceExVatValue = 0;
				Api.AdkGetDouble(orderData, 98, ref totalPriceExVatValue);
				double totalPriceVat = 0;
				Api.AdkGetDouble(orderData, 99, ref totalPriceVat);
				int i_date = 0;
				string s_date = new string(' ', 11);
				// These two calls overwrite error inside the loop, but AdkNext sets it again at
				// the end of each pass, so they do not end the scan.
				error = Api.AdkGetDate(orderData, 8, ref i_date);
				error = Api.AdkLongToDate(i_date, ref s_date, 11);
				double iv = 0;
				Api.AdkGetDouble(orderData, 2, ref iv);
				OrderQueryResultEntry currentEntry = new OrderQueryResultEntry
				{
					OrderNumber = orderNumberValue,
					CustomerName = customerNameValue,
					CustomerNumber = customerNumberValue,
					Contact = contactValue,
					TotalPriceExVat = totalPriceExVatValue,
					TotalVat = totalPriceVat,
					InvoiceNumber = iv.ToString(),
					OrderDate = s_date,
				};
				// The order number is matched in its ToString form (for example, 1042 becomes
				// "1042"), then customer number, name and contact. Case is ignored and each order
				// is added at most once.
				if (queryString != String.Empty)
				{
					if (queryRegex.IsMatch(orderNumberValue.ToString()))
					{
						result.ResultList.Add(currentEntry);
					}
					else if (queryRegex.IsMatch(customerNumberValue))
					{
						result.ResultList.Add(currentEntry);
					}
					else if (queryRegex.IsMatch(customerNameValue))
					{
						result.ResultList.Add(currentEntry);
					}
					else if (queryRegex.IsMatch(contactValue))
					{
						result.ResultList.Add(currentEntry);
					}
				}
				else
				{
					result.ResultList.Add(currentEntry);
				}
				error = Api.AdkNext(orderData);
			}
			log.Debug("Retrieved order list of #" + result.ResultList.Count + " entries.");
			log.Debug("OrderQuery\n" + result.ToString());
			return result;
		}

		/// <summary>
		/// Gets a order from Visma
		/// </summary>
		/// <param name="orderNumber">the orderNumber to find</param>
		/// <returns></returns>
		public OrderGetResult OrderGet(double orderNumber)
		{
			// Deleting and recreating orderData gives the find a new record; the empty catches let
			// the method go on if either call throws.
			try
			{
				error = Api.AdkDeleteStruct(orderData);
			}
			catch { }
			try
			{
				orderData = Api.AdkCreateData(2);
			}
			catch { }
			OrderGetResult result = new OrderGetResult();
			double orderNumberLocal = orderNumber;
			Dictionary<String, double> vatPercentageDictionary = new Dictionary<string, double>(); //needed if the articles has different vatpercentage
			vatPercentageDictionary.Add("0", 0); //non specified vatpercentages are equals to 0
			Api.AdkSetDouble(orderData, 0, orderNumberLocal);
			error = Api.AdkFind(orderData);
			// Unlike ArticleGet and CustomerGet, the method does not return here. It records Error
			// and Visma's text, then still reads every field below.
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error [OrderGet: " + orderNumber + "]: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
			}
			Api.AdkGetDouble(orderData, 0, ref orderNumberLocal);
			string customerNumberValue = new string(' ', 16);
			Api.AdkGetStr(orderData, 14, ref customerNumberValue, 16);
			string customerNameValue = new string(' ', 50);
			Api.AdkGetStr(orderData, 15, ref customerNameValue, 50);
			string contactValue = new string(' ', 50);
			Api.AdkGetStr(orderData, 27, ref contactValue, 50);
			double totalPriceExVatValue = 0;
			Api.AdkGetDouble(orderData, 98, ref totalPriceExVatValue);
			double totalPriceVat = 0;
			Api.AdkGetDouble(orderData, 99, ref totalPriceVat);
			int i_date = 0;
			string s_date = new string(' ', 11);
			error = Api.AdkGetDate(orderData, 8, ref i_date);
			error = Api.AdkLongToDate(i_date, ref s_date, 11);
			double invoiceNumber = 0;
			Api.AdkGetDouble(orderData, 2, ref invoiceNumber);

			// AdkGetBool yields an int, and any nonzero value marks all rows VAT-inclusive.
			int allItemsIncludeVat = 0;
			Api.AdkGetBool(orderData, 41, ref allItemsIncludeVat);
			double totalVatVat1 = 0;
			Api.AdkGetDouble(orderData, 52, ref totalVatVat1);
			double totalVatVat2 = 0;
			Api.AdkGetDouble(orderData, 53, ref totalVatVat2);
			double totalVatVat3 = 0;
			Api.AdkGetDouble(orderData, 54, ref totalVatVat3);
			double totalVatVat4 = 0;
			Api.AdkGetDouble(orderData, 55, ref totalVatVat4);

			// Keys "1" to "4" map to the values of fields 52 to 55, so a row whose VAT field holds
			// "2" gets the value read from field 53 as its Vat.
			vatPercentageDictionary.Add("1", totalVatVat1);
			vatPercentageDictionary.Add("2", totalVatVat2);
			vatPercentageDictionary.Add("3", totalVatVat3);
			vatPercentageDictionary.Add("4", totalVatVat4);

			result.Entry.OrderNumber = orderNumberLocal;
			result.Entry.CustomerName = customerNameValue;
			result.Entry.CustomerNumber = customerNumberValue;
			result.Entry.Contact = contactValue;
			result.Entry.TotalPriceExVat = totalPriceExVatValue;
			result.Entry.TotalVat = totalPriceVat;
			result.Entry.InvoiceNumber = invoiceNumber.ToString();
			result.Entry.OrderDate = s_date;
			result.Entry.IncludeVatOnAllArticles = allItemsIncludeVat != 0;


			double numberOfArticlesRows = 0;
			// The loop walks indexes 0 up to the count minus one, and r is stored as RowNumber,
			// which OrderCreateNote uses as its artDic key.
			Api.AdkGetDouble(orderData, 104, ref numberOfArticlesRows);
			int tmpRow = 0;
			for (int r = 0; r < numberOfArticlesRows; r++)
			{
				this.error = Api.AdkGetData(orderData, 103, r, ref tmpRow);
				if (error.lRc != 0)
				{
					string errorText = new string(' ', 200);
					int errorType = 0;
					Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
					result.Status = ResultStatusEnum.Error;
					result.Message = errorText;
				}
				String articleNumber = new String(' ', 16);
				Api.AdkGetStr(tmpRow, 0, ref articleNumber, 16);
				String articleText = new String(' ', 60);
				Api.AdkGetStr(tmpRow, 14, ref articleText, 60);
				double articleQuantity = 0;
				Api.AdkGetDouble(tmpRow, 3, ref articleQuantity);
				double articleDeliverQuantity = 0;
				Api.AdkGetDouble(tmpRow, 2, ref articleDeliverQuantity);
				double articleTotalPriceExlVat = 0;
				Api.AdkGetDouble(tmpRow, 9, ref articleTotalPriceExlVat);
				double discount = 0;
				Api.AdkGetDouble(tmpRow, 7, ref discount);
				int discountType = 0;
				Api.AdkGetBool(tmpRow, 8, ref discountType);
				String vatString = new string(' ', 16);
				Api.AdkGetStr(tmpRow, 16, ref vatString, 16);
				String orderTextColumn = new string(' ', 16);
				Api.AdkGetStr(tmpRow, 19, ref orderTextColumn, 16);

				// An unknown VAT code is added with value 0, so the dictionary lookup in the
				// initializer below never throws KeyNotFoundException.
				if (!vatPercentageDictionary.ContainsKey(vatString))
				{
					vatPercentageDictionary.Add(vatString, 0);
				}

				// A row becomes an Item only when its field 19 reads "" and its article number is
				// not "". Text rows written by AddTextRow carry "T" in field 19 and are left out.
				if (!((orderTextColumn != "") || articleNumber == ""))
                {
					result.Entry.Items.Add(new Item
					{
						ArticleNumber = articleNumber,
						ArticleText = articleText,
						Quantity = articleQuantity,
						TotalPriceExlVat = articleTotalPriceExlVat,
						Discount = discount,
						DeliveredQuantity = articleDeliverQuantity,
						DiscountType = (discountType == 1 ? DiscountTypeEnum.Amount : DiscountTypeEnum.Percent),
						Vat = vatPercentageDictionary[vatString],
						VatIncluded = result.Entry.IncludeVatOnAllArticles,
						RowNumber = r
					});
				}
			}
			log.Debug("OrderGet\n" + result.ToString());
			return result;
		}
		/// <summary>
		/// Builds a new order for the customer, dated today: a header text row, one text row per
		/// line of OrderText, then each item followed by its own text row when it has
		/// AdditionalText. It works on its own handle rather than orderData and deletes that handle
		/// at the end. Prices are written VAT-inclusive or exclusive by the customer's price list,
		/// and the saved order is then marked printed and delivered.
		/// </summary>
		public OrderAddResult OrderAdd(Order newOrder)
		{
			OrderAddResult result = new OrderAddResult();
			result.Status = ResultStatusEnum.Ok;
			result.Message = "";

			// Looks up the customer through customerData and reads its price list's VAT flag; an
			// unknown customer yields false, so net prices are written.
			bool vatIncluded = VatIncludedForCustomer(newOrder.CustomerNumber);

			// Create order
			int currentOrder = Api.AdkCreateData(2);
			string customerNumberTemp = newOrder.CustomerNumber;
			error = Api.AdkSetStr(currentOrder, 14, ref customerNumberTemp);
			
			int deliverDate = 0; 
			// Today's date is formatted as yyyy-MM-dd and converted by AdkDateToLong into the
			// numeric form that AdkSetDate takes.
			string deliverDateString = string.Format("{0:yyyy-MM-dd}", DateTime.Now);
			error = Api.AdkDateToLong(ref deliverDateString, ref deliverDate);
			error = Api.AdkSetDate(currentOrder, 8, deliverDate);

			// nPlusRows counts the extra text rows so the row block can be sized up front. For
			// example, two items, an OrderText of two lines and one item with AdditionalText give
			// 2 + 1 + 2 + 1 = 6 rows.
			int nPlusRows = 0;
			if ((newOrder.OrderText != null) & newOrder.OrderText != "")
			{
			    string[] textRows = newOrder.OrderText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
				nPlusRows += textRows.Count();
			}
			foreach (Item row in newOrder.Items)
			{
				if (row.AdditionalText != null && row.AdditionalText != "")
				{
					nPlusRows++;
				}
			}

			int rows = Api.AdkCreateDataRow(3, newOrder.Items.Count + 1 + nPlusRows); // +1 is for the header row
			// rowNumber is the next free index in the block. Every row written below advances it
			// by one, so it ends at the size computed above.
			int rowNumber = 0;
			// Row 0 is the header text, built from newOrder.OrderNumber.
			AddTextRow("Följesedel #" + newOrder.OrderNumber, rowNumber, rows);
			rowNumber++;

			if (newOrder.OrderText != null && newOrder.OrderText != "")
			{
				string[] textRows = newOrder.OrderText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
				foreach (string text in textRows)
				{
					AddTextRow(text, rowNumber, rows);
					rowNumber++;
				}
			}

			foreach (Item row in newOrder.Items)
			{
				// Each item takes the next row, and fields 3 and 2 both receive the quantity.
				// Every set is checked at once, so a rejected article number throws with that
				// number in the message.
				int currentRow = Api.AdkGetDataRow(rows, rowNumber);
				rowNumber++;
				string currentArticleNumber = row.ArticleNumber;
				error = Api.AdkSetStr(currentRow, 0, ref currentArticleNumber);
				CheckForErrors("artNum: [" + currentArticleNumber + "]");

				error = Api.AdkSetDouble(currentRow, 3, row.Quantity);
				CheckForErrors("quantity2");

				error = Api.AdkSetDouble(currentRow, 2, row.Quantity);
				CheckForErrors("quantity1");
				double price;
				if (vatIncluded)
				{
					// The price is rounded to two decimals before writing; for example, 19.999
					// becomes 20.00.
					price = Math.Round(row.TotalPriceIncVat, 2);
					error = Api.AdkSetDouble(currentRow, 5, price);
				}
				else
				{
					price = Math.Round(row.TotalPriceExlVat, 2);
					error = Api.AdkSetDouble(currentRow, 5, price);
				}
				CheckForErrors("price");

				if (row.Discount > 0)
				{
					if (vatIncluded && row.DiscountType == DiscountTypeEnum.Amount)
					{
						// When the customer's price list includes VAT, an amount discount is scaled
						// by the row VAT. Example: Discount 10 with Vat 25 gives 10 × 1.25 = 12.50.
						double discount = Math.Round(row.Discount * (1 + (row.Vat / 100)), 2);
						error = Api.AdkSetDouble(currentRow, 7, discount);
					}
					else
					{
						double discount = Math.Round(row.Discount, 2);
						error = Api.AdkSetDouble(currentRow, 7, discount);
					}
					// Field 8 (1 for an amount, 0 for a percent) is set only when a discount was
					// written; rows without a discount leave fields 7 and 8 untouched.
					error = Api.AdkSetBool(currentRow, 8, row.DiscountType == DiscountTypeEnum.Amount ? 1 : 0);
				}
				if (row.AdditionalText != null && row.AdditionalText != "")
				{
					// The additional text row is placed directly after its item row, and rowNumber
					// advances past it.
					AddTextRow(row.AdditionalText, rowNumber, rows);
					rowNumber++;
				}
			}
			// The filled row block is attached to the order, and field 104 gets the same row count
			// that sized the block.
			error = Api.AdkSetData(currentOrder, 103, rows);
			CheckForErrors("setRows");
			double nRows = newOrder.Items.Count + 1 + nPlusRows;
			error = Api.AdkSetDouble(currentOrder, 104, nRows);
			CheckForErrors("nRows");

			// A failed add is recorded on the result rather than thrown; the code still reads
			// field 0 and runs the updates below.
			error = Api.AdkAdd(currentOrder);
			if (error.lRc != 0)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error [OrderAdd: " + newOrder.CustomerNumber + "]: " + errorText);
				result.Status = ResultStatusEnum.Error;
				result.Message = errorText;
			}
			double orderNumberResult = 0.0;
			Api.AdkGetDouble(currentOrder, 0, ref orderNumberResult);

			// Mark the order as printed and delivered

			error = Api.AdkSetBool(currentOrder, 6, 1);
			error = Api.AdkUpdate(currentOrder);
			this.CheckForErrors("update");

			error = Api.AdkSetBool(currentOrder, 10, 1);
			error = Api.AdkUpdate(currentOrder);
			this.CheckForErrors("update");

			// Releases the order handle created at the start; it is not one of the shared handles,
			// so nothing else refers to it.
			error = Api.AdkDeleteStruct(currentOrder);
			this.CheckForErrors("deleteStruct");

			result.OrderId = orderNumberResult.ToString();

			log.Debug("OrderAdd\n" + result.ToString());

			return result;
		}

		/// <summary>
		/// Gets the numbers of the articles whose number, name or barcode match the regular
		/// expression; an empty text gives every article.
		/// </summary>
		public QueryResult ArticleQuery(string queryString)
		{
			log.Debug("ArticleQuery called with queryString: " + queryString);
			// Fields 1 and 67 are the ones ArticleGet reads as the name and the barcode.
			return QueryKeys(articleData, queryString, 1, 67);
		}

		/// <summary>
		/// Gets the numbers of the invoices and delivery notes whose number, customer number or
		/// customer name match the regular expression; an empty text gives every note.
		/// </summary>
		public QueryResult NoteQuery(string queryString)
		{
			log.Debug("NoteQuery called with queryString: " + queryString);
			// Passing invoiceData makes QueryKeys read the key as a number; field 14 is the one
			// NoteGet reads as the customer number.
			return QueryKeys(invoiceData, queryString, 14, 15);
		}

		/// <summary>
		/// Gets an invoice or delivery note with its customer, date, text and article rows.
		/// </summary>
		public NoteGetResult NoteGet(string noteNumber)
		{
			log.Debug("NoteGet called with noteNumber: " + noteNumber);
			NoteGetResult result = new NoteGetResult();
			// FindNumber parses the text and finds the note by number, and Failed returns early
			// with Error on a miss.
			FindNumber(invoiceData, noteNumber);
			if (Failed(result))
			{
				return result;
			}
			string customerNumberValue = new string(' ', 16);
			Api.AdkGetStr(invoiceData, 14, ref customerNumberValue, 16);
			string textValue = new string(' ', 60);
			Api.AdkGetStr(invoiceData, 28, ref textValue, 60);
			int i_date = 0;
			string s_date = new string(' ', 11);
			Api.AdkGetDate(invoiceData, 8, ref i_date);
			Api.AdkLongToDate(i_date, ref s_date, 11);
			// Convert.ToDateTime has no catch here, unlike in ArticleGet, so date text that cannot
			// be parsed throws to the caller.
			result.Entry = new Note { CustomerId = customerNumberValue, Text = textValue, NoteTime = Convert.ToDateTime(s_date), Items = new List<Item>() };

			double numberOfRows = 0;
			Api.AdkGetDouble(invoiceData, 104, ref numberOfRows);
			int tmpRow = 0;
			// Only rows with a non-empty article number become Items, and r is kept as RowNumber.
			for (int r = 0; r < numberOfRows; r++)
			{
				Api.AdkGetData(invoiceData, 103, r, ref tmpRow);
				String articleNumber = new String(' ', 16);
				Api.AdkGetStr(tmpRow, 0, ref articleNumber, 16);
				String articleText = new String(' ', 60);
				Api.AdkGetStr(tmpRow, 14, ref articleText, 60);
				double articleQuantity = 0;
				Api.AdkGetDouble(tmpRow, 3, ref articleQuantity);
				double discount = 0;
				Api.AdkGetDouble(tmpRow, 7, ref discount);
				double articleTotalPriceExlVat = 0;
				Api.AdkGetDouble(tmpRow, 9, ref articleTotalPriceExlVat);
				if (articleNumber != "")
				{
					result.Entry.Items.Add(new Item { ArticleNumber = articleNumber, ArticleText = articleText, Quantity = articleQuantity, TotalPriceExlVat = articleTotalPriceExlVat, Discount = discount, RowNumber = r });
				}
			}
			log.Debug("NoteGet\n" + result.ToString());
			return result;
		}

		/// <summary>
		/// Creates a new invoice or delivery note for the customer, dated today, with the note's
		/// text and one row for each item, and returns its Visma number.
		/// </summary>
		public NoteAddResult NoteAdd(Note newNote)
		{
			NoteAddResult result = new NoteAddResult();
			// This runs before the note handle exists and moves customerData to the customer; an
			// unknown customer gives net prices.
			bool vatIncluded = VatIncludedForCustomer(newNote.CustomerId);

			int currentNote = Api.AdkCreateData(6);
			string customerNumberTemp = newNote.CustomerId;
			error = Api.AdkSetStr(currentNote, 14, ref customerNumberTemp);
			string noteType = DataJunction.ServiceConfig.VismaImportAsInvoice ? "F" : "N";
			error = Api.AdkSetStr(currentNote, 13, ref noteType);
			// A null Text is written as an empty string.
			string noteText = newNote.Text ?? "";
			error = Api.AdkSetStr(currentNote, 28, ref noteText);
			int noteDate = 0;
			string noteDateString = string.Format("{0:yyyy-MM-dd}", DateTime.Now);
			error = Api.AdkDateToLong(ref noteDateString, ref noteDate);
			error = Api.AdkSetDate(currentNote, 8, noteDate);

			// The row block holds exactly one row per item, with no header row; an empty Items
			// list gives zero rows and the loop is skipped.
			int rows = Api.AdkCreateDataRow(7, newNote.Items.Count);
			for (int r = 0; r < newNote.Items.Count; r++)
			{
				Item row = newNote.Items[r];
				int currentRow = Api.AdkGetDataRow(rows, r);
				string currentArticleNumber = row.ArticleNumber;
				error = Api.AdkSetStr(currentRow, 0, ref currentArticleNumber);
				CheckForErrors("artNum: [" + currentArticleNumber + "]");
				error = Api.AdkSetDouble(currentRow, 3, row.Quantity);
				error = Api.AdkSetDouble(currentRow, 2, row.Quantity);
				// Writes the gross or net price by the customer's price list, rounded to two
				// decimals.
				error = Api.AdkSetDouble(currentRow, 5, Math.Round(vatIncluded ? row.TotalPriceIncVat : row.TotalPriceExlVat, 2));
				CheckForErrors("price");
			}
			error = Api.AdkSetData(currentNote, 103, rows);
			CheckForErrors("setRows");
			error = Api.AdkSetDouble(currentNote, 104, newNote.Items.Count);
			CheckForErrors("nRows");

			error = Api.AdkAdd(currentNote);
			// The number is read back only when AdkAdd succeeded; otherwise the result carries
			// Error and Visma's text, and NoteId stays unset.
			if (!Failed(result))
			{
				double noteNumberResult = 0.0;
				Api.AdkGetDouble(currentNote, 0, ref noteNumberResult);
				result.NoteId = noteNumberResult.ToString();
			}
			// The note handle is released on both paths.
			Api.AdkDeleteStruct(currentNote);

			log.Debug("NoteAdd\n" + result.ToString());
			return result;
		}

		/// <summary>
		/// Marks the order delivered and returns its number.
		/// </summary>
		public OrderDeliveredResult OrderDelivered(string orderNumber)
		{
			log.Debug("OrderDelivered called with orderNumber: " + orderNumber);
			OrderDeliveredResult result = new OrderDeliveredResult();
			// FindNumber leaves the find's code in error, and only a successful find sets field 10
			// and saves.
			double orderNumberLocal = FindNumber(orderData, orderNumber);
			if (error.lRc == 0)
			{
				error = Api.AdkSetBool(orderData, 10, 1);
				error = Api.AdkUpdate(orderData);
			}
			// Failed sees the code of the find or, when the find succeeded, the code of AdkUpdate.
			if (!Failed(result))
			{
				result.OrderId = orderNumberLocal.ToString();
			}
			return result;
		}
		#endregion Public visma api methods

		#region Convenience methods

		/// <summary>
		/// Writes a text row into slot rowNumber of the row block pRows: field 19 gets "T" and
		/// field 14 gets the text cut to 60 characters, so a 75-character text keeps only its first
		/// 60. A null text returns without touching the row. Set failures throw through
		/// CheckForErrors.
		/// </summary>
		void AddTextRow(string text, int rowNumber, int pRows)
		{
			if (text == null)
			{
				return;
			}
			int currentRow = Api.AdkGetDataRow(pRows, rowNumber);
			string rowType = "T";
			if (text.Length > 60)
			{
				text = text.Substring(0, 60);
			}
			error = Api.AdkSetStr(currentRow, 19, ref rowType);
			CheckForErrors("AddTextRow1");

			error = Api.AdkSetStr(currentRow, 14, ref text);
			CheckForErrors("AddTextRow2");
		}


		/// <summary>
		/// Finds the customer and checks whether the price list in its field 43 includes VAT. A
		/// missing customer, a price list cache never loaded or an unknown id all give false. The
		/// method leaves customerData positioned on that customer.
		/// </summary>
		private bool VatIncludedForCustomer(string customer)
		{
			string customerTemp = customer;
			Api.AdkSetStr(customerData, 0, ref customerTemp);
			error = Api.AdkFind(customerData);
			if (error.lRc != 0 /*record not found*/)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma error: " + errorText);
				return false;
			}
			string valueString = new string(' ', 16);
			Api.AdkGetStr(customerData, 43, ref valueString, 16);
			LoadPriceList();
			return VatIncluded(valueString);
		}

		/// <summary>
		/// Returns the cached description for the id, or the id itself when the cache is null or
		/// lacks the id.
		/// </summary>
		private string GetGroupName(string groupId)
		{
			if (groups != null && groups.ContainsKey(groupId))
			{
				return groups[groupId].Description;
			}
			else
			{
				return groupId;
			}
		}

		/// <summary>
		/// Load the group list
		/// Cached for 60 min
		/// </summary>
		private void LoadGroupList()
		{
			// Reloads when the last successful load is more than 60 minutes old. A failed AdkFirst
			// returns without touching the timestamp or the existing dictionary, so the old data
			// stays in use and the next call retries.
			if (groupListLastRetrieve < DateTime.Now.AddMinutes(-60))
			{
				log.Debug("Loading group list");
				error = Api.AdkFirst(groupData);
				if (error.lRc != 0 /*record not found*/)
				{
					string errorText = new string(' ', 200);
					int errorType = 0;
					Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
					log.Debug("Visma error: " + errorText);
					return;
				}
				groupListLastRetrieve = DateTime.Now;
				// A new dictionary replaces the old one, so entries no longer returned by Visma
				// disappear on reload.
				groups = new Data.GroupDictionary();
				while (error.lRc == 0)
				{
					string groupId = new string(' ', 6);
					string groupDescription = new string(' ', 25);
					Api.AdkGetStr(groupData, 0, ref groupId, 6);
					Api.AdkGetStr(groupData, 1, ref groupDescription, 25);
					groups.Add(new Data.VismaGroupEntry{Id = groupId, Description = groupDescription});
					error = Api.AdkNext(groupData);
				}
				log.Debug("Retrieved group list of #" + groups.Keys.Count() + " entries.");
			}
		}

		/// <summary>
		/// Returns true only when the price list cache is loaded, holds the id and marks that list
		/// VAT-inclusive.
		/// </summary>
		private bool VatIncluded(string priceList)
		{
			if (pricelists != null && pricelists.ContainsKey(priceList) && pricelists[priceList].VatIncluded)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Loads the pricelist list
		/// Cached for 60 min
		/// </summary>
		private void LoadPriceList()
		{
			// Follows the same hourly rule as LoadGroupList, but nothing is logged on a successful
			// load.
			if (priceListLastRetrieve < DateTime.Now.AddMinutes(-60))
			{
				error = Api.AdkFirst(pricelistData);
				if (error.lRc != 0 /*record not found*/)
				{
					string errorText = new string(' ', 200);
					int errorType = 0;
					Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
					log.Debug("Visma error: " + errorText);
					return;
				}
				priceListLastRetrieve = DateTime.Now;
				pricelists = new Data.PriceListDictionary();
				while (error.lRc == 0)
				{
					string priceListId = new string(' ', 8);
					string priceListDescription = new string(' ', 25);
					int vatIn = 0;
					bool vatInBool = false;
					Api.AdkGetStr(pricelistData, 0, ref priceListId, 8);
					Api.AdkGetStr(pricelistData, 1, ref priceListDescription, 25);
					Api.AdkGetBool(pricelistData,  4, ref vatIn);
					// Any nonzero flag from AdkGetBool counts as VAT-inclusive.
					if (vatIn != 0)
					{
						vatInBool = true;
					}

					pricelists.Add(new Data.VismaPriceListEntry { Id = priceListId, Description = priceListDescription, VatIncluded = vatInBool });
					error = Api.AdkNext(pricelistData);
				}
			}
		}

		/// <summary>
		/// Translate an accountId to a account
		/// </summary>
		/// <param name="accountId"></param>
		/// <returns></returns>
		private string GetAccount(string accountId)
		{
			if ( accounts != null && accounts.ContainsKey(accountId))
			{
				return accounts[accountId].SalesAccount;
			}
			else
			{
				return accountId;
			}
		}

		/// <summary>
		/// Download the accountlist
		/// Cached for 60 min
		/// </summary>
		private void LoadAccountList()
		{
			// Follows the same hourly cache rule as the other lists; field 2 holds the sales
			// account that GetAccount returns.
			if (accoutListLastRetrieve < DateTime.Now.AddMinutes(-60))
			{
				log.Debug("Loading group list");
				error = Api.AdkFirst(accountData);
				if (error.lRc != 0 /*record not found*/)
				{
					string errorText = new string(' ', 200);
					int errorType = 0;
					Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
					log.Debug("Visma error: " + errorText);
					return;
				}
				accoutListLastRetrieve = DateTime.Now;
				accounts = new Data.AccountDictionary();
				while (error.lRc == 0)
				{
					string accountId = new string(' ', 6);
					string accountDescription = new string(' ', 25);
					string salesAccount = new string(' ', 6);
					Api.AdkGetStr(accountData, 0, ref accountId, 6);
					Api.AdkGetStr(accountData, 1, ref accountDescription, 25);
					Api.AdkGetStr(accountData, 2, ref salesAccount, 6);
					accounts.Add(new Data.VismaAccountEntry { Id = accountId, Description = accountDescription, SalesAccount = salesAccount });
					error = Api.AdkNext(accountData);
				}
				log.Debug("Retrieved acount list of #" + accounts.Keys.Count() + " entries.");
			}

		}

		/// <summary>
		/// Walks every record of the handle and lists the key of each one whose key or text fields
		/// match the regular expression, ignoring case. An empty text lists them all.
		/// </summary>
		private QueryResult QueryKeys(int pData, string queryString, params int[] textFields)
		{
			QueryResult result = new QueryResult();
			// The pattern ignores case, and a null queryString makes the Regex constructor throw.
			Regex queryRegex = new Regex(queryString, RegexOptions.IgnoreCase);
			// The loop condition reuses the shared error field, so after the loop it holds the
			// code that ended the scan.
			for (error = Api.AdkFirst(pData); error.lRc == 0; error = Api.AdkNext(pData))
			{
				string key = new string(' ', 16);
				// Invoice records are keyed by a number turned into text such as "1501"; other
				// kinds of record are read as a 16-character string.
				if (pData == invoiceData)
				{
					double number = 0;
					Api.AdkGetDouble(pData, 0, ref number);
					key = number.ToString();
				}
				else
				{
					Api.AdkGetStr(pData, 0, ref key, 16);
				}
				// An empty query matches without reading any text field. Otherwise the key is
				// tested first, and Any reads the text fields one by one only until one matches;
				// for example, query 12 with key 4120 matches on the key and reads no text field.
				bool match = queryString == String.Empty || queryRegex.IsMatch(key) || textFields.Any(field =>
				{
					string value = new string(' ', 50);
					Api.AdkGetStr(pData, field, ref value, 50);
					return queryRegex.IsMatch(value);
				});
				if (match)
				{
					result.ResultList.Add(key);
				}
			}
			log.Debug("Retrieved list of #" + result.ResultList.Count + " entries.");
			return result;
		}

		/// <summary>
		/// Finds the record whose number the text gives and returns that number; error holds the
		/// result of the find.
		/// </summary>
		private double FindNumber(int pData, string number)
		{
			double value = 0;
			// TryParse uses the current culture. Text that does not parse leaves value at 0, so
			// the find then runs for number 0.
			double.TryParse(number, out value);
			Api.AdkSetDouble(pData, 0, value);
			error = Api.AdkFind(pData);
			return value;
		}

		/// <summary>
		/// When the last Adk call failed, sets Error and Visma's text on the result and returns true.
		/// </summary>
		private bool Failed(Result result)
		{
			// Returns false on success without touching the result.
			if (error.lRc == 0)
			{
				return false;
			}
			string errorText = new string(' ', 200);
			Api.AdkGetErrorText(ref error, 0, ref errorText, 200);
			log.Debug("Visma error: " + errorText);
			result.Status = ResultStatusEnum.Error;
			result.Message = errorText;
			return true;
		}

		/// <summary>
		/// Throws with Visma's error text when the stored code is nonzero. Unlike Failed, this ends
		/// the calling method instead of filling a result.
		/// </summary>
		private void CheckForErrors()
		{
			if (error.lRc != 0)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
				log.Debug("Visma Error: "+errorText);
				throw new Exception("Error from Visma " + errorText);
			}
		}
		/// <summary>
		/// Same as the overload above, but the caller's reference text, such as "nRows", is added
		/// to both the log line and the exception message.
		/// </summary>
		private void CheckForErrors(string xtraMessage)
		{
			if (error.lRc != 0)
			{
				string errorText = new string(' ', 200);
				int errorType = 0;
				Api.AdkGetErrorText(ref error, errorType, ref errorText, 200);
                log.Debug("Visma Error: " + errorText + " Reference: " + xtraMessage);
				throw new Exception("Error from Visma. " + errorText + " Reference: " + xtraMessage);
			}
		}
		

		#endregion Convenience methods
		#endregion Methods
    }
}
