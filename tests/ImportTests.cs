using System;
using System.IO;
using System.Linq;
using Dradario.Bribera.Integration.Visma.BusinessLogic;
using Dradario.Bribera.Integration.Visma.Models;
using Dradario.Bribera.Integration.Visma.Service;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Xunit;

namespace Tests
{
    /// <summary>Receipt and Z-report import (EnableReceiptImport).</summary>
    public class ImportTests
    {
        /// <summary>
        /// Rows are separated by §: an A row holds the article, price with VAT, count, discount and
        /// discount type, and both "59,00" and "25.00" must parse. The O row is the rounding row,
        /// and each P row is a payment for one method.
        /// </summary>
        const string Receipt = "# I3CSEv1.2\nCustomerId: 1001\nDate: 2026-12-13 10:15:00\nReceipt: 4711\n"
            + "A§K100§59,00§2§0§currency\nA§B100§25.00§3§5§currency\nO§x§-0.5\nP§Cash§100\nP§Card§92.5\n";
        /// <summary>
        /// The Z-report has an empty customer id and an R row that gives the receipt number and the
        /// time.
        /// </summary>
        const string ZReport = "# I3CSSEv1.2\nCustomerId: \nPeriod: 2026-12-13\nR§4712§2026-12-13 11:00:00\n"
            + "A§K200§45§2§10§percent\nP§Cash§90\n";

        /// <summary>The invoice whose text field names the receipt, with its rows.</summary>
        static string[] Invoice(string text)
        {
            var lines = TestHost.Table("invoices");
            int at = Array.FindIndex(lines, l => l.Contains("\t28=" + text));
            Assert.True(at >= 0, "No invoice for " + text);
            // The header line is followed by its rows, each starting with ">", and the first line
            // that is not a row ends the invoice.
            return lines.Skip(at).TakeWhile((l, i) => i == 0 || l.StartsWith(">")).ToArray();
        }

        /// <summary>An article's name as the company holds it now: the central sync test may rename K100 and T100.</summary>
        static string Name(string article)
        {
            // Takes the second tab-separated field and drops its two-character prefix.
            return TestHost.Table("articles").Single(l => l.StartsWith("0=" + article + "\t")).Split('\t')[1].Substring(2);
        }

        static void Flush()
        {
            // Disconnecting before a read lets Table see the company folder as it was written at
            // close.
            TestHost.Visma().Disconnect();
        }

        [Fact]
        public void ReceiptsAndZReportsOnTheFtpBecomeInvoicesWithPaymentsAndAreDeleted()
        {
            TestHost.FtpDeleteAll("toVisma");
            TestHost.FtpUpload("toVisma/r4711.txt", Receipt);
            TestHost.FtpUpload("toVisma/z4712.txt", ZReport);
            // junk.txt has an unknown header and short.txt has a valid header but no usable
            // content; r9999.txt is the receipt for an unknown customer.
            TestHost.FtpUpload("toVisma/junk.txt", "not a known format\n");
            TestHost.FtpUpload("toVisma/short.txt", "# I3CSEv1.2\nCustomer\n");
            TestHost.FtpUpload("toVisma/r9999.txt", Receipt.Replace("1001", "9999").Replace("4711", "9999"));

            // The workers are ready once every file but r9999.txt has been removed from the FTP,
            // because the failed receipt stays.
            TestHost.RunWorkers(c => c.EnableReceiptImport = true, () => TestHost.FtpList("toVisma").Single().EndsWith("r9999.txt"));

            var status = new FileStatusManager { DataPath = TestHost.Config.LocalDataPath };
            // The status is reloaded from LocalDataPath, as the workers saved it.
            status.Load();
            Func<string, FileStatus> file = name => status.Data.Files.Single(f => f.Filename == "toVisma/" + name);
            Assert.True(file("r4711.txt").DeleteFile && file("r4711.txt").MeansOfPaymentImported);
            Assert.True(file("z4712.txt").DeleteFile && file("z4712.txt").ArticlesImported);
            Assert.True(file("junk.txt").IsInvalid && file("short.txt").IsInvalid);
            Assert.Contains("Customer [9999] does not exist.", file("r9999.txt").LastError);
            // The failed receipt is neither imported nor marked for deletion, and no invoice
            // exists for it.
            Assert.False(file("r9999.txt").ArticlesImported || file("r9999.txt").DeleteFile);
            Assert.DoesNotContain(TestHost.Table("invoices"), l => l.Contains("Kvitto: 9999"));

            var invoice = Invoice("Kvitto: 4711");
            Assert.Contains("\t13=F\t14=1001\t", invoice[0]);
            Assert.Contains(">\t14=Kvitto 4711, 2026-12-13 10:15:00\t19=T", invoice);
            // Row sums are without VAT: 2 x 59 / 1.12 = 105.36, and for B100 (3 x 25 - 5) / 1.12 =
            // 62.5, so the amount discount is taken off the total with VAT.
            Assert.Contains(">\t0=k100\t2=2\t3=2\t5=59\t9=105.36\t14=" + Name("K100") + "\t16=2", invoice);
            Assert.Contains(">\t0=b100\t2=3\t3=3\t5=25\t7=5\t8=1\t9=62.5\t14=Kanelbulle\t16=2", invoice);
            // The O row becomes the ores rounding article at -0.5, with no VAT scaling.
            Assert.Contains(">\t0=ores\t2=1\t3=1\t5=-0.5\t9=-0.5\t14=Öresavrundning\t16=0", invoice);
            // The invoice number is the header's first field, and the payments are matched by it.
            string number = invoice[0].Split('\t')[0].Substring(2);
            var payments = TestHost.Table("customerpayments").Where(l => l.StartsWith("1=" + number + "\t")).ToArray();
            Assert.Equal(2, payments.Length);
            Assert.Contains(payments, l => l.Contains("\t7=100\t9=Betalning Cash\t11=KONT\t"));
            // Each payment method gets its own code and its own text.
            Assert.Contains(payments, l => l.Contains("\t7=92.5\t9=Betalning Card\t11=KORT\t"));

            var invoices = TestHost.Table("invoices");
            // The Z-report invoice is found by its exact text row, which has "Kvitto:" with a
            // colon, unlike the receipt's text.
            int zRow = Array.IndexOf(invoices, ">\t14=Kvitto: 4712, 2026-12-13 11:00:00\t19=T");
            Assert.True(zRow > 0, "No invoice for the Z-report");
            // The percent discount works out as 2 x 45 = 90, less 10 % = 81, and 81 / 1.12 =
            // 72.32.
            Assert.Equal(">\t0=k200\t2=2\t3=2\t5=45\t7=10\t8=0\t9=72.32\t14=Espresso 250g\t16=2", invoices[zRow + 1]);
        }

        [Fact]
        public void ReceiptAndZReportRowsAreParsed()
        {
            // This is a static setting, so it also holds for later imports in the same run.
            Notation.RoundingArticle = "ORES";
            var receipt = new Notation(NotationType.Receipt);
            receipt.AddRow("A§K100§59,50§-1§5§currency");
            receipt.AddRow("O§x§0.25");
            receipt.AddRow("P§Cash§50");
            // Payments with the same method add up, 50 - 10.5 = 39.5, and a comma decimal is
            // accepted.
            receipt.AddRow("P§Cash§-10,5");
            // The first article row is read at index 1.
            var article = receipt.ArticleList[1];
            Assert.Equal(new object[] { "K100", 59.5, -1.0, 5.0, DiscountTypeEnum.Currency }, new object[] { article.ArticleNumber, article.PriceIncludingVat, article.Count, article.Discount, article.DiscountType });
            Assert.Equal("ORES", receipt.ArticleList[2].ArticleNumber);
            Assert.Equal(39.5, receipt.Payments["Cash"]);

            var zReport = new Notation(NotationType.ZReport);
            zReport.AddRow("R§12§2026-12-13 11:00:00");
            zReport.AddRow("A§K200§45§-2§10§percent");
            Assert.Equal(new DateTime(2026, 12, 13, 11, 0, 0), zReport.ReportDate);
            var returned = zReport.ArticleList[1];
            // A returned row, with a negative count, loses its discount, which comes back as 0
            // with type Currency.
            Assert.Equal(0, returned.Discount);
            Assert.Equal(DiscountTypeEnum.Currency, returned.DiscountType);
        }

        [Fact]
        public void ACustomerWhosePriceListExcludesVatGetsPricesAndAmountDiscountsWithoutVat()
        {
            // Customer 2001's price list excludes VAT, so prices with VAT are divided down by each
            // article's VAT.
            var note = new Notation(NotationType.Receipt) { CustomerId = "2001", ReportDate = new DateTime(2026, 12, 13), ReceiptNumber = "vat-1" };
            note.AddRow("A§T100§125§1§12.5§currency");
            note.AddRow("A§K100§56§1§10§percent");
            note.AddRow("P§Card§158.5");
            var file = new FileStatus { Filename = "vat-1" };
            TestHost.Visma().ImportNotation(note, file);
            Flush();
            var invoice = Invoice("Kvitto: vat-1");
            // T100 at 25 %: 125 / 1.25 = 100, and the 12.5 amount discount becomes 10, giving 90.
            // K100 at 12 %: 56 / 1.12 = 50, and the 10 % stays 10 %, giving 45.
            Assert.Contains(">\t0=t100\t2=1\t3=1\t5=100\t7=10\t8=1\t9=90\t14=" + Name("T100") + "\t16=1", invoice);
            Assert.Contains(">\t0=k100\t2=1\t3=1\t5=50\t7=10\t8=0\t9=45\t14=" + Name("K100") + "\t16=2", invoice);
            Assert.True(file.ArticlesImported && file.MeansOfPaymentImported);
        }

        [Fact]
        public void AnUnknownArticleOrPaymentMethodKeepsTheReceiptOutOfVisma()
        {
            // Flushing first makes the invoice count include everything written earlier.
            Flush();
            int before = TestHost.Table("invoices").Length;
            var note = new Notation(NotationType.Receipt) { CustomerId = "1001", ReportDate = new DateTime(2026, 12, 13), ReceiptNumber = "bad-1" };
            note.AddRow("A§NOPE§10§1§0§currency");
            note.AddRow("P§Bitcoin§10");
            var file = new FileStatus { Filename = "bad-1" };
            TestHost.Visma().ImportNotation(note, file);
            Flush();
            Assert.True(file.HasImportErrors);
            Assert.Contains("Article[NOPE] does not exist in Visma.", file.ImportErrorMessage);
            // Both errors are collected in one message, rather than stopping at the first.
            Assert.Contains("(Bitcoin)] does not exist in Visma.", file.ImportErrorMessage);
            Assert.False(file.ArticlesImported);
            // No invoice is written when any row fails.
            Assert.Equal(before, TestHost.Table("invoices").Length);
        }
    }
}
