// Stand-in for the central server, the maker's own server, which can't be had here. Not its code: a
// small WCF host of IBribera3Service over basic HTTP that keeps its articles in memory, seeded from a
// tab-separated file, with its own user name and password. It gives no licence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Dradario.Lagerkoll.CentralServiceLibrary;

namespace Dradario.Lagerkoll.Central
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class CentralService : IBribera3Service
    {
        public const string ServicePath = "/integration/bribera3/Bribera3Integration.svc";

        readonly string username, password;
        readonly Dictionary<string, ArticleEntry> articles = new Dictionary<string, ArticleEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seed lines: ArticleNumber, Name, Description, GroupName, Unit, Vat, PriceIncVat, PriceExVat,
        /// CostPrice, Barcode, Active, LastModified, split by tabs; lines starting with # are comments.
        /// </summary>
        public CentralService(string username, string password, string seedFile)
        {
            this.username = username;
            this.password = password;
            var inv = CultureInfo.InvariantCulture;
            foreach (var line in File.ReadAllLines(seedFile).Where(l => l.Trim() != "" && !l.StartsWith("#")))
            {
                var f = line.Split('\t');
                articles[f[0]] = new ArticleEntry
                {
                    ArticleNumber = f[0], Name = f[1], Description = f[2], GroupName = f[3], Unit = f[4],
                    Vat = int.Parse(f[5], inv), PriceIncVat = decimal.Parse(f[6], inv), PriceExVat = decimal.Parse(f[7], inv),
                    CostPrice = decimal.Parse(f[8], inv), Barcode = f[9], Active = f[10] == "1",
                    LastModified = DateTime.Parse(f[11], inv)
                };
            }
        }

        T Checked<T>(string user, string pass) where T : CentralResult, new()
        {
            bool ok = user == username && pass == password;
            return new T { Status = ok ? ResultStatusEnum.Ok : ResultStatusEnum.AuthFailed, Message = ok ? "" : "Wrong user name or password." };
        }

        public PingResult Ping(string user, string pass)
        {
            return Checked<PingResult>(user, pass);
        }

        public GetLicenseInfoResult GetLicenseInfo(string user, string pass)
        {
            return new GetLicenseInfoResult { Status = ResultStatusEnum.Failed, Message = "This stand-in gives no licence." };
        }

        public GetArticleResult GetArticle(string user, string pass, string articleNumber)
        {
            var res = Checked<GetArticleResult>(user, pass);
            ArticleEntry article;
            if (res.Status == ResultStatusEnum.Ok && articles.TryGetValue(articleNumber, out article)) res.Article = article;
            else if (res.Status == ResultStatusEnum.Ok) { res.Status = ResultStatusEnum.Failed; res.Message = "No article " + articleNumber + "."; }
            return res;
        }

        public GetArticleListResult GetChangedArticleList(string user, string pass, DateTime changedAfter)
        {
            var res = Checked<GetArticleListResult>(user, pass);
            if (res.Status == ResultStatusEnum.Ok)
                res.Articles = articles.Values.Where(a => a.LastModified > changedAfter).Select(a => a.ArticleNumber).ToList();
            return res;
        }

        /// <summary>Stores the article, new or not, stamped with the time of the call.</summary>
        public UpdateArticleResult UpdateArticle(string user, string pass, ArticleEntry article, string comment)
        {
            var res = Checked<UpdateArticleResult>(user, pass);
            if (res.Status == ResultStatusEnum.Ok) Store(article);
            return res;
        }

        public AddArticleResult AddArticle(string user, string pass, ArticleEntry article, string comment)
        {
            var res = Checked<AddArticleResult>(user, pass);
            if (res.Status == ResultStatusEnum.Ok) Store(article);
            return res;
        }

        void Store(ArticleEntry article)
        {
            article.LastModified = DateTime.Now;
            articles[article.ArticleNumber] = article;
        }

        /// <summary>Opens the service at URL + ServicePath on a basic HTTP binding.</summary>
        public ServiceHost Open(string url)
        {
            var host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IBribera3Service), new BasicHttpBinding(), url + ServicePath);
            host.Open();
            return host;
        }

        /// <summary>Central.exe URL USERNAME PASSWORD ARTICLEFILE: serves until the process is ended.</summary>
        static void Main(string[] args)
        {
            new CentralService(args[1], args[2], args[3]).Open(args[0]);
            Console.WriteLine("Central stand-in at " + args[0] + ServicePath);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
