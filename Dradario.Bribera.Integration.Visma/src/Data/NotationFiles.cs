/*
 * Pulls text files from an FTP location, parses each into a Notation and passes it to a Connector
 * for import, reporting progress through the Notify event and a log4net logger. A caller first
 * invokes StartImport, which builds the shared credential and returns the sorted directory
 * listing. The caller then calls LoadFile for each FileStatus and DeleteFile once a file has been
 * handled. LoadFile downloads with retries, ParseFileData picks the receipt or Z-report layout
 * from the first line, and ImportFile opens a connection around the import and disconnects in a
 * finally block. Results are recorded on the FileStatus through LastError and IsInvalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.IO;

using log4net;

using Dradario.Bribera.Integration.Visma.Models;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    /// <summary>
    /// Holder of files in Ftp location awaiting import into Visma.
    /// </summary>
    [Serializable()]
    public class NotationFiles
    {
        private string ftpUrl;
        private string ftpUser;
        private string ftpPass;
        /// <summary>
        /// Directory listed by GetFileList; LoadFile and DeleteFile build their URLs from ftpUrl
        /// and the file name alone.
        /// </summary>
        private string toVismaPath;
        private string toBriberaPath;
        /// <summary>
        /// Customer id used when a file's customer row is empty once its fixed prefix is removed.
        /// </summary>
        private string defaultCustomerId;
        /// <summary>
        /// Assigned only in StartImport, so every later FTP request uses the credential from the
        /// latest StartImport call.
        /// </summary>
        private NetworkCredential credential;

        /// <summary>
        /// Carries readable progress and error messages; every raise checks for null first, because
        /// subscribers are optional.
        /// </summary>
        public delegate void NotificationHandler(string info);
        public event NotificationHandler Notify;

        #region Initialization Methods
        /// <summary>
        /// Set up a list of notations to import
        /// </summary>
        /// <param name="url">The url of the midtier location containing files to import</param>
        /// <param name="user">The username for the ftp</param>
        /// <param name="pass">The password for the ftp</param>

        public NotationFiles(string url, string user, string pass, string vismaPath, string briberaPath, string defaultCustomer)
        {
            // Only stores the settings; no credential or FTP request is created until StartImport
            // runs.
            ftpUrl = url;
            ftpUser = user;
            ftpPass = pass;
            toVismaPath = vismaPath;
            toBriberaPath = briberaPath;
            defaultCustomerId = defaultCustomer;
        }


        /// <summary>
        /// Loads the sorted list of files on the FTP location.
        /// </summary>
        public List<string> StartImport()
        {
            // Must run before LoadFile or DeleteFile, since this is the only place the credential
            // is created.
            credential = new NetworkCredential(ftpUser, ftpPass);

            List<string> allfiles = GetFileList();

            // Uses the default string comparer, so names come back in text order; for example
            // "b10" sorts before "b9".
            allfiles.Sort();

            return allfiles;
        }


        public void LoadFile(FileStatus file)
        {
            if (file.ReadyToDelete) //No use in loading a file that is already marked for deletion.
            {
                log.DebugFormat("Ignoring file {0} because it has already been handled, and marked for deletion.",
                   file.Filename);
                return; //skip it
            }
   
            // Stays empty unless a download succeeds, and it is parsed only when forceSkip is
            // still false.
            string fileData = "";
            string url = string.Format("ftp://{0}/{1}", ftpUrl, file.Filename);
            int count = 0;
            bool retry = true;
            bool forceSkip = false;
            // count rises on each failure and the loop ends once it passes 10, so a file gets at
            // most 11 attempts about one second apart before it is skipped.
            while (retry) //As long as we do not have a succesful download, we will retry 10 times.
            {
                try
                {
                    // A new request is built on each attempt because an FtpWebRequest cannot be
                    // reused after GetResponse; no Method is set, so the default file download
                    // applies.
                    FtpWebRequest request = (FtpWebRequest)FtpWebRequest.Create(url);
                    request.Credentials = credential;

                    using (WebResponse response = request.GetResponse())
                    using (Stream strem = response.GetResponseStream())
                    using (TextReader reader = new StreamReader(strem))
                    {
                        fileData = reader.ReadToEnd();
                    }
                    retry = false;
                }
                catch (Exception ex)
                {
                    count++;
                    if (count > 10)
                    {
                        if (Notify != null)
                            Notify("Error communicating with FTP midtier. Ignoring file " + file.Filename);
                        retry = false;
                        // A download failure sets neither LastError nor IsInvalid, so the
                        // FileStatus is left as it was.
                        forceSkip = true;
                        log.Error(string.Format("Error while trying to load file [{0}]", file.Filename));
                        log.Error(ex);
                    }
                    else //Failed to load the file. Pause for 1 second and retry.
                    {
                        System.Threading.Thread.Sleep(1000);
                        retry = true;
                    }
                }
            } // while

            if (forceSkip == false)
            {
                if (Notify != null)
                    Notify("Importing file: " + file.Filename + ".");

                // A null result means an unknown header or a rejected row; the parse step raises
                // no exception for those cases.
                Notation note = ParseFileData(fileData, file.Filename);

                log.Debug("File content: \n" + fileData);
                //Check and do the import
                if (note != null)
                {
                    try
                    {
                        // An import failure is reported through Notify and kept in the file's
                        // LastError. The file is not marked invalid here.
                        ImportFile(note, file);
                    }
                    catch (Exception impEx)
                    {
                        // Only the message is kept on the file; the exception itself is not logged
                        // here.
                        file.LastError = impEx.Message;
                        if (Notify != null)
                            Notify(string.Format("An error occured during import. Error: [{0}]", impEx.Message));
                    }
                }
                else
                {
                    if (Notify != null)
                        Notify("Ignoring file. Not a valid file type or corrupted data in file.");
                    log.Warn(string.Format("File [{0}] is not of any know format, or is corrupted. File will be ignored.", file.Filename));
                    // IsInvalid is set only for files that downloaded but could not be parsed.
                    file.IsInvalid = true;
                }
            }
        }


        protected Notation ParseFileData(string fileContent, string filename)
        {
            // On Windows each CRLF splits twice, leaving an empty string between lines; the loops
            // below skip these as blank rows.
            string[] rows = fileContent.Split(Environment.NewLine.ToCharArray());
            Notation retVal = null;

            if (rows.Count() < 1) //No lines in the file.
                return null;

            // Only the first element is treated as the header, so a file that starts with a blank
            // line matches neither case and the method returns null.
            string fileHeader = rows[0].Trim(); //Format: "# I3CSEv1.2" or "# I3CSSEv1.2"
            log.Debug(string.Format("Fileheader: [{0}]", fileHeader));
            // Any header other than the two exact strings leaves retVal null.
            switch (fileHeader)
            {
                case "# I3CSEv1.2":
                    retVal = new Notation(NotationType.Receipt);
                    // i counts only data rows, because comment and blank rows continue before the
                    // increment; the header row starts with '#' and is skipped too.
                    int i = 0;
                    foreach (string row in rows)
                    {
                        if (row.StartsWith("#") || row.Trim() == "") //Comment or empty line
                            continue;
                        // Data row 0 is the customer, 1 the report date, 2 the receipt number, and
                        // every later row is a post.
                        switch (i)
                        {
                            case 0: //CustomerID
                                {
                                    // Drops a fixed 12-character prefix. TrimEnd only, so leading
                                    // spaces stay part of the id. An id that is empty after
                                    // trimming falls back to the configured default customer. A
                                    // shorter row makes the file corrupt.
                                    if (row.Length < 12) return null;
                                    string customerId = row.Remove(0, 12).TrimEnd();
                                    // Example: a 15-character row ending in three spaces gives the
                                    // default customer, while one ending in " 42" keeps " 42" with
                                    // its leading space.
                                    if (customerId != "")
                                        retVal.CustomerId = customerId;
                                    else
                                        retVal.CustomerId = defaultCustomerId;
                                    log.Debug(string.Format("CustomerId: [{0}]", retVal.CustomerId));
                                    break;
                                }
                            case 1: // ReportDate
                                {
                                    // Drops a fixed six-character prefix; Convert.ToDateTime
                                    // follows the current culture, so the same text can parse
                                    // differently under another locale.
                                    string date = row.Remove(0,6).Trim();
                                    try
                                    {
                                        retVal.ReportDate = Convert.ToDateTime(date);
                                        log.Debug(string.Format("ReportDate: [{0}]", retVal.ReportDate));
                                    }
                                    catch
                                    {
                                        // A date that cannot be parsed rejects the whole file.
                                        return null;
                                    }
                                    break;
                                }
                            case 2: //ReceiptNumber
                                {
                                    // Drops a fixed nine-character prefix and keeps the rest as
                                    // text without checking it.
                                    string rnr = row.Remove(0, 9).Trim();
                                    retVal.ReceiptNumber = rnr;
                                    log.Debug(string.Format("ReceiptNumber: [{0}]", retVal.ReceiptNumber));
                                    break;
                                }
                            default: //Everything else are posts
                                {
                                    try
                                    {
                                        // The first post that fails aborts parsing, so a partial
                                        // Notation is never returned; LoadFile then raises its own
                                        // second notice and marks the file invalid.
                                        retVal.AddRow(row);
                                    }
                                    catch
                                    {
                                        if (Notify != null)
                                            Notify("Corupted data in file. File will be ignored.");
                                        log.Error("Corupted data in file. File will be ignored.");
                                        return null;
                                    }
                                    break;
                                }
                        }// switch
                        i++;
                    }//foreach
                    break;
                // Same layout as the receipt format except there is no receipt number and the
                // second data row is discarded, so posts start at data row 2.
                case "# I3CSSEv1.2":
                    retVal = new Notation(NotationType.ZReport);
                    int j = 0;
                    foreach (string row in rows)
                    {
                        if (row.StartsWith("#") || row.Trim() == "") //Comment or empty line
                            continue;
                        switch (j)
                        {
                            case 0: //CustomerID
                                {
                                    // Same prefix handling as the receipt format, but the chosen
                                    // id is not logged.
                                    if (row.Length < 12) return null;
                                    string customerId = row.Remove(0, 12).TrimEnd();
                                    if (customerId != "")
                                        retVal.CustomerId = customerId;
                                    else
                                        retVal.CustomerId = defaultCustomerId;
                                    break;
                                }
                            case 1: // ReportDate is ignored in this file type.
                                break;
                            default: //Everything else are posts
                                {
                                    try
                                    {
                                        retVal.AddRow(row);
                                    }
                                    catch
                                    {
                                        if (Notify != null)
                                            Notify("Corupted data in file. File will be ignored.");
                                        log.Error("Corupted data in file. File will be ignored.");
                                        return null;
                                    }
                                    break;
                                }
                        }// switch
                        j++;
                    }//foreach
                    break;
            }

            // A recognised header with no data rows still yields a Notation, with no customer id
            // and no posts.
            return retVal;
        }


        /// <summary>
        /// Get files in a FTP-dir.
        /// </summary>
        /// <returns>A list of filenames</returns>
        List<string> GetFileList()
        {
            log.Info(string.Format("Loading filelist from FTP server [{0}@{1}/{2}]", ftpUser, ftpUrl, toVismaPath));
            List<string> fileList = new List<string>();
            string url = string.Format("ftp://{0}/{1}", ftpUrl, toVismaPath);
            int count = 0;
            bool retry = true;
            while (retry) //As long as we do not have a succesful download, we will retry 10 times.
            {
                try
                {
                    // Reset on every attempt so names read before a failure are not duplicated
                    // when the request is retried.
                    fileList = new List<string>();
                    FtpWebRequest request = (FtpWebRequest)FtpWebRequest.Create(url);
                    // NLST returns bare names one per line, and they are added exactly as the
                    // server sends them.
                    request.Method = "NLST";
                    request.Credentials = credential;

                    using (WebResponse response = request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (TextReader reader = new StreamReader(stream))
                    {
                        string file;
                        while ((file = reader.ReadLine()) != null)
                        {
                            fileList.Add(file);
                            log.Info(string.Format("Added file [{0}] to working list.", file));
                        }
                    }
                    retry = false;
                }
                catch (Exception ex)
                {
                    count++;
                    // After 11 failures the list is returned empty without raising Notify, so
                    // StartImport gives the caller nothing to process.
                    if (count > 10)
                    {
                        retry = false;
                        log.Error("Error while communicating with FTP.");
                        log.Error(ex);
                    }
                    else //Failed to get the filelist. Pause for 1 second and retry.
                    {
                        retry = true;
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            } // while
            return fileList;
        }

        #endregion


        #region Import Methods



        /// <summary>
        /// Delete the file from the MidTier
        /// </summary>
        /// <param name="file">The file to delete.</param>
        public void DeleteFile(FileStatus file)
        {
            log.Debug("Trying to delete file " + file.Filename);
            // Single attempt with no retry; a failure is logged and swallowed, so the caller
            // cannot tell whether the file was removed.
            try
            {
                string url = string.Format("ftp://{0}/{1}", ftpUrl, file.Filename);
                FtpWebRequest request = (FtpWebRequest)FtpWebRequest.Create(url);
                request.Credentials = credential;
                request.Method = WebRequestMethods.Ftp.DeleteFile;

                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    // Notify is raised only on success, with the server's status text.
                    if (Notify != null)
                        Notify(string.Format("Deleted file in Mid Tier with status: {0}", response.StatusDescription));
                    log.DebugFormat("Deleted file in Mid Tier with status: {0}", response.StatusDescription);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occureded while deleting MidTier file.", ex);
            }
        }
        #endregion

        /// <summary>
        /// One static logger named after the declaring type and shared by all instances.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Add a filename to the processedFiles.txt file.
        /// </summary>
        private void MoveToIgnoreList(string filename)
        {

            // Relative path, so the list is written to the process's current working directory.
            string fileName = "processedFiles.txt";
            // Both branches write one line; the first call creates the file and later calls append
            // to it.
            if (!File.Exists(fileName))
            {
                using (StreamWriter sw = File.CreateText(fileName))
                {
                    sw.WriteLine(filename);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(fileName))
                {
                    sw.WriteLine(filename);
                }
            }
        }


        public void ImportFile(Notation note, FileStatus file)
        {
            // A fresh connection is opened for every file that reaches import.
            Connector conn = Connector.Connect();

            try
            {
                conn.ImportNotation(note, file);
            }
            finally
            {
                // Runs even when ImportNotation throws; the exception still reaches LoadFile,
                // which stores its message in LastError.
                conn.Disconnect();
            }
        }

    }
}
