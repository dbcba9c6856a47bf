using System.Collections.Generic;

namespace AllaLix
{
    public class FileTag
    {
        public string value { get; set; }
    }

    /// <summary>
    /// One file of a series, carried with its data, its tags and the filter that matched it.
    /// </summary>
    public class SerializedFileWithTags { 
        public string filename;
        public string filedata;
        public string seriesGuid;
        public decimal fileSize;
        /// <summary>
        /// Keys are tag names known only at run time, so a dictionary is used rather than fields.
        /// </summary>
        public Dictionary<string, FileTag> fileTags; //list of DICOM tags (not known at compile time)
        public Filter filter; //~the filter used to find/match this file
        public string fullFilePath;
        public int totalNoOfFilesInSeries;
        public int fileNoInSeries;
        public long lastModified;
    }

    /// <summary>
    /// Running per-series totals of file count and size.
    /// </summary>
    public class SeriesFileCount
    {
        public string seriesGuid;
        public int fileCount;
        public decimal seriesSize;
    }
}
