using System;
using System.Collections.Generic;
using System.ServiceModel;
using DradaRio.Bribera.ISUVisma.ServiceLibrary;
using ServiceLibrary = DradaRio.Bribera.ISUVisma.ServiceLibrary;


namespace Dradario.Bribera.Integration.Visma.Service
{
    /// <summary>
    /// Exception details from any method are returned to the client inside the fault, not only
    /// logged.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]

    public class VismaIntegrationService : IVismaIntegrationService
    {
        /// <summary>
        /// Static, so every instance and call shares one logger named after this class.
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ServiceLibrary.QueryResult ArticleQuery(string text)
        {
            // Callers get null rather than an empty result, so they must handle null.
            return null;
        }

        public ServiceLibrary.ArticleGetResult ArticleGet(string articleNumber)
        {
            log.Debug("ArticleGet: " + articleNumber);

            return Visma.VismaObj.ArticleGet(articleNumber);
        }

        public ServiceLibrary.QueryResult CustomerQuery(string text)
        {
            log.Debug("CustomerQuery: " + text);

            return Visma.VismaObj.CustomerQuery(text);
        }

        public ServiceLibrary.CustomerGetResult CustomerGet(string customerId)
        {
            log.Debug("CustomerGet: " + customerId);

            return Visma.VismaObj.CustomerGet(customerId);
        }

        public ServiceLibrary.QueryResult NoteQuery(string text)
        {
            // A fixed answer that ignores the search text.
            ServiceLibrary.QueryResult res = new QueryResult()
            {
                Status = ResultStatusEnum.Ok,
                Message = "Ok",
                ResultList = new List<string>()
            };

            res.ResultList.Add("5");
            res.ResultList.Add("6");

            return res;
        }

        public ServiceLibrary.NoteGetResult NoteGet(string noteNumber)
        {
            // NoteTime is the server's local time at each call, so repeated calls return different
            // times.
            Note note = new Note()
            {
                CustomerId = "1",
                NoteTime = DateTime.Now,
                Text = "Note 1",
                Items = new List<Item>()
            };

            note.Items.Add(new Item()
            {
                ArticleNumber = "a1",
                Discount = 0.0,
                Quantity = 2.0,
                TotalPriceExlVat = 12.5
            });

            return new NoteGetResult()
            {
                Entry = note,
                Message = "Ok",
                Status = ResultStatusEnum.Ok
            };
        }

        public ServiceLibrary.NoteAddResult NoteAdd(Note note)
        {
            return new NoteAddResult()
            {
                Status = ResultStatusEnum.Ok,
                Message = "OK",
                NoteId = "100"
            };
        }

        public ServiceLibrary.OrderQueryResult OrderQuery(string text)
        {
            log.Debug("OrderQuery: " + text);

            return Visma.VismaObj.OrderQuery(text);
        }

        public ServiceLibrary.OrderGetResult OrderGet(double orderNumber)
        {
            log.Debug("OrderGet: " + orderNumber);
            return Visma.VismaObj.OrderGet(orderNumber);
        }

        public ServiceLibrary.OrderAddResult OrderAdd(Order order)
        {
            // A null order throws here, before anything is logged or passed on.
            log.Debug("OrderAdd: " + order.ToString());

            return Visma.VismaObj.OrderAdd(order);
        }

        public ServiceLibrary.OrderCreateNoteResult OrderCreateNote(double orderNumber, Dictionary<int, OrderUpdateEntry> articles)
        {
            string artdbg = "";

            // A null dictionary throws here. Only the values are logged, not their keys, and they
            // are joined with no separator.
            foreach (var item in articles.Values)
            {
                artdbg += "OrderUpdateEntry: " + item.ToString();
            }
            log.Debug("OrderCreateNote: " + orderNumber + "\n" + artdbg);

            return Visma.VismaObj.OrderCreateNote(orderNumber, articles);
        }

        public ServiceLibrary.OrderDeliveredResult OrderDelivered(string orderNumber)
        {
            // Status and Message are left at their defaults; only OrderId is set.
            return new OrderDeliveredResult()
            {
                OrderId = "?"
            };
        }

        public ServiceLibrary.Result Ping()
        {
            return new ServiceLibrary.Result()
            {
                Status = ResultStatusEnum.Ok,
                Message = "Pong"
            };
        }
    }
}
