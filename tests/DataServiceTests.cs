/*
 * Exercises the point-of-sale data service through a real net.tcp WCF channel. WithService writes
 * a config that enables only the data service, starts the workers, and polls until a CustomerGet
 * for customer 1001 returns Ok. The channel from that successful poll is then handed to the test
 * body before the workers stop. The tests cover orders with amount and percent discounts, delivery
 * notes, direct notes, article and customer lookups, and the error results and faults for unknown
 * keys.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using DradaRio.Bribera.ISUVisma.ServiceLibrary;
using Xunit;

namespace Tests
{
    /// <summary>The data service (EnableDataService), called as a point-of-sale client calls it.</summary>
    public class DataServiceTests
    {
        static IVismaIntegrationService Client()
        {
            var address = new EndpointAddress("net.tcp://127.0.0.1:" + TestHost.DataServicePort + "/VismaIntegrationService");
            // The channel has no transport security, and each call builds a new ChannelFactory and
            // channel.
            return new ChannelFactory<IVismaIntegrationService>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
        }

        static void WithService(System.Action<IVismaIntegrationService> calls)
        {
            IVismaIntegrationService service = null;
            // WaitFor swallows exceptions, so a connection that fails before the listener is up
            // just leads to another try; the assignment keeps the last channel, which is the one
            // whose call succeeded.
            TestHost.RunWorkers(c => c.EnableDataService = true, () => (service = Client()).CustomerGet("1001").Status == ResultStatusEnum.Ok, () => calls(service));
        }

        [Fact]
        public void EveryOperationWorksOverNetTcp()
        {
            WithService(service =>
            {
                Assert.Equal("Pong", service.Ping().Message);

                var order = new Order { CustomerNumber = "1001", OrderText = "Leverans fredag" };
                order.Items.Add(new Item { ArticleNumber = "K100", Quantity = 3, TotalPriceExlVat = 52.68, Vat = 12 });
                order.Items.Add(new Item { ArticleNumber = "B100", Quantity = 5, TotalPriceExlVat = 22.32, Vat = 12, Discount = 5 });
                var added = service.OrderAdd(order);
                Assert.Equal(ResultStatusEnum.Ok, added.Status);
                // OrderAdd returns the order number as a string, while OrderGet takes a double.
                double orderNumber = double.Parse(added.OrderId);

                var got = service.OrderGet(orderNumber).Entry;
                Assert.Equal("Kafé Centrum AB", got.CustomerName);
                Assert.Equal(new[] { "K100", "B100" }, got.Items.Select(i => i.ArticleNumber));
                Assert.Equal(new[] { 3.0, 5.0 }, got.Items.Select(i => i.Quantity));
                // 1001's price list includes VAT (12 %): 3 x 59 / 1.12 and (5 x 25 - 5.60 amount discount) / 1.12.
                Assert.Equal(got.Items.Select(i => service.ArticleGet(i.ArticleNumber).Entry.Name), got.Items.Select(i => i.ArticleText));
                Assert.Equal(new[] { 158.04, 106.61 }, got.Items.Select(i => i.TotalPriceExlVat));
                Assert.Equal(new[] { 12.0, 12.0 }, got.Items.Select(i => i.Vat));
                // No DiscountType was sent for B100, yet the row comes back with an amount
                // discount.
                Assert.Equal(DiscountTypeEnum.Amount, got.Items[1].DiscountType);
                // The totals are the two row sums, 158.04 + 106.61 = 264.65; 31.75 matches the
                // 296.40 with VAT (177 + 119.40) less that sum.
                Assert.Equal(new[] { 264.65, 31.75 }, new[] { got.TotalPriceExVat, got.TotalVat });
                var percent = new Order { CustomerNumber = "1001" };
                percent.Items.Add(new Item { ArticleNumber = "K100", Quantity = 2, TotalPriceExlVat = 52.68, Vat = 12, Discount = 10, DiscountType = DiscountTypeEnum.Percent });
                var percentRow = service.OrderGet(double.Parse(service.OrderAdd(percent).OrderId)).Entry.Items.Single();
                // 2 x 59 less 10 % = 106.20 with VAT: the percent is not scaled by the VAT as an amount is.
                Assert.Equal(new object[] { DiscountTypeEnum.Percent, 10.0, 94.82 }, new object[] { percentRow.DiscountType, percentRow.Discount, percentRow.TotalPriceExlVat });
                // The entry found by the text search carries the same totals that OrderGet
                // returned.
                var listed = service.OrderQuery("Centrum").ResultList.Single(e => e.OrderNumber == orderNumber);
                Assert.Equal(new[] { 264.65, 31.75 }, new[] { listed.TotalPriceExVat, listed.TotalVat });

                int row = got.Items[0].RowNumber;
                // Delivers 2 of the 3 ordered K100, keyed by the row number as it was read back.
                var delivery = service.OrderCreateNote(orderNumber, new Dictionary<int, OrderUpdateEntry> { { row, new OrderUpdateEntry { RowNumber = row, DeliveredQuantity = 2 } } });
                Assert.Equal(ResultStatusEnum.Ok, delivery.Status);
                var note = service.NoteGet(delivery.NoteId).Entry;
                Assert.Equal("1001", note.CustomerId);
                var delivered = note.Items.Single(i => i.ArticleNumber == "K100");
                // 2 x 59 / 1.12 = 105.36, so the note row is priced from the delivered quantity,
                // not the ordered 3.
                Assert.Equal(new[] { 2.0, 105.36 }, new[] { delivered.Quantity, delivered.TotalPriceExlVat });
                // An order number given as query text finds the order; the numbers are compared as
                // strings.
                Assert.Equal(added.OrderId, service.OrderQuery(added.OrderId).ResultList.Select(e => e.OrderNumber.ToString()).First(n => n == added.OrderId));
                Assert.Equal(added.OrderId, service.OrderDelivered(added.OrderId).OrderId);

                // A note for customer 2001 with a single T100 row, made without any order.
                var newNote = new Note { CustomerId = "2001", Text = "Direktleverans", Items = new List<Item> { new Item { ArticleNumber = "T100", Quantity = 1, TotalPriceExlVat = 199.2, Vat = 25 } } };
                var noteAdded = service.NoteAdd(newNote);
                Assert.Equal(ResultStatusEnum.Ok, noteAdded.Status);
                Assert.Contains(noteAdded.NoteId, service.NoteQuery("Grossist").ResultList);
                var stored = service.NoteGet(noteAdded.NoteId).Entry;
                Assert.Equal("Direktleverans", stored.Text);
                Assert.Equal("T100", stored.Items.Single().ArticleNumber);

                var article = service.ArticleGet("K200").Entry;
                Assert.Equal(new object[] { "Espresso 250g", 45.0, "Kaffe" }, new object[] { article.Name, article.PriceIncVat, article.GroupName });
                // The lowercase query still finds "Espresso 250g", and T100 is not matched.
                Assert.Contains("K200", service.ArticleQuery("espresso").ResultList);
                Assert.DoesNotContain("T100", service.ArticleQuery("espresso").ResultList);
                Assert.Equal("Kafé Centrum AB", service.CustomerGet("1001").Entry.Name);
                Assert.Equal(new[] { "2001" }, service.CustomerQuery("Norr").ResultList);
            });
        }

        [Fact]
        public void ANewOrderIsNotInvoicedAndANoteWithoutItemsPrints()
        {
            // A default-constructed order and a default query entry both start as not invoiced,
            // and a note with text but no Items still formats through ToString.
            Assert.False(new Order().IsInvoiced || new OrderQueryResultEntry().IsInvoiced);
            Assert.Contains("Direktleverans", new NoteGetResult { Entry = new Note { Text = "Direktleverans" } }.ToString());
        }

        [Fact]
        public void AnUnknownArticleCustomerOrderOrNoteGivesAnError()
        {
            WithService(service =>
            {
                // Each lookup with an unknown key returns a Result with Error status and a
                // non-blank message rather than throwing.
                var results = new Result[] { service.ArticleGet("NOPE"), service.CustomerGet("NOPE"), service.OrderGet(99999), service.OrderDelivered("99999"), service.NoteGet("99999") };
                Assert.All(results, r => Assert.Equal(ResultStatusEnum.Error, r.Status));
                Assert.All(results, r => Assert.NotEqual("", r.Message.Trim()));

                // These counts are taken before the failing adds, to prove that neither add leaves
                // a partial order or note behind.
                int orders = service.OrderQuery("").ResultList.Count, notes = service.NoteQuery("").ResultList.Count;
                var noteAdded = service.NoteAdd(new Note { CustomerId = "9999", Items = new List<Item> { new Item { ArticleNumber = "K100", Quantity = 1 } } });
                Assert.Equal(ResultStatusEnum.Error, noteAdded.Status);
                Assert.Contains("Customer [9999] does not exist.", noteAdded.Message);
                var order = new Order { CustomerNumber = "1001" };
                order.Items.Add(new Item { ArticleNumber = "NOPE", Quantity = 1 });
                // An unknown article on an order comes back as a FaultException, and the fault
                // message does not echo the article number.
                var fault = Assert.Throws<FaultException>(() => service.OrderAdd(order));
                Assert.DoesNotContain("NOPE", fault.Message);
                // Fresh channels are used after the fault, because an unhandled service exception
                // can fault a sessionful net.tcp channel.
                Assert.Equal(orders, Client().OrderQuery("").ResultList.Count);
                Assert.Equal(notes, Client().NoteQuery("").ResultList.Count);
            });
        }
    }
}
