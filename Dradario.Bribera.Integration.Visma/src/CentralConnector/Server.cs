/**
 * @description   Manages the connection with the Central web services.
 **/

using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Dradario.Lagerkoll.CentralServiceLibrary;

namespace Dradario.Bribera.Integration.Visma.Service.CentralConnector
{
    /// <summary>
    /// Holds the Central address, credentials and WCF channel. Every remote call passes Username
    /// and Password. Each call method pre-fills a result with Error status and "Unable to connect
    /// to Central." and returns that result unchanged when the remote call throws.
    /// </summary>
    public class Server
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until Connect builds a channel and again after Close. Ping checks for null, and the
        /// other calls rely on their catch blocks instead.
        /// </summary>
        protected IBribera3Service service;
        
        protected ChannelFactory<IBribera3Service> factory;

        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public long MaxReceivedMessageSize { get; set; }
        public int MaxBufferSize { get; set; }

        /// <summary>
        /// Returns without building a channel when the url, username or password is empty, leaving
        /// service as it was. A configured url "X" becomes
        /// "X/integration/bribera3/Bribera3Integration.svc". Any previous factory is aborted before
        /// the new one replaces it. Errors are only logged, which also leaves service unchanged.
        /// </summary>
        public void Connect()
        {
            try
            {
                if (this.Url == "" || this.Username == "" || this.Password == "") return;
                string url = String.Format(@"{0}/integration/bribera3/Bribera3Integration.svc", this.Url);
                log.Debug("Using address: " + url);
                EndpointAddress endpointAddress = new EndpointAddress(new Uri(url), new AddressHeader[0]);
                // An https url (CentralUseHttps) sends the calls, credentials included, over TLS.
                BasicHttpBinding binding = new BasicHttpBinding(url.StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                binding.MaxReceivedMessageSize = this.MaxReceivedMessageSize;
                binding.MaxBufferSize = this.MaxBufferSize;
                if (this.factory != null) this.factory.Abort();
                this.factory = new ChannelFactory<IBribera3Service>(binding, endpointAddress);
                this.service = this.factory.CreateChannel();
                log.Debug(String.Format("Channel to Central created, using MaxReceivedMessageSize [{0}], MaxBufferSize [{1}].", this.MaxReceivedMessageSize, this.MaxBufferSize));
            }
            catch (Exception exc)
            {
                log.Error(exc.Message);
            }
        }

        /// <summary>
        /// service is set to null whether or not the graceful close worked, so a later Ping reports
        /// "Not connected" until Connect runs again.
        /// </summary>
        public void Close()
        {
            try {
                ((IClientChannel)this.service).Close();
            }
            catch
            {
                log.Warn("Couldn't close channel to Central gracefully.");
            }
            this.service = null;
        }

        /// <summary>
        /// With no channel it returns Error and "Not connected" without calling Central. If the
        /// remote call throws, the preset Error result is returned, and the logged values are those
        /// presets.
        /// </summary>
        public PingResult Ping()
        {
            PingResult res = new PingResult();
            res.Status = ResultStatusEnum.Error;
            res.Message = "Unable to connect to Central.";
            if (this.service == null) {
                res.Message = "Not connected";
                log.Error("Service channel to Central has not been initalized.");
                return res;
            }
            try {
                res = this.service.Ping(this.Username, this.Password);
                log.Debug("Successfully pinged Central.");
            } catch {
                log.Error(String.Format("Failed to ping Central. Result: {0} {1}", res.Status, res.Message));
            }
            return res;
        }

        public GetLicenseInfoResult GetLicenseInfo()
        {
            GetLicenseInfoResult res = new GetLicenseInfoResult();
            res.Status = ResultStatusEnum.Error;
            res.Message = "Unable to connect to Central.";
            try {
                res = this.service.GetLicenseInfo(this.Username, this.Password);
            } catch { }
            return res;
        }

        /// <summary>
        /// The preset result carries an empty ArticleEntry, but Junktion discards it because its
        /// status is not Ok.
        /// </summary>
        public GetArticleResult GetArticle(string articleNumber)
        {
            GetArticleResult res = new GetArticleResult();
            res.Status = ResultStatusEnum.Error;
            res.Message = "Unable to connect to Central.";
            res.Article = new ArticleEntry();
            try {
                log.Debug("Loading article from Central: "+articleNumber);
                res = this.service.GetArticle(this.Username, this.Password, articleNumber);
            }
            catch { }
            return res;
        }

        /// <summary>
        /// The debug line with the count runs only after the remote call returned.
        /// </summary>
        public GetArticleListResult GetArticleList(DateTime changedTime)
        {
            GetArticleListResult entry = new GetArticleListResult();
            entry.Status = ResultStatusEnum.Error;
            entry.Message = "Unable to connect to Central.";
            try {
                entry = this.service.GetChangedArticleList(this.Username, this.Password, changedTime);
                log.Debug("Loaded list of articles changed after "+changedTime.ToString()+". Found "+entry.Articles.Count+" entries.");
            }
            catch { }
            return entry;
        }

        /// <summary>
        /// The fixed text "Visma integration" is sent along with the entry and the credentials.
        /// </summary>
        public UpdateArticleResult UpdateArticle(ArticleEntry entry)
        {
            UpdateArticleResult res = new UpdateArticleResult();
            res.Status = ResultStatusEnum.Error;
            res.Message = "Unable to connect to Central.";
            try {
                log.Debug("Updating article "+entry.ArticleNumber+" in central.");
                res = this.service.UpdateArticle(this.Username, this.Password, entry, "Visma integration");
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Same pattern as UpdateArticle: preset Error result, fixed "Visma integration" text, any
        /// exception swallowed.
        /// </summary>
        public AddArticleResult AddArticle(ArticleEntry entry)
        {
            AddArticleResult res = new AddArticleResult();
            res.Status = ResultStatusEnum.Error;
            res.Message = "Unable to connect to Central.";
            try {
                res = this.service.AddArticle(this.Username, this.Password, entry, "Visma integration");
            }
            catch { }
            return res;
        }
    }
}
