using System;
using System.IO;
using System.Linq;
using AdkNet4Wrapper;
using Dradario.Bribera.Integration.Visma.Service;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Dradario.Lagerkoll.Central;
using Dradario.Lagerkoll.CentralServiceLibrary;
using Xunit;

namespace Tests
{
    /// <summary>Central article sync (EnableCentralIntegration) against the central stand-in.</summary>
    public class CentralSyncTests
    {
        const string User = "isu", Password = "central-stand-in";

        static void RenameInVisma(string articleNumber, string name)
        {
            // TestHost.Visma sets the service state to Run before any Api call. The article number
            // is set before AdkFind and the name only after the find returns 0, so AdkUpdate
            // writes the record that was found.
            TestHost.Visma();
            int article = Api.AdkCreateData(1);
            Api.AdkSetStr(article, 0, ref articleNumber);
            Assert.Equal(0, Api.AdkFind(article).lRc);
            Api.AdkSetStr(article, 1, ref name);
            Assert.Equal(0, Api.AdkUpdate(article).lRc);
            Api.AdkDeleteStruct(article);
        }

        [Fact]
        public void APassSendsVismaChangesToCentralAndCentralChangesToVisma()
        {
            var central = new CentralService(User, Password, Path.Combine(TestHost.Repo, "stubs/Central/articles.txt"));
            var host = central.Open("http://127.0.0.1:" + TestHost.CentralPort);
            try
            {
                RenameInVisma("K100", "Bryggkaffe 1 kg");
                var termos = central.GetArticle(User, Password, "T100").Article;
                termos.Name = "Termos 1,5 l";
                central.UpdateArticle(User, Password, termos, "test");
                // The sync pass writes this file, so deleting it first makes its reappearance the
                // sign that a full pass has finished.
                string lastUpdated = Path.Combine(TestHost.Config.LocalDataPath, "lastUpdated");
                File.Delete(lastUpdated);

                TestHost.RunWorkers(c => c.EnableCentralIntegration = true, () => File.Exists(lastUpdated));

                // K100 was renamed only in Visma and T100 only in central, so each name must have
                // crossed to the other side; B100 was touched on neither side and must keep its
                // name.
                Assert.Equal("Bryggkaffe 1 kg", central.GetArticle(User, Password, "K100").Article.Name);
                Assert.Equal("Kanelbulle", central.GetArticle(User, Password, "B100").Article.Name);
                var termosInVisma = TestHost.Table("articles").Single(l => l.StartsWith("0=T100\t"));
                Assert.Contains("\t1=Termos 1,5 l\t", termosInVisma);
                Assert.Contains(TestHost.Table("articles"), l => l.StartsWith("0=C500\t1=Tekopp\t") && l.Contains("\t46=30\t"));
                Assert.Contains(TestHost.Table("pricerows"), l => l.StartsWith("0=1\t1=T100\t2=249\t"));
                // The file holds the time of the pass, so it must parse as a date less than a
                // minute old.
                Assert.True(DateTime.Now - Convert.ToDateTime(File.ReadAllText(lastUpdated)) < TimeSpan.FromMinutes(1));
            }
            finally
            {
                host.Close();
            }
        }

        static VismaArticleEntry Visma(DateTime modified, string name)
        {
            var article = new VismaArticleEntry { ArticleNumber = "A1", Name = name, LastModified = modified, Active = true };
            // The price is 125 with 25 % VAT, flagged as including VAT, on the configured Visma
            // price list, so 100 without VAT follows.
            article.SetPrice(125, 25, true, TestHost.Config.VismaPriceList);
            return article;
        }

        static ArticleEntry Central(DateTime modified, string name)
        {
            return new ArticleEntry { ArticleNumber = "A1", Name = name, LastModified = modified, Active = true, Vat = 25, PriceIncVat = 125, PriceExVat = 100 };
        }

        [Fact]
        public void TheOlderSideIsUpdatedATieUpdatesCentralAndAMissingSideGetsTheArticle()
        {
            // The same article exists on both sides, with timestamps an hour apart: the side with
            // the older LastModified is the one updated, and equal timestamps go to Central.
            DateTime older = new DateTime(2026, 1, 1), newer = older.AddHours(1);
            Assert.Equal(UpdateInEnum.Visma, new ComparedArticleEntry { Visma = Visma(older, "a"), Central = Central(newer, "b") }.Update);
            Assert.Equal(UpdateInEnum.Central, new ComparedArticleEntry { Visma = Visma(newer, "a"), Central = Central(older, "b") }.Update);
            Assert.Equal(UpdateInEnum.Central, new ComparedArticleEntry { Visma = Visma(older, "a"), Central = Central(older, "b") }.Update);
            // With only one side given, the other side is filled from it: the Visma copy takes the
            // central name "b", and the central copy gets PriceExVat 100 from 125 at 25 % VAT.
            var onlyCentral = new ComparedArticleEntry { Central = Central(older, "b") };
            Assert.Equal(UpdateInEnum.Visma, onlyCentral.Update);
            Assert.False(onlyCentral.ExistsInVisma);
            Assert.Equal("b", onlyCentral.Visma.Name);
            var onlyVisma = new ComparedArticleEntry { Visma = Visma(older, "a") };
            Assert.Equal(UpdateInEnum.Central, onlyVisma.Update);
            Assert.Equal(100m, onlyVisma.Central.PriceExVat);
        }

        [Fact]
        public void NoDifferenceMeansNoUpdate()
        {
            // The central entry is derived from the Visma one and then given a later timestamp;
            // with no field but LastModified differing, Update is None, so a newer time alone does
            // not cause a write.
            var sent = new ComparedArticleEntry { Visma = Visma(new DateTime(2026, 1, 1), "a") }.Central;
            sent.LastModified = new DateTime(2026, 2, 1);
            Assert.Equal(UpdateInEnum.None, new ComparedArticleEntry { Visma = Visma(new DateTime(2026, 1, 1), "a"), Central = sent }.Update);
        }
    }
}
