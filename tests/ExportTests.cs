/*
 * Checks the article export to the FTP folder toBribera. One test runs the workers with only the
 * export enabled until I3AEv2.xml can be loaded, then checks its prices and the articles left out.
 * The other saves 300 articles directly, to check that files are split at 250 articles and chained
 * by name.
 */
using System.Linq;
using System.Net;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Xunit;

namespace Tests
{
    /// <summary>Article export (EnableArticleExport).</summary>
    public class ExportTests
    {
        static ExportFile Load(string name)
        {
            // Reads an export file back over anonymous FTP; the ready condition treats a null
            // result as not yet written.
            return ExportFile.LoadFile(new NetworkCredential("anonymous", "tests@"), "ftp://" + TestHost.Ftp + "/toBribera", name);
        }

        [Fact]
        public void TheArticlesOfEveryPriceListAreExportedToTheFtpWithoutFilteredOnes()
        {
            // Clears old exports so that the file loaded comes from this run.
            TestHost.FtpDeleteAll("toBribera");
            ExportFile file = null;
            TestHost.RunWorkers(c => c.EnableArticleExport = true, () => (file = Load("I3AEv2.xml")) != null);

            Assert.False(file.MoreFiles);
            var request = WebRequest.Create("ftp://" + TestHost.Ftp + "/toBribera/I3AEv2.xml");
            request.Credentials = new NetworkCredential("anonymous", "tests@");
            var xml = new System.Xml.XmlDocument();
            // The raw XML is also fetched, to check that the non-ASCII "Mörkrost" arrives intact
            // in the document text.
            using (var response = request.GetResponse()) xml.Load(response.GetResponseStream());
            Assert.Contains("Mörkrost", xml.DocumentElement.InnerText);
            var k100 = file.Articles.Single(a => a.ArticleNumber == "K100");
            Assert.Equal("Kaffe", k100.GroupName);
            var shop = k100.Prices.Single(p => p.Id == "1");
            var wholesale = k100.Prices.Single(p => p.Id == "2");
            // Prices are rounded to two places: on list 1, 59 / 1.12 = 52.68, and on list 2, 47.2
            // x 1.12 = 52.86.
            Assert.Equal(new[] { 59, 52.68, 52.86, 47.2 }, new[] { shop.IncVat, shop.ExVat, wholesale.IncVat, wholesale.ExVat }.Select(p => System.Math.Round(p, 2)));
            Assert.Contains(file.Articles, a => a.ArticleNumber == "T100");
            // X900 and S100 must be absent from the exported articles.
            Assert.DoesNotContain(file.Articles, a => a.ArticleNumber == "X900");
            Assert.DoesNotContain(file.Articles, a => a.ArticleNumber == "S100");
        }

        [Fact]
        public void MoreThan250ArticlesGiveAChainOfFilesWhoseLastEnds()
        {
            var articles = new ArticleDictionary();
            for (int i = 0; i < 300; i++)
            {
                var article = new VismaArticleEntry { ArticleNumber = "N" + i, Name = "Article " + i };
                article.SetPrice(10, 25, true, "1");
                articles.Add(article);
            }
            TestHost.FtpDeleteAll("toBribera");
            // 300 articles at 10 with 25 % VAT on price list 1, saved straight to FTP without the
            // workers.
            ExportFile.Save(articles, TestHost.Ftp, "anonymous", "tests@", "toBribera");

            var first = Load("I3AEv2.xml");
            Assert.True(first.MoreFiles);
            Assert.Equal(250, first.ArticleCount);
            var last = Load(first.NextFileName);
            // The first file holds 250 articles and names I3AEv2_1.xml as next; that file holds
            // the remaining 50 and ends the chain.
            Assert.Equal("I3AEv2_1.xml", first.NextFileName);
            Assert.False(last.MoreFiles);
            Assert.Equal(50, last.Articles.Count);
        }
    }
}
