using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;

using Dradario.Bribera.Integration.Visma.Models;

namespace Dradario.Bribera.Integration.Visma.BusinessLogic
{
    /// <summary>
    /// Keeps the list of handled files in ImportStatus.xml under DataPath. Load must run first,
    /// because AddMidTierFile, ResetExistFlag and Store all read Data without a null check.
    /// </summary>
    public class FileStatusManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Path that data files are stored in. 
        /// </summary>
        /// 
        public string DataPath { get; set; }

        /// <summary>
        /// Filename complete for the ImportStatus data file. 
        /// </summary>
        public string DataFile
        {
            get 
            {
                // Throws before formatting, so a null DataPath never yields the root-relative
                // "\ImportStatus.xml".
                GotDataPath();
                // Example: DataPath "C:\data" gives "C:\data\ImportStatus.xml".
                return string.Format(@"{0}\{1}", DataPath, DATA_FILENAME); 
            }
        }

        /// <summary>
        /// Filename for the legacy datafile. (no path)
        /// </summary>
        public string LegacyDataFile { get; set; }

        /// <summary>
        /// Data handled in the file.
        /// </summary>
        public ImportStatusData Data { get; set; }

        /// <summary>
        /// Constant. (No path) Changing it will break all installed version on the companies
        /// as every datafile is already named this.
        /// </summary>
        private const string DATA_FILENAME = "ImportStatus.xml";

        /// <summary>
        /// The old file.
        /// </summary>
        private const string LEGACY_DATAFILE = "processedFiles.txt";

        /// <summary>
        /// Load the datafile.
        /// </summary>
        public void Load()
        {
            // Data is set in both branches before HandleLegacyFile runs, because that method
            // appends to Data.Files.
            GotDataPath();
            if (File.Exists(DataFile))
            {
                using (var tr = new StreamReader(DataFile))
                {
                    try
                    {
                        var xs = new XmlSerializer(typeof(ImportStatusData));
                        Data = (ImportStatusData)xs.Deserialize(tr);
                    }
                    catch (Exception parseex)
                    {
                        // This is really bad as everything is relied on this datafile.
                        log.Fatal("Unable to parse ImportStatus.xml", parseex);
                        // Rethrows instead of falling back to an empty list. The parse exception
                        // is kept only in the log, not as the inner exception.
                        throw new Exception("Unable to parse datafile " + DataFile);
                    }
                }
            }
            else
            {
                log.DebugFormat("Creating new File import status data to be stored as {0}.", DataFile);
                // A missing file counts as a first run: the list starts empty and LastRun is set
                // to now.
                Data = new ImportStatusData() { LastRun = DateTime.Now, Files = new List<FileStatus>() };
            }

            //  when the datafile is loaded handle the legacy file. 

            HandleLegacyFile();
        }

        /// <summary>
        /// Store stuff to the datafile. 
        /// </summary>
        public void Store()
        {
            // Entries with PurgeThisEntry are left out of the written file but stay in Data until
            // the next Load.
            GotDataPath();

            // Store all the stuff but remove the entries that no longer exist. 

            var transferObject = new ImportStatusData()
            {
                Files = Data.Files.Where(e => !e.PurgeThisEntry).ToList(),
                LastRun = Data.LastRun
            };

            // StreamWriter with a path overwrites any existing file.
            using (var tw = new StreamWriter(DataFile))
            {
                var xs = new XmlSerializer(typeof(ImportStatusData));
                xs.Serialize(tw, transferObject);
            }
        }

        /// <summary>
        /// Do what is needed to add a new file to the filestatus or update an existing one. 
        /// </summary>
        /// <param name="filename"></param>
        public void AddMidTierFile(string filename)
        {
            // Find existing file.

            var dbFile = Data.Files.FirstOrDefault(e => e.Filename == filename);

            // Check if file was found. If not create a new one with appropriate values. 

            if (dbFile == null)
            {
                // Filename is compared with ==, which is ordinal and case-sensitive, so "A.txt"
                // and "a.txt" get separate entries. When duplicates exist, only the first match is
                // updated.
                dbFile = new FileStatus()
                {
                    Filename = filename,
                    ArticlesImported = false,
                    ExistInMidTier = true,
                    DeleteFile = false,
                    MeansOfPaymentImported = false
                };
                Data.Files.Add(dbFile);
            }
            else
            {
                // The entry exist. Set the "exist in mid tier"-flat to true and a scanner not will not remove the entry. 
                dbFile.ExistInMidTier = true;
            }

        }

        /// <summary>
        /// Reset the exist flag in all entries. This is used by the filescanner. 
        /// </summary>
        public void ResetExistFlag()
        {
            // Meant to run before the scanner calls AddMidTierFile for each file found. Entries
            // still false afterwards were not seen in that scan.
            Data.Files.ForEach(e =>
                {
                    e.ExistInMidTier = false;
                }
                );
        }

        /// <summary>
        /// Check for the legacy datafile and if it exist merge entry with the new structure.
        /// </summary>
        private void HandleLegacyFile()
        {
            // This is a relative path, so it resolves against the current directory. Main sets
            // that to the config file's folder.
            if (File.Exists(LEGACY_DATAFILE))
            {
                log.DebugFormat("Legacy datafile found. Converting, making a backup of it as {0}.bak and deleting it.", LEGACY_DATAFILE);

                // Open the datafile, read all the entries and replay them as datafiles. 

                var legacyCollection = new Service.Data.ProcessedFiles(LEGACY_DATAFILE);

                // Names are added without checking Data.Files, so a name already tracked gets a
                // second entry.
                foreach (var processedFile in legacyCollection.FileList)
                {
                    // All import flags are set to true and ExistInMidTier to false.
                    Data.Files.Add(
                        new FileStatus()
                        {
                            Filename = processedFile,
                            DeleteFile = true,  // they had probably already been deleted
                            ArticlesImported = true,
                            MeansOfPaymentImported = true,
                            ExistInMidTier = false  // Don't need this since it will disappear on the next store()
                        });
                }

                // Rename the legacy file.  

                File.Move(LEGACY_DATAFILE, LEGACY_DATAFILE + ".bak");
                // File.Move throws IOException if processedFiles.txt.bak already exists. The
                // exception propagates out of Load.
                File.Delete(LEGACY_DATAFILE);
            }
        }

        /// <summary>
        /// Check if we got a data path for the data file. Throw an exception if we dont. 
        /// </summary>
        private void GotDataPath()
        {
            // Only null is rejected; an empty string passes.
            if (DataPath == null)
            {
                throw new Exception("It's really an awful idea to NOT " +
                    "have a path for quite important data file containing " +
                    "information regarding processed files. Now CHECK YOUR CONFIG!");
            }

        }
    }
}
