/*
 * Writes the Visma articles to an FTP folder as a chain of XML files and reads such a file back.
 * Save drops articles that hit a configured filter pattern or appear in a black list file, then
 * groups the rest into batches of at most MaxArticles. Each batch goes to Serialize, which wraps
 * it in an ExportFile whose MoreFiles and NextFileName fields link it to the next file. File names
 * come from getFileName, so a reader can start at the base name and follow NextFileName. LoadFile
 * downloads one named file and deserializes it into an ExportFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    /// <summary>File with information about Visma articles</summary>
    [Serializable]
    [XmlType("Exp")]
    [XmlRoot("I3AEv2")]
    public class ExportFile
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public const string Namespace = @"http://www.bribera-vendor.example/BRIBERA/3/VismaArticleExportFile";

        /// <summary>
        /// Batch size for Save; a file holds at most this many articles.
        /// </summary>
        public const int MaxArticles = 250;

        public const string FileNameBase = @"I3AEv2";

        [XmlElement(ElementName = "AC")]
        public int ArticleCount { get; set; }

        [XmlElement(ElementName = "EN")]
        public bool MoreFiles { get; set; }

        [XmlElement(ElementName = "NF")]
        public string NextFileName { get; set; }

        [XmlElement(ElementName = "Arts")]
        public List<ExportArticleEntry> Articles { get; set; }

        /// <summary>Save export </summary>
        public static void Save(ArticleDictionary articles, string ftpUrl, string ftpUser, string ftpPass
            , string toBriberaPath)
        {
            NetworkCredential credential = new NetworkCredential(ftpUser, ftpPass);
            // ftpUrl is the host part and toBriberaPath the folder; Serialize appends each file
            // name to this URL.
            string url = string.Format("ftp://{0}/{1}", ftpUrl, toBriberaPath);
            log.Info("Going to save all articles as serialized XML on FTP server: " + url);

            int fileNum = 0;
            int artNum = 0;

            List<ExportArticleEntry> toExport = new List<ExportArticleEntry>();

            List<string> blackList = new List<string>();
            // The black list file holds one article number per line. Any failure opening or
            // reading it is swallowed, and the export runs with whatever was read, possibly
            // nothing.
            try
            {
                using (StreamReader sr = new StreamReader(DataJunction.ServiceConfig.FilterBlackListFile))
                {
                    string article;
                    while ((article = sr.ReadLine()) != null)
                    {
                        if (!blackList.Contains(article))
                        {
                            log.Debug("Article " + article + " will not be exported, exists in black list.");
                            blackList.Add(article);
                        }
                    }
                }
            }
            catch
            {
            }

            foreach (VismaArticleEntry ae in articles.Values)
            {
                if (!ShallBeRemoved(ae) && !blackList.Contains(ae.ArticleNumber))
                {
                    // artNum counts only exported articles, so a new batch starts at 0, 250, 500
                    // and so on. With 600 articles, files 0 and 1 get 250 each with MoreFiles
                    // true, and file 2 gets the last 100 with MoreFiles false. The previous batch
                    // is written only when it is non-empty, which skips the empty list on the
                    // first pass.
                    if (artNum++%MaxArticles == 0)
                    {
                        if (toExport.Count > 0)
                        {
                            Serialize(toExport, fileNum++, true, credential, url);
                        }

                        toExport = new List<ExportArticleEntry>();
                    }

                    toExport.Add(ae.ToExportArticleEntry());
                }
            }

            // The final batch is the only one written with hasMoreArticles false; if no article
            // passed the filters, no file is written at all.
            if (toExport.Count > 0)
            {
                Serialize(toExport, fileNum++, false, credential, url);
            }
        }

        /// <summary>
        /// fileNum names this file, and when more files follow, fileNum + 1 names the next one in
        /// NextFileName.
        /// </summary>
        protected static void Serialize(List<ExportArticleEntry> arts, int fileNum, bool hasMoreArticles
            , NetworkCredential credential, string url)
        {
            log.Info(string.Format("Going to store [{0}/{1}]", url, getFileName(fileNum)));

            // Create export file
            ExportFile serFile = new ExportFile
            {
                ArticleCount = arts.Count,
                MoreFiles = hasMoreArticles,
                NextFileName = hasMoreArticles ? getFileName(fileNum + 1) : "",
                Articles = arts
            };
            string xml = "";

            // Serialize to xml, declared as the UTF-8 that the upload below writes
            XmlSerializer xmlser = new XmlSerializer(serFile.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                xmlser.Serialize(ms, serFile);
                xml = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }

            // Send to FTP 
            string ftpto = string.Format("{0}/{1}", url, getFileName(fileNum));

            var request = (FtpWebRequest) WebRequest.Create(ftpto);
            request.Credentials = credential;
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.KeepAlive = false;
            request.UsePassive = true;
            // The upload runs in passive mode, as an ASCII transfer, over a connection that is
            // closed after the request.
            request.UseBinary = false;

            using (var sw = new StreamWriter(request.GetRequestStream()))
            {
                sw.Write(xml);
                sw.Flush();
            }
        }

        /// <summary>
        /// An article is excluded when any of eight fields matches its configured pattern; an empty
        /// pattern switches that check off.
        /// </summary>
        public static bool ShallBeRemoved(VismaArticleEntry art)
        {
            if (RegExMatch(art.ArticleNumber, DataJunction.ServiceConfig.FilterArticleNumber)
                || RegExMatch(art.Name, DataJunction.ServiceConfig.FilterArticleName)
                || RegExMatch(art.Barcode, DataJunction.ServiceConfig.FilterBarcode)
                || RegExMatch(art.GroupId, DataJunction.ServiceConfig.FilterGroupId)
                || RegExMatch(art.GroupName, DataJunction.ServiceConfig.FilterGroupName)
                || RegExMatch(art.AccountId, DataJunction.ServiceConfig.FilterAccountId)
                || RegExMatch(art.SalesAccount, DataJunction.ServiceConfig.FilterSalesAccount)
                || RegExMatch(art.Vat.ToString(), DataJunction.ServiceConfig.FilterVat))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive regex test that returns false for an empty pattern. It also returns
        /// false when the call throws, as it does for a null field or an invalid pattern, so such
        /// cases never exclude an article.
        /// </summary>
        public static bool RegExMatch(string field, string match)
        {
            if (string.IsNullOrEmpty(match))
            {
                return false;
            }
            try
            {
                return System.Text.RegularExpressions.Regex.IsMatch(field, match
                    , System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    );
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// File 0 uses the bare base name, I3AEv2.xml; later files add the number, so 2 gives
        /// I3AEv2_2.xml.
        /// </summary>
        protected static string getFileName(int fileNum)
        {
            if (fileNum == 0)
            {
                return string.Format(@"{0}.xml", FileNameBase);
            }
            return string.Format(@"{0}_{1}.xml", FileNameBase, fileNum);
        }

        /// <summary>
        /// Reads the whole response into a string before deserializing it; FTP and XML errors are
        /// not caught here and reach the caller.
        /// </summary>
        public static ExportFile LoadFile(NetworkCredential credential, string url, string filename)
        {
            string xml = "";

            string path = string.Format("{0}/{1}", url, filename);
            FtpWebRequest request = (FtpWebRequest) WebRequest.Create(path);
            request.Credentials = credential;

            using (WebResponse response = request.GetResponse())
            {
                using (Stream newStream = response.GetResponseStream())
                {
                    using (TextReader sr = new StreamReader(newStream))
                    {
                        xml = sr.ReadToEnd();
                    }
                }
            }

            XmlSerializer xmlDeserializer = new XmlSerializer(typeof(ExportFile));
            var xmlSr = new StringReader(xml);
            var xmlTr = new XmlTextReader(xmlSr);
            // Setting the resolver to null stops the reader from fetching external resources
            // referenced in the document.
            xmlTr.XmlResolver = null;

            object obj = xmlDeserializer.Deserialize(xmlTr);

            xmlTr.Close();
            xmlSr.Close();

            return (ExportFile) obj;
        }
    }
}
