/*
 * Holds the service's settings as one object that is read from and written to an XML file with
 * XmlSerializer, under a fixed root element name and namespace. Load builds it from disk.
 * CreateDirectories then needs LocalDataPath and LogFile set, turns both into full paths and
 * creates the folders if absent. CentralUrl assembles the central server address from three
 * settings. UnitDictionary reads VismaDefaultUnitCode through DataJunction.ServiceConfig.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;


namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    [XmlRoot(Namespace = "http://www.dradario.se/BRIBERA/3/Integration/Visma/ServiceConfigurationFile", ElementName = "ServiceConfiguration")]
    public class ServiceConfiguration
    {
        /// <summary>
        /// Shared log4net logger used by every instance and by the static Store and Load.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ServiceConfiguration));

        /// <summary>
        /// Both are rewritten to absolute paths by CreateDirectories.
        /// </summary>
        public string LocalDataPath { get; set; }
        public string LogFile { get; set; }
        public string ImportErrorFile { get; set; }

        public bool EnableArticleExport { get; set; }
        public bool EnableReceiptImport { get; set; }
        public bool EnableDataService { get; set; }
        public bool EnableCentralIntegration { get; set; }

        public string VismaSystemPath { get; set; }
        public string VismaCompanyPath { get; set; }
        public string VismaPriceList { get; set; }
        public string VismaDefaultCustomer { get; set; }
        public string VismaRoundingArticleNumber { get; set; }
        public int VismaArticleCacheTimeout { get; set; }
        public bool VismaImportAsInvoice { get; set; }
        public int VismaExportFrequency { get; set; }
        public int VismaImportFrequency { get; set; }

        public string VismaDefaultAccountingCode { get; set; }
        public string VismaDefaultGroupCode { get; set; }
        /// <summary>
        /// Fallback unit id returned by UnitDictionary.GetUnitId when no unit has the requested
        /// description.
        /// </summary>
        public string VismaDefaultUnitCode { get; set; }
        /// <summary>
        /// Only PaymentAccount gets a non-null default from the constructor; these lists and all
        /// string settings start null.
        /// </summary>
        public List<AccountCode> VismaAccountingCodes { get; set; }

        public string FtpServer { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public string FtpVismaPath { get; set; }
        public string FtpBriberaPath { get; set; }

        public string DataServiceHost { get; set; }
        public string DataServicePort { get; set; }
        public string FilterArticleNumber { get; set; }
        public string FilterArticleName { get; set; }
        public string FilterBarcode { get; set; }
        public string FilterGroupId { get; set; }
        public string FilterGroupName { get; set; }
        public string FilterAccountId { get; set; }
        public string FilterSalesAccount { get; set; }
        public string FilterVat { get; set; }
        public string FilterBlackListFile { get; set; }

        public List<AccountMapping> AccountTranslation { get; set; }
        public PaymentMethodAccounts PaymentAccount { get; set; }

        public string CentralServerName { get; set; }
        public bool CentralUseHttps { get; set; }
        public int CentralServicePort { get; set; }
        public string CentralUsername { get; set; }
        public string CentralPassword { get; set; }

        public long CentralMaxReceivedMessageSize { get; set; }
        public int CentralMaxBufferSize { get; set; }

        public DateTime CentralSyncInitialTime { get; set; }

        /// <summary>
        /// XmlSerializer runs this parameterless constructor before filling properties, so
        /// PaymentAccount is non-null even when the file omits it.
        /// </summary>
        public ServiceConfiguration()
        {
            // Initialize any things that should not be null
            PaymentAccount = new PaymentMethodAccounts();
        }

        public string CentralUrl()
        {
            string url = string.Format("{0}://{1}:{2}", CentralUseHttps ? "https" : "http", CentralServerName, CentralServicePort);

            log.Debug("Using this URL to Central: " + url);

            return url;
        }
        /// <summary>
        /// Serializes with the object's runtime type and overwrites any existing file at filename.
        /// </summary>
        public static void Store(ServiceConfiguration config, string filename)
        {
            log.Debug("Saving ServiceConfiguration to file [" + filename + "]");

            XmlSerializer serializer = new XmlSerializer(config.GetType());
            TextWriter writer = new StreamWriter(filename);
            serializer.Serialize(writer, config);
            writer.Close();
        }

        /// <summary>
        /// The file must exist, because FileMode.Open throws otherwise; a root element whose name
        /// or namespace does not match the XmlRoot attribute makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public static ServiceConfiguration Load(string filename)
        {
            log.Debug("Loading ServiceConfiguration from file [" + filename + "]");

            XmlSerializer serializer = new XmlSerializer(typeof(ServiceConfiguration));
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                // DTDs are rejected, and no external resources are resolved while reading.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                var s = (ServiceConfiguration)serializer.Deserialize(XmlReader.Create(fs, settings));
                fs.Close();
                return s;
            }
        }

        /// <summary>
        /// LocalDataPath is created as a folder itself, while for LogFile only its containing
        /// folder is created; a null or empty value makes DirectoryInfo or FileInfo throw.
        /// </summary>
        public void CreateDirectories()
        {
            LocalDataPath = CreateDirectory(LocalDataPath);

            // Example: LogFile "logs\service.log" with working directory C:\svc creates
            // C:\svc\logs and stores C:\svc\logs\service.log back into LogFile.
            FileInfo fi = new FileInfo(LogFile);
            CreateDirectory(fi.DirectoryName);
            LogFile = fi.FullName;
        }

        /// <summary>
        /// Returns the absolute form of dir whether or not it had to be created; Create also makes
        /// any missing parent folders.
        /// </summary>
        private string CreateDirectory(string dir)
        {
            DirectoryInfo directory = new DirectoryInfo(dir);
            log.Debug("Checking if directory [" + directory.FullName + "] exists.");

            if (!directory.Exists)
            {
                log.Debug("Creating directory [" + dir + "]");
                directory.Create();
            }

            return directory.FullName;
        }

        /// <summary>
        /// Shows only four path settings, so credentials and other values stay out of the text.
        /// </summary>
        public override string ToString()
        {
            return String.Format("LogFile=[{0}], LocalDataPath=[{1}], VismaSystemPath=[{2}], VismaCompanyPath=[{3}]...", LogFile, LocalDataPath, VismaSystemPath, VismaCompanyPath);
        }
    }

    /// <summary>
    /// Pairs a Cashier value with a Visma value; ServiceConfiguration.AccountTranslation holds a
    /// list of these.
    /// </summary>
    public class AccountMapping
    {
        public string Cashier { get; set; }
        public string Visma { get; set; }
    }

    public class TimePeriod
    {
        /// <summary>
        /// A plain pair of DateTime bounds with no check that FromTime precedes ToTime.
        /// </summary>
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
    }

    // Payment Methods
    public class PaymentMethodAccounts
    {
        /// <summary>
        /// Each property holds the account for one payment method, with Default alongside the
        /// specific methods.
        /// </summary>
        public string Default { get; set; }
        public string Cash { get; set; }
        public string Card { get; set; }
        public string Check { get; set; }

        /// <summary>
        /// Each property starts as an empty string, so a configuration file that omits a payment
        /// method yields "" rather than null.
        /// </summary>
        public PaymentMethodAccounts()
        {
            Default = "";
            Cash = "";
            Card = "";
            Check = "";
            Coupon = "";
            OtherGiftcard = "";
            OwnGiftcard = "";
        }

        
        public string Coupon { get; set; }  // Kupong
        public string OtherGiftcard { get; set; }  // Annat presentkort
        public string OwnGiftcard { get; set; }  // Eget Presentkort
    }

    // Account codes
    public class AccountCode
    {
        /// <summary>
        /// Pairs an integer VAT value with an account code;
        /// ServiceConfiguration.VismaAccountingCodes holds a list of these.
        /// </summary>
        public int Vat { get; set; }
        public string Code { get; set; }
    }
}
