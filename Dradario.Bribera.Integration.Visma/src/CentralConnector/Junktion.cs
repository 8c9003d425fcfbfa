/**
 * @description   Vismas implementering av jungtion till Central
 **/

using Dradario.Lagerkoll.CentralServiceLibrary;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Dradario.Bribera.Integration.Visma.Service.CentralConnector
{
    /// <summary>
    /// Wraps Server with an isConnected flag and turns its status results into plain values or log
    /// lines for Integrator.
    /// </summary>
    public class Junktion
    {
        private bool isConnected;

        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected Server server;

        public Junktion(string url, string username, string password, long maxReceivedMessageSize, int maxBufferSize)
        {
            server = new Server();
            server.Url = url;
            server.Username = username;
            server.Password = password;
            server.MaxReceivedMessageSize = maxReceivedMessageSize;
            server.MaxBufferSize = maxBufferSize;
            this.isConnected = false;
        }

        /// <summary>
        /// A ping is sent even when already connected. A failed ping clears the flag, so the next
        /// call rebuilds the channel before pinging.
        /// </summary>
        protected bool Connect()
        {
            if (!this.isConnected)
            {
                server.Connect();
            }
            PingResult pRes = server.Ping();
            if (pRes.Status != ResultStatusEnum.Ok)
            {
                log.Error("Error recieved from Central while sending a ping: " + pRes.Status + " " + pRes.Message);
                this.isConnected = false;
            }
            else
            {
                log.Debug("Connected to Central: " + pRes.Status);
                this.isConnected = true;
            }
            return isConnected;
        }

        /// <summary>
        /// Does nothing unless the last ping succeeded. After a failed ping the server channel is
        /// left to the next Connect.
        /// </summary>
        public void Close()
        {
            if (!this.isConnected) return;
            server.Close();
            this.isConnected = false;
        }

        public bool Ping()
        {
            return Connect();
        }

        /// <summary>
        /// Returns an empty list when the service should not run. Otherwise it returns the result's
        /// Articles as given, including the preset Error result that Server returns when the remote
        /// call throws.
        /// </summary>
        public List<string> GetUpdatedArticles(DateTime updatedAfter)
        {
            List<string> articleList = new List<string>();
            if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                Connect();
                GetArticleListResult res = server.GetArticleList(updatedAfter);
                articleList = res.Articles;
            }
            return articleList;
        }

        /// <summary>
        /// Any status other than Ok, including Server's preset Error after a failed call, yields
        /// null. Integrator treats that null as the article being absent from Central.
        /// </summary>
        public ArticleEntry GetArticle(string artNum)
        {
            GetArticleResult res = server.GetArticle(artNum);
            if (res.Status == ResultStatusEnum.Ok)
            {
                return res.Article;
            }
            else
            {
                log.Debug("Recieved unexpectes status back from server.GetArticle(" + artNum + "). [" + res.Status + " " + res.Message + "]");
            }
            return null;
        }

        /// <summary>
        /// AuthFailed and Error are logged as errors and Failed at debug level, while Ok and any
        /// other status pass silently. Nothing is returned, so the caller cannot tell the outcome.
        /// </summary>
        public void Update(ArticleEntry artEntry)
        {
            if (ServiceEmployer.DesiredServiceState != ServiceState.Run) return;
            UpdateArticleResult res = server.UpdateArticle(artEntry);
            switch (res.Status)
            {
                case ResultStatusEnum.AuthFailed:
                case ResultStatusEnum.Error:
                    log.Error("Error during update: " + res.Status + " - " + res.Message);
                break;
                case ResultStatusEnum.Failed:
                    log.Debug("UpdateArticle did not return OK: " + res.Status + " - " + res.Message);
                break;
                case ResultStatusEnum.Ok:

                default:; break;
            }
        }
    }
}
