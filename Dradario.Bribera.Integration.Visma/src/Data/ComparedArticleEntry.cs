/*
 * Pairs one article as held in Visma with the same article as held in the central Lagerkoll store,
 * and decides whether the two differ and which side should be overwritten. Each property setter
 * stores its side and reruns Compare, which refreshes the hasDifference flag that Update reads.
 * Update picks the side to change from nulls and LastModified times. The Central and Visma getters
 * return either the stored entry or a fresh copy built from the other side, when that side is the
 * one to be updated. Prices are matched only through the price list named in the service
 * configuration.
 */
using System;
using System.Reflection;
using log4net;
using Dradario.Lagerkoll.CentralServiceLibrary;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    /// <summary>
    /// Represents one Visma "row", used to get Visma articles and compare them against Lagerkoll articles.
    ///     Can check if difference, check which is newest and more easy compare several article properties.
    /// </summary>
    public class ComparedArticleEntry
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null until the Central setter runs; the getter never returns null, because it builds a
        /// replacement when this is unset.
        /// </summary>
        private ArticleEntry centralEntry;

        /// <summary>
        /// Set only by the Visma setter, so it is true once a non-null Visma entry has been
        /// assigned, and false again if null is assigned.
        /// </summary>
        private bool existsInVisma;

        /// <summary>
        /// Cached result of the last Compare; Update relies on it, so it is only current after a
        /// setter has run.
        /// </summary>
        private bool hasDifference;
        private VismaArticleEntry vismaEntry;

        public ComparedArticleEntry()
        {
            centralEntry = null;
            vismaEntry = null;
            hasDifference = false;
            existsInVisma = false;
        }

        public bool ExistsInVisma
        {
            get
            {
                return existsInVisma;
            }
        }

        /// <summary>
        /// When no central entry is stored, or Update says central is the stale side, returns a new
        /// ArticleEntry copied from the Visma entry instead of the stored one, so callers receive
        /// the values to write to central.
        /// </summary>
        public ArticleEntry Central
        {
            get
            {
                if (null == centralEntry)
                {
                    return CreateCentralEntry();
                }

                if (Update == UpdateInEnum.Central)
                {
                    return CreateCentralEntry();
                }

                return centralEntry;
            }
            set
            {
                log.Debug("Adding Central entry for compare.");
                centralEntry = value;
                // Recomputing here keeps hasDifference, and with it Update and both getters, in
                // step with the newly assigned entry.
                Compare();
            }
        }

        /// <summary>
        /// Mirror of Central: with no stored Visma entry, or when Update names Visma, returns a new
        /// VismaArticleEntry built from the stored central entry, or an empty one if that is null
        /// too.
        /// </summary>
        public VismaArticleEntry Visma
        {
            get
            {
                if (null == vismaEntry)
                {
                    return CreateVismaEntry(centralEntry);
                }

                if (Update == UpdateInEnum.Visma)
                {
                    return CreateVismaEntry(centralEntry);
                }

                return vismaEntry;
            }
            set
            {
                log.Debug("Adding Visma entry for compare.");
                // Assigning null marks the article as absent from Visma and, through Compare,
                // flags a difference whenever a central entry is present.
                existsInVisma = null != value;
                vismaEntry = value;
                Compare();
            }
        }

        /// <summary>
        /// Both null gives no difference and exactly one null gives a difference. With both
        /// present, any mismatch among the ten compared fields sets the flag; other fields such as
        /// ArticleNumber and LastModified take no part.
        /// </summary>
        protected void Compare()
        {
            log.Debug("Comparing...");
            hasDifference = false;
            if (null == vismaEntry && null == centralEntry)
            {
                log.Debug("Both Central and Visma is null!");
                hasDifference = false;
                return;
            }
            else if (null == vismaEntry || null == centralEntry)
            {
                log.Debug("One of Central or Visma is null");
                hasDifference = true;
                return;
            }
            else
            {
                log.Debug(string.Format("\n" +
                                        "|[{0}]|[{1}]|\n" +
                                        "|[{2}]|[{3}]|\n" +
                                        "|[{4}]|[{5}]|\n" +
                                        "|[{6}]|[{7}]|\n" +
                                        "|[{8}]|[{9}]|\n" +
                                        "|[{10}]|[{11}]|\n" +
                                        "|[{12}]|[{13}]|\n" +
                                        "|[{14}]|[{15}]|\n" +
                                        "|[{16}]|[{17}]|\n" +
                                        "|[{18}]|[{19}]|\n", vismaEntry.Active, centralEntry.Active, vismaEntry.Barcode,
                    centralEntry.Barcode, Convert.ToDecimal(vismaEntry.CostPrice), centralEntry.CostPrice,
                    vismaEntry.Description
                    , centralEntry.Description, vismaEntry.GroupName, centralEntry.GroupName, vismaEntry.Name
                    , centralEntry.Name, vismaEntry.Unit, centralEntry.Unit, Convert.ToInt32(vismaEntry.Vat),
                    centralEntry.Vat, DefaultPriceIncVat(vismaEntry.Prices)
                    , centralEntry.PriceIncVat, DefaultPriceExVat(vismaEntry.Prices), centralEntry.PriceExVat));

                // Visma cost price and VAT are converted to the central types before comparing. A
                // Visma entry lacking the configured price list yields 0, so it matches a central
                // price of 0 but differs from any other.
                if (vismaEntry.Active != centralEntry.Active ||
                    vismaEntry.Barcode != centralEntry.Barcode ||
                    !decimal.Equals(Convert.ToDecimal(vismaEntry.CostPrice), centralEntry.CostPrice) ||
                    vismaEntry.Description != centralEntry.Description ||
                    vismaEntry.GroupName != centralEntry.GroupName ||
                    vismaEntry.Name != centralEntry.Name ||
                    vismaEntry.Unit != centralEntry.Unit ||
                    Convert.ToInt32(vismaEntry.Vat) != centralEntry.Vat ||
                    !decimal.Equals(DefaultPriceIncVat(vismaEntry.Prices), centralEntry.PriceIncVat) ||
                    !decimal.Equals(DefaultPriceExVat(vismaEntry.Prices), centralEntry.PriceExVat))
                {
                    hasDifference = true;
                }
            }

            log.Debug("Difference status: " + hasDifference);
        }

        /// <summary>
        /// Looks up the configured Visma price list by key and returns its price including VAT, or
        /// 0 when that list is absent.
        /// </summary>
        protected decimal DefaultPriceIncVat(PriceListPriceDictionary pList)
        {
            string defPriceList = DataJunction.ServiceConfig.VismaPriceList;
            if (pList.ContainsKey(defPriceList))
            {
                return Convert.ToDecimal(pList[defPriceList].IncVat);
            }
            return  new decimal(0);
        }

        /// <summary>
        /// Same lookup as DefaultPriceIncVat, but for the price excluding VAT.
        /// </summary>
        protected decimal DefaultPriceExVat(PriceListPriceDictionary pList)
        {
            string defPriceList = DataJunction.ServiceConfig.VismaPriceList;
            if (pList.ContainsKey(defPriceList))
            {
                return Convert.ToDecimal(pList[defPriceList].ExVat);
            }

            return new decimal(0);
        }

        /// <summary>
        /// Builds a dictionary holding a single price keyed by the configured price list, with both
        /// amounts rounded to two decimals; for example, 19.999 becomes 20.
        /// </summary>
        protected PriceListPriceDictionary DefaultVismaPrice(decimal priceIncVat, decimal priceExVat)
        {
            PriceListPriceDictionary pld = new PriceListPriceDictionary
            {
                new PriceListPrice
                {
                    ExVat = Math.Round(Convert.ToDouble(priceExVat), 2)
                    , IncVat = Math.Round(Convert.ToDouble(priceIncVat), 2)
                    , Id = DataJunction.ServiceConfig.VismaPriceList
                }
            };
            return pld;
        }

        /// <summary>
        /// Decides which side is stale: None without a difference, the missing side when one is
        /// null, and otherwise the side with the earlier LastModified. Example: Visma modified at
        /// 09:00 and central at 11:30 gives Visma, while equal times give Central.
        /// </summary>
        public UpdateInEnum Update
        {
            get
            {
                UpdateInEnum update = UpdateInEnum.None;

                if (!hasDifference)
                {
                    update = UpdateInEnum.None;
                }
                else if (null == vismaEntry && null == centralEntry)
                {
                    update = UpdateInEnum.None;
                }
                else if (null == vismaEntry && null != centralEntry)
                {
                    update = UpdateInEnum.Visma;
                }
                else if (null != vismaEntry && null == centralEntry)
                {
                    update = UpdateInEnum.Central;
                }
                else if (vismaEntry.LastModified < centralEntry.LastModified)
                {
                    update = UpdateInEnum.Visma;
                }
                else if (vismaEntry.LastModified >= centralEntry.LastModified)
                {
                    update = UpdateInEnum.Central;
                }

                return update;
            }
        }

        /// <summary>
        /// Copies the Visma fields into a new central entry, taking prices from the configured
        /// price list. LastModified is not copied, and with no Visma entry an empty ArticleEntry is
        /// returned.
        /// </summary>
        protected ArticleEntry CreateCentralEntry()
        {
            if (vismaEntry == null) return new ArticleEntry();
            ArticleEntry ae = new ArticleEntry
            {
                Active = vismaEntry.Active,
                ArticleNumber = vismaEntry.ArticleNumber,
                Barcode = vismaEntry.Barcode,
                CostPrice = (decimal)vismaEntry.CostPrice,
                Description = vismaEntry.Description,
                GroupName = vismaEntry.GroupName,
                Name = vismaEntry.Name,
                PriceIncVat = DefaultPriceIncVat(vismaEntry.Prices),
                PriceExVat = DefaultPriceExVat(vismaEntry.Prices),
                Unit = vismaEntry.Unit,
                Vat = Convert.ToInt32(vismaEntry.Vat)
            };
            return ae;
        }

        /// <summary>
        /// Copies a central entry into a new Visma entry whose Prices contain only the configured
        /// price list; a null input gives an empty VismaArticleEntry.
        /// </summary>
        protected VismaArticleEntry CreateVismaEntry(ArticleEntry entry)
        {
            if (null == entry)
            {
                return new VismaArticleEntry();
            }
            return new VismaArticleEntry
            {
                Active = entry.Active,
                ArticleNumber = entry.ArticleNumber,
                Barcode = entry.Barcode,
                CostPrice = Convert.ToDouble(entry.CostPrice),
                Description = entry.Description,
                GroupName = entry.GroupName,
                Name = entry.Name,
                Unit = entry.Unit,
                Vat = entry.Vat,
                Prices = DefaultVismaPrice(entry.PriceIncVat, entry.PriceExVat)
            };
        }

        public override string ToString()
        {
            // Reading Update here means the text reflects the last Compare result.
            return string.Format(" Update in: [{0}]", Update);
        }
    }
}
