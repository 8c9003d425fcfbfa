/*
 * Represents one article with its details, per-price-list prices and stock figures, and turns it
 * into export forms. Every instance shares three static lookup tables: Groups, Accounts and Units.
 * Each must be assigned before GroupId, AccountId or UnitId is set, because each setter copies the
 * matching description or sales account at that moment. An id set while its table is null is
 * copied raw instead. SetPrice stores a price in Prices and derives its counterpart from Vat.
 * ToString, Describe and ToExportArticleEntry give a §-delimited line, a readable dump and an
 * ExportArticleEntry.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class VismaArticleEntry
    {
        /// <summary>
        /// These are static, so reassigning one affects every entry, but names already copied into
        /// existing entries are not refreshed.
        /// </summary>
        public static GroupDictionary Groups { get; set; }
        public static AccountDictionary Accounts { get; set; }
        public static UnitDictionary Units { get; set; }

        /// <summary>
        /// The constructor leaves _unitId null, while the other two backing fields start empty.
        /// </summary>
        private string _groupId;
        private string _accountId;
        private string _unitId;

        public string ArticleNumber { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public double Vat { get; set; }
        public double CostPrice { get; set; }
        public string Barcode { get; set; }
        public bool Active { get; set; }
        public DateTime LastModified { get; set; }
        public string GroupName { get; set; }
        public string SalesAccount { get; set; }
        public PriceListPriceDictionary Prices { get; set; }

        // #263 Lager/Lagerständ
        public double QuantityInStock { get; set; }
        public double QuantityReserved { get; set; }
        public bool IsStockGoods { get; set; }

        public double UnitDecimalFigures
        {
            get
            {
                // Falls back to 4.0 when Units is unset, when no unit id has been assigned, or
                // when the id is not in Units.
                if ( Units != null && _unitId != null && Units.ContainsKey(_unitId) )
                {
                    return Units[_unitId].DecimalFigures;
                }
                return 4.0;
            }
        }

        public string UnitId
        {
            get { return _unitId; }
            set
            {
                _unitId = value;
                // ContainsKey throws on a null Id once Units is set. Unit gets the unit's
                // description, as GroupName gets the group's.
                if (Units != null && Units.ContainsKey(_unitId))
                {
                    Unit = Units[_unitId].Description;
                }
                else
                {
                    // Example: an id "st" missing from Units gives Unit "st", so Unit may hold an
                    // id rather than a description.
                    Unit = _unitId;
                }
            }
        }

        // GroupId Property
        public string GroupId
        {
            get { return _groupId; }
            set
            {
                // The description is copied once here, so later edits to Groups do not reach
                // GroupName; without a match, GroupName takes the id itself.
                _groupId = value;
                if (Groups != null && Groups.ContainsKey(_groupId))
                {
                    GroupName = Groups[_groupId].Description;
                }
                else
                {
                    GroupName = _groupId;
                }
            }
        }

        // AccountId Property
        public string AccountId
        {
            get { return _accountId; }
            set
            {
                _accountId = value;
                // SalesAccount takes the looked-up account's sales account when one is found;
                // otherwise it takes the id itself.
                if (Accounts != null && Accounts.ContainsKey(_accountId))
                {
                    SalesAccount = Accounts[_accountId].SalesAccount;
                }
                else
                {
                    SalesAccount = _accountId;
                }
            }
        }

        /// <summary>
        /// Strings start empty so that GetHashCode and the equality checks meet no null on a fresh
        /// entry; UnitId is not set here.
        /// </summary>
        public VismaArticleEntry()
        {
            ArticleNumber = "";
            Name = "";
            Description = "";
            Unit = "";
            Vat = 0.0d;
            CostPrice = 0.0d;
            Barcode = "";
            Active = false;
            LastModified = new DateTime(1970, 1, 1);
            SalesAccount = "";
            GroupName = "";
            _groupId = "";
            _accountId = "";

            // Starts empty; SetPrice adds one entry per price list id.
            Prices = new PriceListPriceDictionary();
        }

        public void SetPrice(double price, double vat, bool vatIncluded, string priceListId)
        {
            // Vat is assigned before either helper runs, because both derive the second price from
            // it. It applies to the whole article, not to a single price list.
            Vat = vat;

            // Example: price 125 and vat 25 with vatIncluded true store IncVat 125 and ExVat 100;
            // with vatIncluded false they store ExVat 125 and IncVat 156.25.
            if (vatIncluded)
                SetPriceWithVat(price, priceListId);
            else
                SetPriceWithoutVat(price, priceListId);
        }

        public override int GetHashCode()
        {
            // Hashes the fields Equals compares, so equal entries hash alike. Any null string field
            // throws here.
            return _groupId.GetHashCode() ^ _accountId.GetHashCode() ^ ArticleNumber.GetHashCode() ^ Name.GetHashCode() ^ Description.GetHashCode() ^ Unit.GetHashCode() ^ Vat.GetHashCode() ^ CostPrice.GetHashCode() ^ Barcode.GetHashCode() ^ Active.GetHashCode() ^ LastModified.GetHashCode() ^ GroupName.GetHashCode() ^ SalesAccount.GetHashCode();
        }

        /// <summary>
        /// Compares the same fields GetHashCode uses, so Prices, UnitId and the stock figures are
        /// ignored; two entries that differ only in price are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else
            {
                VismaArticleEntry temp = obj as VismaArticleEntry;
                if (temp == null)
                {
                    return false;
                }
                else
                {
                    return _groupId == temp.GroupId && _accountId == temp._accountId && ArticleNumber == temp.ArticleNumber && Name == temp.Name && Description == temp.Description && Unit == temp.Unit && Vat == temp.Vat && CostPrice == temp.CostPrice && Barcode == temp.Barcode && Active == temp.Active && LastModified == temp.LastModified && GroupName == temp.GroupName && SalesAccount == temp.SalesAccount;
                }
            }
        }

        /// <summary>
        /// Typed overload with the same comparison; the compiler picks it when the argument is
        /// statically a VismaArticleEntry.
        /// </summary>
        public bool Equals(VismaArticleEntry a)
        {
            if (a == null)
            {
                return false;
            }
            else
            {
                return _groupId == a.GroupId && _accountId == a._accountId && ArticleNumber == a.ArticleNumber && Name == a.Name && Description == a.Description && Unit == a.Unit && Vat == a.Vat && CostPrice == a.CostPrice && Barcode == a.Barcode && Active == a.Active && LastModified == a.LastModified && GroupName == a.GroupName && SalesAccount == a.SalesAccount;
            }
        }
        /*
         * Export format: ArticleNumber § HashCode § Active § Name § Description § Barcode § Unit § GroupName § SalesAccount § CostPrice § (PriceExVat)§ (PriceIncVat)§ Vat§	LastModified
         */
        public override string ToString()
        {
            // The second column is GetHashCode, so this throws if any hashed string is null.
            // Numbers and LastModified are formatted with the current culture, so decimal
            // separators and date layout depend on the machine.
            return String.Format("{0}§{1}§{2}§{3}§" +
                                 "{4}§{5}§{6}§{7}§" +
                                 "{8}§{9}§{10}§{11}§" +
                                 "{12}§{13}",
                ArticleNumber, GetHashCode(), Active, Name,
                Description, Barcode, Unit, GroupName,
                SalesAccount, CostPrice, "PriceExVat", "PriceIncVat",
                Vat, LastModified);
        }

        public string Describe()
        {
            // Collects every price list's amounts, each followed by a space, in the current
            // culture's currency format; with no prices, both strings stay empty.
            string priceIncVat = "";
            string priceExVat = "";
            // Dictionary enumeration order decides the order of the amounts, so it need not match
            // any price list order.
            foreach (PriceListPrice p in Prices.Values)
            {
                priceIncVat += p.IncVat.ToString("C") + " ";
                priceExVat += p.ExVat.ToString("C") + " ";
            }

            return String.Format("ArticleNumber: [{0}], Active: [{2}], Name: [{3}], Description: [{4}], Barcode: [{5}], Unit: [{6}], GroupName: [{7}], SalesAccount: [{8}], CostPrice: [{9}], PriceExVat: [{10}], PriceIncVat: [{11}], Vat: [{12}], LastModified: [{13}], IsStockGoods: [{14}], QuantityInStock: [{15}], QuantityReserved: [{16}]",
                                ArticleNumber, GetHashCode(), Active, Name, Description, Barcode, Unit, GroupName, SalesAccount, CostPrice, priceExVat, priceIncVat, Vat, LastModified,
                                IsStockGoods, QuantityInStock, QuantityReserved);
        }

        private void SetPriceWithoutVat(double price, string PriceList)
        {
            // Vat is a percentage: Vat 25 gives a factor of 1.25, so a price of 80 stores ExVat 80
            // and IncVat 100.
            double vatAddition = (Vat / 100.0d) + 1.0d;

            Prices.SetExVat(PriceList, price);
            Prices.SetIncVat(PriceList, price * vatAddition);
        }

        private void SetPriceWithVat(double price, string priceList)
        {
            // With Vat 25, a price of 100 stores ExVat 80 and IncVat 100; a Vat of -100 gives a
            // zero factor, and double division then yields infinity or NaN rather than throwing.
            double vatAddition = (Vat / 100.0d) + 1.0d;

            Prices.SetExVat(priceList, price / vatAddition);
            Prices.SetIncVat(priceList, price);
        }

        /// <summary>
        ///     Publishes this <see cref="VismaArticleEntry"/> as <see cref="ExportArticleEntry"/> object.
        /// </summary>
        /// <returns>Publishes this <see cref="VismaArticleEntry"/> as <see cref="ExportArticleEntry"/> object.</returns>
        public ExportArticleEntry ToExportArticleEntry()
        {
            var exportArticleEntry = new ExportArticleEntry();

            exportArticleEntry.AccountId = this.AccountId;
            exportArticleEntry.Active = this.Active;
            exportArticleEntry.ArticleNumber = this.ArticleNumber;
            exportArticleEntry.Barcode = this.Barcode;
            // SalesAccount, LastModified and the stock figures are not copied to the export
            // object.
            exportArticleEntry.CostPrice = this.CostPrice;
            exportArticleEntry.Description = this.Description;
            exportArticleEntry.GroupId = this.GroupId;
            exportArticleEntry.GroupName = this.GroupName;
            exportArticleEntry.Name = this.Name;
            exportArticleEntry.Unit = this.Unit;
            exportArticleEntry.UnitId = this.UnitId;
            exportArticleEntry.Vat = this.Vat;
            // The list receives the same PriceListPrice objects held in Prices, so later SetPrice
            // calls on this entry also change the exported prices.
            exportArticleEntry.Prices = new List<PriceListPrice>();

            foreach (var priceListPriceEntry in this.Prices.Values)
            {
                exportArticleEntry.Prices.Add(priceListPriceEntry);
            }

            return exportArticleEntry;
        }
    }
}
