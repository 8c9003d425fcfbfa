/*
 * Declares the WCF service contract. Query operations take free text and return lists, get
 * operations fetch one article, customer, note or order, NoteAdd and OrderAdd take a whole note or
 * order, and Ping takes nothing. Every operation returns Result or a type derived from it, so
 * callers read Status and Message the same way. Order numbers are passed as a double to OrderGet
 * and OrderCreateNote but as a string to OrderDelivered.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [ServiceContract]
    public interface IVismaIntegrationService
    {
        [OperationContract]
        QueryResult ArticleQuery(string text);

        [OperationContract]
        ArticleGetResult ArticleGet(string articleNumber);

        [OperationContract]
        QueryResult CustomerQuery(string text);

        [OperationContract]
        CustomerGetResult CustomerGet(string customerId);

        [OperationContract]
        QueryResult NoteQuery(string text);

        [OperationContract]
        NoteGetResult NoteGet(string noteNumber);

		[OperationContract]
		NoteAddResult NoteAdd(Note note);

        [OperationContract]
        OrderQueryResult OrderQuery(string text);

        [OperationContract]
        OrderGetResult OrderGet(double orderNumber);

		[OperationContract]
		OrderAddResult OrderAdd(Order order);

        [OperationContract]
        OrderCreateNoteResult OrderCreateNote(double orderNumber, Dictionary <int, OrderUpdateEntry> articles);

        [OperationContract]
        OrderDeliveredResult OrderDelivered(string orderNumber);

        [OperationContract]
        Result Ping();
    }
}
