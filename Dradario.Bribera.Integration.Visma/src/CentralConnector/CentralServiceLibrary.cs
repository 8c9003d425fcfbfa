/**
 * @description   The WCF contract of the central server, as Server.cs calls it.
 **/

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Dradario.Lagerkoll.CentralServiceLibrary
{
    /// <summary>
    /// Each operation takes the user name and password as its first two arguments, so every call
    /// carries its own credentials.
    /// </summary>
    [ServiceContract]
    public interface IBribera3Service
    {
        [OperationContract]
        PingResult Ping(string username, string password);

        [OperationContract]
        GetLicenseInfoResult GetLicenseInfo(string username, string password);

        [OperationContract]
        GetArticleResult GetArticle(string username, string password, string articleNumber);

        /// <summary>
        /// Only article numbers come back (see GetArticleListResult), so the full entry of each
        /// changed article has to be read with GetArticle.
        /// </summary>
        [OperationContract]
        GetArticleListResult GetChangedArticleList(string username, string password, DateTime changedAfter);

        [OperationContract]
        UpdateArticleResult UpdateArticle(string username, string password, ArticleEntry article, string comment);

        [OperationContract]
        AddArticleResult AddArticle(string username, string password, ArticleEntry article, string comment);
    }

    /// <summary>
    /// With EnumMember and no Value set, each value goes on the wire by its name, so renaming a
    /// member changes the contract.
    /// </summary>
    [DataContract]
    public enum ResultStatusEnum
    {
        [EnumMember] Ok,
        [EnumMember] Failed,
        [EnumMember] AuthFailed,
        [EnumMember] Error
    }

    /// <summary>
    /// Only PingResult is listed as a known type, so it alone of the subclasses may be sent where a
    /// CentralResult is declared.
    /// </summary>
    [DataContract]
    [KnownType(typeof(PingResult))]
    public class CentralResult
    {
        [DataMember]
        public ResultStatusEnum Status { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors when it reads a message, so a received
        /// result without a Message holds null, not this empty string.
        /// </summary>
        public CentralResult()
        {
            Message = "";
        }
    }

    [DataContract]
    public class PingResult : CentralResult { }

    [DataContract]
    public class GetLicenseInfoResult : CentralResult { }

    [DataContract]
    public class UpdateArticleResult : CentralResult { }

    [DataContract]
    public class AddArticleResult : CentralResult { }

    [DataContract]
    public class GetArticleResult : CentralResult
    {
        [DataMember]
        public ArticleEntry Article { get; set; }
    }

    [DataContract]
    public class GetArticleListResult : CentralResult
    {
        [DataMember]
        public List<string> Articles { get; set; }

        /// <summary>
        /// The empty list covers results built locally; a received result that lacks Articles still
        /// gives null, because the constructor is skipped on deserialization.
        /// </summary>
        public GetArticleListResult()
        {
            Articles = new List<string>();
        }
    }

    [DataContract]
    public class ArticleEntry
    {
        [DataMember] public string ArticleNumber { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Barcode { get; set; }
        [DataMember] public string GroupName { get; set; }
        [DataMember] public string Unit { get; set; }
        [DataMember] public bool Active { get; set; }
        [DataMember] public int Vat { get; set; }
        [DataMember] public decimal CostPrice { get; set; }
        [DataMember] public decimal PriceIncVat { get; set; }
        [DataMember] public decimal PriceExVat { get; set; }
        [DataMember] public DateTime LastModified { get; set; }

        /// <summary>
        /// Only the strings get defaults here (""), while Active, Vat, the prices and LastModified
        /// keep false, zero and DateTime.MinValue.
        /// </summary>
        public ArticleEntry()
        {
            ArticleNumber = "";
            Name = "";
            Description = "";
            Barcode = "";
            GroupName = "";
            Unit = "";
        }
    }
}
