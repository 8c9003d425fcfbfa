/*
 * Describes the XML-serialized record of import runs: when the last run happened and, for each
 * file, which parts were imported, any errors, and whether the entry may be deleted or purged.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dradario.Bribera.Integration.Visma.Models
{
	[XmlRoot("ImportStatus", Namespace = @"http://www.pos-vendor.example/IsuInVisma/ImportStatus/1.0")]
	public class ImportStatusData
	{
		public DateTime LastRun { get; set; }
		public List<FileStatus> Files { get; set; }
	}
	public class FileStatus {
		public string Filename { get; set; }
		public bool ArticlesImported { get; set; }
		public bool MeansOfPaymentImported { get; set; }
		public bool HasImportErrors { get; set; }
		public string ImportErrorMessage { get; set; }
		public bool IsInvalid { get; set; }
	    public bool DeleteFile { get; set; }
	    public string LastError { get; set; }
        public DateTime ImportedTime { get; set; }
	    public bool ExistInMidTier { get; set; }

	    /// <summary>
	    /// An invalid file is always ready to delete. Otherwise both articles and means of payment
	    /// must have been imported.
	    /// </summary>
	    public bool ReadyToDelete
	    {
	        get
	        {
	            if (IsInvalid) return true;

                return (ArticlesImported && MeansOfPaymentImported);
	        }
	    }
        /// <summary>
        /// True once the file no longer exists in the mid tier.
        /// </summary>
        public bool PurgeThisEntry
	    {
	        get { return !ExistInMidTier; }
	    }
	}
}
