/*
 * Data shapes for transferring files: a file with its contents, tags, filter, path and position
 * within a series, and a per-series file count and size. None of them has behavior beyond holding
 * values.
 */
using System.Collections.Generic;
using EvilDICOM.Core.Interfaces;

namespace AllaLix
{
    public class FileTag
    {
        public string value { get; set; }
    }

    public class SerializedFileWithTags
    {
        public string filename;
        public string filedata;
        public string seriesGuid;
        public decimal fileSize;
        /// <summary>
        /// Tags are keyed by name, and each holds a single string value.
        /// </summary>
        public Dictionary<string, FileTag> fileTags;
        public Filter filter;
        public string fullFilePath;
        public int totalNoOfFilesInSeries;
        public int fileNoInSeries;
        public long lastModified;
    }

    public class SeriesFileCount
    {
        public string seriesGuid;
        public int fileCount;
        public decimal seriesSize;
    }

}
