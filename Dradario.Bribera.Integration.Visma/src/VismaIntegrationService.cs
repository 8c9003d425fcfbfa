/*
 * Exposes Visma article, customer, note and order operations as a WCF service that adds only debug
 * logging. Each method except Ping logs its input through the shared static logger and then
 * returns the result of the same-named method on Visma.VismaObj unchanged; Ping answers by itself.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using DradaRio.Bribera.ISUVisma.ServiceLibrary;
using ServiceLibrary = DradaRio.Bribera.ISUVisma.ServiceLibrary;


namespace Dradario.Bribera.Integration.Visma.Service
{
    /// <summary>
    /// Exception details stay on the server: the client gets a fault without them.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false)]

    public class VismaIntegrationService : IVismaIntegrationService
    {
        /// <summary>
        /// One logger is shared by all instances; it is named after the declaring type, found by
        /// reflection at type initialisation.
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ServiceLibrary.QueryResult ArticleQuery(string text)
        {
            log.Debug("ArticleQuery: " + text);

            return Visma.VismaObj.ArticleQuery(text);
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
            log.Debug("NoteQuery: " + text);

            return Visma.VismaObj.NoteQuery(text);
        }

        public ServiceLibrary.NoteGetResult NoteGet(string noteNumber)
        {
            log.Debug("NoteGet: " + noteNumber);

            return Visma.VismaObj.NoteGet(noteNumber);
        }

        public ServiceLibrary.NoteAddResult NoteAdd(Note note)
        {
            // note.ToString() runs before forwarding, so a null note throws here and
            // Visma.VismaObj is not called.
            log.Debug("NoteAdd: " + note.ToString());

            return Visma.VismaObj.NoteAdd(note);
        }

        public ServiceLibrary.OrderQueryResult OrderQuery(string text)
        {
            log.Debug("OrderQuery: " + text);

            return Visma.VismaObj.OrderQuery(text);
        }

        public ServiceLibrary.OrderGetResult OrderGet(double orderNumber)
        {
            // The double is concatenated with the current culture's default formatting, so the
            // logged text may differ from the caller's.
            log.Debug("OrderGet: " + orderNumber);
            return Visma.VismaObj.OrderGet(orderNumber);
        }

        public ServiceLibrary.OrderAddResult OrderAdd(Order order)
        {
            log.Debug("OrderAdd: " + order.ToString());

            return Visma.VismaObj.OrderAdd(order);
        }

        public ServiceLibrary.OrderCreateNoteResult OrderCreateNote(double orderNumber, Dictionary<int, OrderUpdateEntry> articles)
        {
            // Gathers every entry's ToString into one debug line; only the dictionary values are
            // logged, not their int keys.
            string artdbg = "";

            foreach (var item in articles.Values)
            {
                // Entries are joined with no separator. An empty dictionary leaves artdbg empty,
                // and a null dictionary throws in the loop before forwarding.
                artdbg += "OrderUpdateEntry: " + item.ToString();
            }
            log.Debug("OrderCreateNote: " + orderNumber + "\n" + artdbg);

            return Visma.VismaObj.OrderCreateNote(orderNumber, articles);
        }

        public ServiceLibrary.OrderDeliveredResult OrderDelivered(string orderNumber)
        {
            log.Debug("OrderDelivered: " + orderNumber);

            return Visma.VismaObj.OrderDelivered(orderNumber);
        }

        /// <summary>
        /// Answers without calling Visma.VismaObj, so a successful Ping shows that the endpoint
        /// responds but not that Visma does.
        /// </summary>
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
