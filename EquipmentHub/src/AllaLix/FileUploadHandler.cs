/*
 * Finds files that match a request's JSON filters (folder, wildcard, date window, DICOM tag rules
 * and file-type checks), groups them into series, uploads each file to S3 through a presigned URL,
 * and then archives or deletes the uploaded files. getFiles is the entry point: it lets only one
 * run proceed at a time through a static lock and then calls uploadFilteredFiles. That method runs
 * getFilesFromFilter, which calls getFilteredFiles and then SerializeFileList, checks the total
 * size against MaxTotalBytes, emits progress events over the Socket.IO connection and sends each
 * file with SendFileToS3. A series with any failed upload is never processed or disposed, so its
 * files stay in place. The instance keeps the socket, a base answer dictionary carrying the socket
 * id, and the unreadable-file list that is filled during filtering and reported afterwards;
 * ConfigureUploadLimits must run first so that the size limit is set.
 */
using EvilDICOM.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ServiceProcess;
using SocketIOClient;
using EvilDICOM.Core.Enums;
using System.Xml;
using System.Net;
using System.Net.Http;
using HtmlAgilityPack;
using AllaLix;
using System.Text.RegularExpressions;
using EvilDICOM.Core.Element;
using EvilDICOM.Core.Interfaces;
using System.Globalization;
using System.Threading;



namespace AllaLix
{
    internal partial class FileUploadHandler
    {
       
        // Only one upload may run at a time. A second "Upload Files" request parks on this
        // lock and runs as soon as the current upload has finished.
        private static readonly SemaphoreSlim uploadLock = new SemaphoreSlim(1, 1);

        // Single shared client for the presign POST and the S3 PUT.
        private static readonly HttpClient Http = createHttpClient();

        // Total size allowed for a single upload run, in bytes. An upload involving more is
        // rejected; the files are left untouched and the filter can be narrowed instead.
        // Overridden from settings.json ("fileUploadMaxTotalMB").
        public const long DefaultMaxTotalMB = 1024;
        /// <summary>
        /// Bytes in one megabyte (1024 × 1024), used to turn the megabyte setting into bytes and to
        /// turn byte totals back into sizes for messages.
        /// </summary>
        private const long BytesPerMB = 1048576;
        /// <summary>
        /// Set only by ConfigureUploadLimits. Until that runs, the value is 0, so
        /// uploadLimitExceededMessage rejects any run whose files total more than zero bytes.
        /// </summary>
        public static long MaxTotalBytes { get; private set; }

        /// <summary>
        /// Base payload for every Socket.IO event of this run. It starts with the socket id and
        /// later gains the match message, the counts, and either the API results or the upload
        /// button id; sendError copies it rather than changing it.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        /// <summary>
        /// Connection used for every progress, result and error event of the run; set once in the
        /// constructor.
        /// </summary>
        private SocketIO WebSocket = null;
        /// <summary>
        /// Filled by getFilteredFiles with one "path: reason" line for each DICOM file that failed
        /// to parse. Entries from every filter of the run accumulate here, and uploadFilteredFiles
        /// reports them once filtering is done.
        /// </summary>
        private List<string> unreadableFiles = new List<string>();

        /// <summary>
        /// The socket id goes into the base answer so that every emitted payload, errors included,
        /// tells the receiver which client the run belongs to.
        /// </summary>
        public FileUploadHandler(SocketIO socket, string socketId)
        {
            this.WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        /// <summary>
        /// With a missing or invalid "fileUploadMaxTotalMB", the limit falls back to
        /// DefaultMaxTotalMB, giving 1024 × 1048576 = 1073741824 bytes.
        /// </summary>
        public static void ConfigureUploadLimits(JObject settings)
        {
            MaxTotalBytes = readMegabytes(settings, "fileUploadMaxTotalMB", DefaultMaxTotalMB) * BytesPerMB;
        }

        /// <summary>
        /// Returns the default without logging when settings is null, the key is absent or its
        /// value is JSON null. A present value must parse with NumberStyles.None, so signs, spaces,
        /// decimal points and separators all fail. For example, "2048" gives 2048, while "-5",
        /// "1.5" or "0" log a message and give the default.
        /// </summary>
        private static long readMegabytes(JObject settings, string key, long defaultMB)
        {
            JToken value = settings == null ? null : settings[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return defaultMB;
            }
            long mb;
            // The upper bound keeps the later multiplication by BytesPerMB from overflowing a
            // long.
            if (long.TryParse(value.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out mb) && mb > 0 && mb <= long.MaxValue / BytesPerMB)
            {
                return mb;
            }
            SocketConsoleLog.Log("FileUploader", key + " in settings.json must be a whole number of megabytes above 0, not \"" + value + "\"; using the default of " + defaultMB + " MB");
            return defaultMB;
        }

        /// <summary>
        /// Returns null when the total fits, with a total equal to the limit counting as fitting;
        /// otherwise it returns the user-facing refusal text. Example with the default limit:
        /// 1073741825 bytes exceeds 1073741824, so the message is returned with both sizes
        /// formatted by describeSize.
        /// </summary>
        public static string uploadLimitExceededMessage(decimal totalBytes)
        {
            if (totalBytes <= MaxTotalBytes)
            {
                return null;
            }
            return "The files matched for upload total " + describeSize(totalBytes) + ", which is more than this Equipment Hub's limit of " + describeSize(MaxTotalBytes) + " per upload. Nothing was uploaded and the files were left in place. Narrow the filters (folder, wildcard or date range), or raise fileUploadMaxTotalMB in the Equipment Hub's settings.json";
        }

        /// <summary>
        /// Switches to GB at 1024 MB. Example: 1610612736 bytes is 1536 MB and is shown as "1.5
        /// GB"; 524288 bytes is 0.5 MB and is shown as "0.5 MB". Invariant culture keeps the
        /// decimal separator a dot.
        /// </summary>
        private static string describeSize(decimal bytes)
        {
            decimal megabytes = bytes / BytesPerMB;
            return megabytes >= 1024 ? (megabytes / 1024).ToString("0.##", CultureInfo.InvariantCulture) + " GB" : megabytes.ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Decodes files from filters
        /// </summary>
        public List<SerializedFileWithTags> getFilesFromFilter(string jsonInput, string DateString)
        {
            FilterContainer filterContainer = convertJsonToFilterObject(jsonInput);
            List<SerializedFileWithTags> serializedFileWithTags = new List<SerializedFileWithTags>();
            foreach (Filter filter in filterContainer.filters)
            {
                if (!filter.active)
                {
                    continue;
                }
                // Passes the filter's own matchDateFilter as the date switch, together with this
                // instance's unreadableFiles list. Inactive filters never reach this call.
                Dictionary<string, List<string>> filteredFilesGrouped = getFilteredFiles(filter, DateString, filter.matchDateFilter, unreadableFiles);
                foreach (KeyValuePair<string, List<string>> entry in filteredFilesGrouped)
                {
                    // Each group becomes a single series or, for per-file types, one series per
                    // file. Results are appended in order, so the files of one series stay
                    // contiguous, and the upload loop relies on that.
                    List<SerializedFileWithTags> serFiles = SerializeFileList(entry.Value, filter);
                    serFiles.ForEach(item => serializedFileWithTags.Add(item));
                    SocketConsoleLog.Log("FileUploader", filter.name + " found series with: " + serFiles.Count.ToString() + " files"); 
                }

            }
            return serializedFileWithTags;
        }

        /// <summary>
        /// Lists the files in the directory that match the wildcard, optionally searching
        /// subfolders. When matchOnQADate is set, it keeps only files dated within the window
        /// around the QA date. DateString is parsed with US English rules, so a numeric date is
        /// read month first, and an unparsable string throws. dateMatchOption 1 uses the last write
        /// time and any other value uses the creation time. Errors from GetFiles, such as a missing
        /// folder, propagate to the caller.
        /// </summary>
        public static string[] getListOfFilesFromPath(string directory, string wildcard, bool recursiveSearch,string DateString,bool matchOnQADate, int daysBefore, int daysAfter,int dateMatchOption)
        {
            DateTime QADate = DateTime.Parse(DateString, CultureInfo.CreateSpecificCulture("en-US"));
            DateTime endDate = QADate.AddDays(daysAfter);
            DateTime startDate = QADate.AddDays(-daysBefore);
            var searchOption = new SearchOption();
            if (recursiveSearch)
            {
                searchOption = SearchOption.AllDirectories;
            }
            else
            {
                searchOption = SearchOption.TopDirectoryOnly;
            }
            List<string> fileList = new List<string>();
            DirectoryInfo d = new DirectoryInfo(directory);
            FileInfo[] Files = d.GetFiles(wildcard, searchOption);
            foreach (FileInfo file in Files)
            {
                DateTime fileDate;
                fileDate = new DateTime();
                if (dateMatchOption == 1)
                {
                    fileDate = file.LastWriteTime;
                }
                else
                {
                    fileDate = file.CreationTime;
                }

                // The end of the window is compared with the file's date only, and the start with
                // its full timestamp. Example with daysBefore 2, daysAfter 1 and a QA date D
                // parsed at midnight: files stamped from midnight of D−2 through any time on D+1
                // pass.
                bool isWithin = fileDate.Date <= endDate && fileDate >= startDate;
                // When date matching is off, every listed file is kept whatever its date.
                if (isWithin || !matchOnQADate)
                    fileList.Add(file.FullName);
            }
            return fileList.ToArray();
        }

        /// <summary>
        /// Returns the filter's matched files grouped by key: DICOM files by series, and all other
        /// files under "otherFiles". unreadableFileReasons receives one line for each DICOM file
        /// that fails to parse; such files are skipped without ending the run.
        /// </summary>
        public static Dictionary<string, List<string>> getFilteredFiles(Filter filter, string DateString, bool matchOnQADate, List<string> unreadableFileReasons)
        {
            List<string> prmFiles = new List<string>();
            var unreadableFiles = 0;
            Dictionary<string, List<string>> filesToSend = new Dictionary<string, List<string>>();
            // SOP Instance UIDs already accepted for this filter, used to drop duplicate copies of
            // the same instance.
            List<string> printedFileUIDS = new List<string>();
            SocketConsoleLog.Log("FileUploader", "Searching for files in folder " +  filter.folder + " for filter: " + filter.name);
            string[] files = getListOfFilesFromPath(filter.folder, filter.wildcard, filter.recursive, DateString,matchOnQADate,filter.daysBefore,filter.daysAfter, filter.dateMatchOption);
            foreach (string file in files)
            {
                bool filePassedFilter = true;
                // Only .dcm files, or files with no extension, are parsed as DICOM. A dicom
                // filter's files with any other extension fall through to the else branch, where
                // the extension check rejects them.
                if (filter.fileType == "dicom" && (Path.GetExtension(file).ToLowerInvariant() == ".dcm" || Path.GetExtension(file) == ""))
                {
                    DICOMObject dcm = null;
                    try
                    {
                        // This parse serves only filtering and grouping; getFileTags reads the
                        // file again later to build the tags.
                        dcm = DICOMObject.Read(file);

                    }
                    catch (Exception e)
                    {
                        unreadableFiles++;
                        string reason = describeReadFailure(e);
                        unreadableFileReasons.Add(file + ": " + reason);
                        SocketConsoleLog.Log("FileUploader", "Could not read DICOM file " + file + ": " + reason);
                        continue;
                    }
                    // Settings are grouped by tag (group plus element, ignoring case). Within one
                    // group any single match passes (OR), and every group must pass (AND).
                    // Example: two settings on 00100020 with values "A" and "B", plus one on
                    // 00080060 equal to "RTIMAGE", keep only files whose tag 00100020 is A or B
                    // and whose modality is RTIMAGE. With no settings, every readable file passes.
                    var settingsByTagId = filter.settings.GroupBy(s => s.group + s.element, StringComparer.OrdinalIgnoreCase);
                    foreach (var setting in settingsByTagId)
                    {
                        bool tagFilterPassed = false;
                        foreach (var setting2 in setting) //settings with the same group + element will be treated as an OR filter 
                        {
                            var ispassed = IsWithinFilter(dcm, setting2.group + setting2.element, setting2.value, setting2.operation);
                            if (ispassed)
                            {
                                tagFilterPassed = true;
                                break;
                            }
                        }
                        if (!tagFilterPassed)
                        {
                            filePassedFilter = false;
                            break;
                        }
                    }
                    string dcmFileUID = getFileUIDFromDicom(dcm);
                    // Skips the file when it failed the tag rules, or when its SOP Instance UID is
                    // non-empty and was already accepted for this filter. Files without a UID are
                    // never treated as duplicates.
                    if (!(string.IsNullOrEmpty(dcmFileUID) || (!printedFileUIDS.Contains(dcmFileUID))) || (!filePassedFilter))
                    {
                        continue;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(dcmFileUID))
                        {
                            printedFileUIDS.Add(dcmFileUID);
                        }
                        
                    }
                    // Modality, Series Instance UID and Series Number form the group key. A
                    // missing value becomes "", so a file with neither UID nor number gets the key
                    // "_".
                    string modality = getDicomValueOrEmptyString(dcm, "00080060").ToUpper().Trim();
                    string seriesInstanceUid = getDicomValueOrEmptyString(dcm, "0020000e").Trim();
                    string seriesNumber = getDicomValueOrEmptyString(dcm, "00200011").Trim();
                    // Example: UID "1.2.3" with series number "4" gives the key "1.2.3_4", so all
                    // files sharing both values form one group.
                    string seriesUid = seriesInstanceUid + "_" + seriesNumber;
                    // Every RTIMAGE and CR file of this filter shares the single "rtimages" group
                    // whatever its series, so together they become one series later.
                    if (string.Equals(modality, "RTIMAGE", StringComparison.OrdinalIgnoreCase) || string.Equals(modality, "CR", StringComparison.OrdinalIgnoreCase))
                    {
                        seriesUid = "rtimages";
                    }
                    if (filesToSend.ContainsKey(seriesUid))
                    {
                        filesToSend[seriesUid].Add(file);
                    }
                    else
                    {
                        List<string> paths = new List<string>();
                        paths.Add(file);
                        filesToSend.Add(seriesUid, paths);
                    }
                }
                else 
                {
                    // Non-DICOM path: the file must have the extension for the filter's type. The
                    // .dlg pairing and .html tag checks below can also reject it; each check only
                    // clears filePassedFilter, so all of them run.
                    if (!fileExtensionMatchesFilter(filter, file))
                    {
                        filePassedFilter = false;
                    }
                    // Applies to any .dlg file. Its name must start with uppercase A or B, and
                    // exactly one listed .dlg file must have the other letter and the same rest of
                    // the name, ignoring case. Example: "A0012.dlg" passes only when exactly one
                    // "B0012.dlg" is in the listing; each half of the pair is checked on its own,
                    // so both are kept.
                    if (Path.GetExtension(file).ToLowerInvariant() == ".dlg")
                    {
                        string fileNoExt = Path.GetFileNameWithoutExtension(file);
                        char prefix = fileNoExt[0];
                        if (prefix != 'A' && prefix != 'B')
                        {
                            filePassedFilter = false;
                        }
                        else
                        {
                            char otherPrefix = prefix == 'A' ? 'B' : 'A';
                            var files2 = Array.FindAll(files, x =>
                                Path.GetExtension(x).ToLowerInvariant() == ".dlg" &&
                                Path.GetFileNameWithoutExtension(x).StartsWith(otherPrefix.ToString(), StringComparison.OrdinalIgnoreCase) &&
                                Path.GetFileNameWithoutExtension(x).Substring(1).Equals(fileNoExt.Substring(1), StringComparison.OrdinalIgnoreCase));
                            if (files2.Length != 1)
                            {
                                filePassedFilter = false;
                            }
                        }
                    }
                    //check if html file contains <html></html> tags
                    if (Path.GetExtension(file).ToLower() == ".html")
                    {
                        // check if  path is valid
                        string filePath = Path.GetFullPath(file);
                        string input;
                        // Unlike a DICOM parse failure, a failed HTML read throws. That ends the
                        // whole filtering step, which uploadFilteredFiles reports as "Unable to
                        // get files from filter".
                        try
                        {
                            input = File.ReadAllText(filePath);
                        }
                        catch (Exception readEx)
                        {
                            throw new IOException("Could not read " + file + ": " + describeReadFailure(readEx), readEx);
                        }
                        // An .html file without real opening and closing html tags is left out.
                        if (!hasValidHtmlTags(input))
                        {
                            filePassedFilter = false;
                        }
                        
                    }
                    // Every passing non-DICOM file of this filter goes into the one "otherFiles"
                    // group. SerializeFileList then decides, by file type, whether that group is
                    // one series or one series per file.
                    if (filePassedFilter)
                    {
                        prmFiles.Add(file);
                        if (filesToSend.ContainsKey("otherFiles"))
                        {
                            filesToSend["otherFiles"].Add(file);
                        }
                        else
                        {
                            List<string> paths = new List<string>();
                            paths.Add(file);
                            filesToSend.Add("otherFiles", paths);
                        }
                    }
                }
            }
            // Logged once per filter with the number of files skipped; the per-file reasons are in
            // unreadableFileReasons.
            if (unreadableFiles > 0)
            {
                SocketConsoleLog.Log("FileUploader", unreadableFiles.ToString() + " file(s) could not be read and are NOT included in this upload for filter: " + filter.name);
            }
            return filesToSend;
        }

        

        /// <summary>
        /// Expects an object with a "filters" array; uploadFilteredFiles wraps the raw array to fit
        /// this shape. Malformed JSON throws from Json.NET.
        /// </summary>
        public static FilterContainer convertJsonToFilterObject(string jsonInput)
        {
            return JsonConvert.DeserializeObject<FilterContainer>(jsonInput);
        }

        /// <summary>
        /// Looks up the tag by its hex string and compares its value, pipe-joined for multi-valued
        /// elements, with filterValue. A missing tag or an unknown operation code fails the match.
        /// Codes 0 to 3 ignore case; code 4 is a case-sensitive regex and throws on an invalid
        /// pattern, which aborts filtering.
        /// </summary>
        public static bool IsWithinFilter(DICOMObject dcm, string hecadecimalTag, string filterValue, string operation)
        {
            var tag = dcm.FindFirst(hecadecimalTag);
            if (tag == null)
            {
                return false;
            }
            var dcmTagContent = concatenateDicomArrayTag(tag);

            switch (operation)
            {
                case "0": return dcmTagContent.Equals(filterValue, StringComparison.OrdinalIgnoreCase);  // ==
                case "1": return dcmTagContent.StartsWith(filterValue, StringComparison.OrdinalIgnoreCase); // starts
                case "2": return dcmTagContent.EndsWith(filterValue, StringComparison.OrdinalIgnoreCase);  // ends
                case "3": return dcmTagContent.ToLower().Contains(filterValue.ToLower());  // contains
                case "4": return Regex.IsMatch(dcmTagContent, filterValue); // regex
            }
            return false;
        }

        /// <summary>
        /// Tag 00080018 is the SOP Instance UID. Returning "" when it is absent makes callers treat
        /// the file as having no UID, so it is never deduplicated.
        /// </summary>
        public static string getFileUIDFromDicom(DICOMObject dcm)
        {
            var dcmMediaStoredSOPInstanceUID = dcm.FindFirst("00080018");
            if (dcmMediaStoredSOPInstanceUID == null)
            {
                return "";
            }
            return concatenateDicomArrayTag(dcmMediaStoredSOPInstanceUID);
        }

        /// <summary>
        /// Tries the key as given and then in uppercase, so a lowercase key such as "0020000e" gets
        /// a second lookup. Any exception from the lookup also yields "", so a missing or
        /// unreadable value never stops grouping.
        /// </summary>
        public static string getDicomValueOrEmptyString(DICOMObject dcm, string dicomKey)
        {
            try
            {
                var dicomObj = dcm.FindFirst(dicomKey);
                if (dicomObj == null)
                {
                    dicomObj = dcm.FindFirst(dicomKey.ToUpper());
                }
                if (dicomObj == null)
                {
                    return "";
                }
                return concatenateDicomArrayTag(dicomObj);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the file's size and last write time at this moment. lastModified is the local last
        /// write time as Unix milliseconds. filename and fullFilePath both start as the full path;
        /// API results later shorten filename.
        /// </summary>
        private static SerializedFileWithTags SerializeFile(string filePath, string seriesGuid, Dictionary<string, FileTag> fileTags, Filter filter,int currFileNo,int totalNoOfFilesInSeries)
        {
            long lastModified = new DateTimeOffset(
                new FileInfo(filePath).LastWriteTime
            ).ToUnixTimeMilliseconds();
            SerializedFileWithTags file = new SerializedFileWithTags
            {
                filename = filePath,
                seriesGuid = seriesGuid,
                fileTags = fileTags,
                fileSize = new FileInfo(filePath).Length,
                filter = filter,
                fullFilePath = filePath,
                fileNoInSeries = currFileNo,
                totalNoOfFilesInSeries = totalNoOfFilesInSeries,
                lastModified = lastModified
            };
            return file;
        }
        /// <summary>
        /// Files of type dicom, prm/prs, his or dlg all share the one GUID made per call and are
        /// numbered 1 to N, where N is the list size. Other types, such as pdf, tiff and html, get
        /// a fresh GUID per file and are each 1 of 1. Example: three PDFs become three one-file
        /// series, while three HIS files become one series numbered 1, 2, 3.
        /// </summary>
        private static List<SerializedFileWithTags> SerializeFileList(List<string> filteredFileList, Filter filter)
        {
            string seriesGuid = Guid.NewGuid().ToString();
            int currFileNo = 0;
            int totalNoOfFilesInSeries = filteredFileList.Count();
            List<SerializedFileWithTags> fileList = new List<SerializedFileWithTags>();
            foreach (string file in filteredFileList)
            {
                if (filter.fileType != "dicom" && filter.fileType != "prm/prs" && filter.fileType != "his" && filter.fileType != "dlg")
                {
                    seriesGuid = Guid.NewGuid().ToString();
                    totalNoOfFilesInSeries = 1;
                    currFileNo = 1;
                }
                else
                {
                    currFileNo = currFileNo + 1;
                }
                // Any failure ends the whole serialization with an IOException naming the file.
                // Examples are a DICOM file that parsed during filtering but not now, or a file
                // that disappeared in between.
                try
                {
                    Dictionary<string, FileTag> fileTags = getFileTags(file, filter);
                    fileList.Add(SerializeFile(file, seriesGuid, fileTags,filter, currFileNo,totalNoOfFilesInSeries));
                }
                catch (Exception ex)
                {
                    throw new IOException("Could not read " + file + ": " + describeReadFailure(ex), ex);
                }
            }

            return fileList;
        }
        /// <summary>
        /// DICOM files are read again, and each element in dcm.Elements becomes an entry keyed "x"
        /// + group + element in lowercase, such as "x00100010". Elements without data get an empty
        /// FileTag. Other file types return an empty dictionary.
        /// </summary>
        private static Dictionary<string, FileTag> getFileTags(string filePath, Filter filter)
        {
            Dictionary<string, FileTag> fileTags = new Dictionary<string, FileTag>();
            bool fileIsDicom = filter.fileType == "dicom";
            if (fileIsDicom)
            {
                DICOMObject dcm = DICOMObject.Read(filePath);
                foreach (IDICOMElement el in dcm.Elements)
                {
                    
                    FileTag values = new FileTag();
                    if (el.DData != null)
                    {
                        values.value = concatenateDicomArrayTag(el);
                        // Date values are rewritten as yyyyMMdd with a zero-padded month and day;
                        // the parse uses the current culture.
                        if (el.VR == VR.Date)
                        {
                            string dicomDate = el.DData.ToString();
                            DateTime date = DateTime.Parse(dicomDate);
                            string day = date.Day.ToString("00");
                            string month = date.Month.ToString("00");
                            string year = date.Year.ToString();
                            values.value = year + month + day;
                        }
                        // Time values become HHmmss, followed by "." and the milliseconds when
                        // these are non-zero. Example: 14:30:05.250 gives "143005.250", and
                        // 09:05:00 gives "090500".
                        if (el.VR == VR.Time)
                        {
                            string dicomDateTime = el.DData.ToString();
                            DateTime date = DateTime.Parse(dicomDateTime);
                            string hour = date.Hour.ToString("00");
                            string minute = date.Minute.ToString("00");
                            string second = date.Second.ToString("00");
                            string ms = "";
                            if (date.Millisecond != 0)
                                ms = "." + date.Millisecond.ToString();
                            values.value = hour + minute + second + ms;

                        }
                    }
                   
                    fileTags.Add("x" + el.Tag.Group.ToLower() + el.Tag.Element.ToLower(), values);
                }
            }
            return fileTags;
        }

        // Returns false on any upload failure. The caller must then leave the file (and its whole
        // series) in place for a later run instead of archiving or deleting it. The presign
        // request uses the same authorization key as the start-processing request.
        public bool SendFileToS3(string authorization, string s3Bucket, string uploadUrl, SerializedFileWithTags file, decimal accumulatedFileSize, out string failureReason)
        {
            failureReason = null;
            try
            {
                // Blocks on the async upload. Any exception, including an HTTP error status raised
                // by EnsureSuccessStatusCode or a timeout, is caught and turned into false plus a
                // readable reason.
                return SendFileToS3Async(authorization, s3Bucket, uploadUrl, file, accumulatedFileSize, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                failureReason = describeUploadFailure(ex);
                SocketConsoleLog.Log("FileUploader", "Error in SendFileToS3 for " + file.fullFilePath + ": " + ex);
                return false;
            }
        }

        /// <summary>
        /// Turns a read exception into a user-facing reason. A stream that ends early suggests the
        /// file is still being written; IO and access errors carry the system message; anything
        /// else is reported as invalid or corrupt DICOM.
        /// </summary>
        private static string describeReadFailure(Exception ex)
        {
            if (ex is EndOfStreamException)
            {
                return "the file ended unexpectedly; it may still be being written or be incomplete";
            }
            if (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "Windows could not read the file: " + ex.Message;
            }
            return "the file is not valid DICOM or is corrupt (" + ex.Message + ")";
        }

        /// <summary>
        /// A TaskCanceledException is reported as a timeout using the shared client's Timeout,
        /// since the run passes no cancellable token. For other exceptions, the innermost cause is
        /// added in parentheses when it differs from the outer exception.
        /// </summary>
        private static string describeUploadFailure(Exception ex)
        {
            if (ex is TaskCanceledException)
            {
                return "the upload did not finish within " + Http.Timeout.TotalMinutes.ToString() + " minutes";
            }
            Exception inner = ex.GetBaseException();
            return inner == ex ? ex.Message : ex.Message + " (" + inner.Message + ")";
        }

        private async Task<bool> SendFileToS3Async(string authorization, string s3Bucket, string uploadUrl, SerializedFileWithTags file, decimal accumulatedFileSize, CancellationToken ct)
        {
            var bodyObj = new { bucket = s3Bucket, key = file.seriesGuid + "/" + Path.GetFileName(file.filename) };

            using (var presignReq = new HttpRequestMessage(HttpMethod.Post, uploadUrl))
            {
                presignReq.Content = new StringContent(JsonConvert.SerializeObject(bodyObj), Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(authorization))
                    presignReq.Headers.Add("Authorization", authorization);

                using (var presignRes = await Http.SendAsync(presignReq, ct).ConfigureAwait(false))
                {
                    presignRes.EnsureSuccessStatusCode();
                    string presignContent = await presignRes.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Parse throws on a reply that is not JSON, and a missing or empty "url"
                    // throws the explicit error below; both end as a failed upload.
                    string signedUrl = JObject.Parse(presignContent)?["url"]?.ToString();
                    if (string.IsNullOrEmpty(signedUrl))
                    {
                        throw new InvalidOperationException("The server did not return an upload URL");
                    }

                    // Stream the file: never load the whole thing into a byte[]. An HTML report is
                    // the exception: it goes up sanitized, without its script elements.
                    using (var fs = new FileStream(file.fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    using (var putReq = new HttpRequestMessage(HttpMethod.Put, signedUrl))
                    {
                        // HTML reports are read in full, stripped of script elements and sent from
                        // memory; every other file streams from the open handle. Content-Length
                        // comes from the chosen stream, so for HTML it is the length of the
                        // cleaned text, not of the file on disk.
                        Stream body = Path.GetExtension(file.fullFilePath).ToLower() == ".html" ? new MemoryStream(Encoding.UTF8.GetBytes(cleanHtmlContentWithHtmlAgilityPack(File.ReadAllText(file.fullFilePath)))) : (Stream)fs;
                        putReq.Content = new StreamContent(body);
                        putReq.Content.Headers.ContentLength = body.Length;
                        // Step two: PUT the body to the signed URL. ResponseHeadersRead returns as
                        // soon as the status arrives, and a non-success status throws so that the
                        // caller leaves the series in place.
                        using (var putRes = await Http.SendAsync(putReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            putRes.EnsureSuccessStatusCode();
                            Console.WriteLine("Upload to S3 completed for " + file.filename);
                        }
                    }
                }
            }
            return true;
        }

        // Tells the backend to start processing the series' files in S3
        public async Task<bool> StartSeriesProcessingAsync(string authorization, string seriesGuid,decimal accumulatedFileSize,string startProcessingSNC)
        {
            // Posts {id, size} to the start-processing endpoint using a separate client for each
            // call, where size is the series' total bytes. Returns whether the status was 2xx; any
            // exception is logged and returns false, so callers only need the boolean.
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    var bodyObj = new { id = seriesGuid, size = accumulatedFileSize };

                    var startReq = new HttpRequestMessage(HttpMethod.Post, startProcessingSNC)
                    {
                        Content = new StringContent(
                            JsonConvert.SerializeObject(bodyObj),
                            Encoding.UTF8,
                            "application/json")
                    };
                    if (!string.IsNullOrEmpty(authorization))
                        startReq.Headers.Add("Authorization", authorization);

                    HttpResponseMessage res = await httpClient.SendAsync(startReq);
                    return res.IsSuccessStatusCode;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in StartSeriesProcessing: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Disposition 1 moves the file into the filter's archive folder, renamed
        /// "&lt;seriesGuid&gt;_&lt;name&gt;". Disposition 2 deletes it, and any other value leaves
        /// it in place. File.Move throws when the target already exists or the folder is missing,
        /// and disposeFiles reports that for each file. Every path that does not throw returns
        /// true.
        /// </summary>
        public bool doFileDisposition(SerializedFileWithTags file)
        {
            // archive files after they have been processed
            if (file.filter.disposition == 1)
            {
                var archivePath = Path.Combine(file.filter.archive, file.seriesGuid + "_" + Path.GetFileName(file.filename));
                File.Move(file.fullFilePath, archivePath);
            }
            if (file.filter.disposition == 2)
            {
                File.Delete(file.fullFilePath);
                return true;
            }
            return true;
        }

        // returns for each series in file list, the number of files in that series
        public List<SeriesFileCount> countFilesPerSeries(List<SerializedFileWithTags> fileList)
        {
            // Groups files by seriesGuid and records each series' count and total size. Example:
            // two files of 100 and 250 bytes give fileCount 2 and seriesSize 350. The caller later
            // removes failed series from this list.
            var counts = new List<SeriesFileCount>();

            var seriesGroups = fileList.GroupBy(x => x.seriesGuid);

            foreach (var thisSeries in seriesGroups)
            {
                decimal aggregateSeriesFileSize = 0;
                foreach (var sfile in thisSeries)
                {
                   aggregateSeriesFileSize += sfile.fileSize;
                }
                var fileCount = new SeriesFileCount();
                fileCount.seriesGuid = thisSeries.Key;
                fileCount.fileCount = thisSeries.Count();
                fileCount.seriesSize = aggregateSeriesFileSize;
                counts.Add(fileCount);
            }
            return counts;
        }

        /// <summary>
        /// Joins all values of an element with "|"; for example, values 1.5 and 2 give "1.5|2".
        /// Doubles use round-trip format so no digits are lost. An element with more than 100
        /// values returns "", so it never matches a tag rule and shows as empty in the tags.
        /// </summary>
        private static string concatenateDicomArrayTag(IDICOMElement element)
        {
            string concatenatedTag = "";
            if (element.DData_.Count > 100)
            {
                return "";
            }
            for (int vr_dd = 0; vr_dd < element.DData_.Count; vr_dd++)
            {
                var obj = element.DData_[vr_dd];
                string str = "";
                if (obj is double d)
                {
                    str = d.ToString("R"); // round-trip
                }
                else
                {
                    str = obj.ToString();
                }
                concatenatedTag = concatenatedTag + str;

                if (vr_dd < element.DData_.Count - 1)
                {
                    concatenatedTag = concatenatedTag + "|";
                }
            }
            return concatenatedTag;
        }

        // generic task function ontop of UploadFiles
        public async Task getFiles(JObject jsonData,string s3Bucket,string lambdaKey,string presignedS3Url,string startProcessingSNC) 
        {

            // Wait(0) takes the lock at once when it is free. Otherwise the run logs that it is
            // queued and waits asynchronously. The finally block releases the lock whether the run
            // ends normally or through the catch.
            if (!uploadLock.Wait(0))
            {
                SocketConsoleLog.Log("FileUploader", "Another File Uploader run is in progress; this run will start when it has finished.");
                await uploadLock.WaitAsync();
            }
            try
            {
                // uploadFilteredFiles reports most errors itself; anything that still escapes is
                // sent to the client as an aborted upload.
                await uploadFilteredFiles(jsonData, s3Bucket, lambdaKey, presignedS3Url, startProcessingSNC);
            }
            catch (Exception ex)
            {
                sendError("File upload aborted. " + ex.Message, ex.ToString());
            }
            finally
            {
                uploadLock.Release();
            }
        }

        private async Task uploadFilteredFiles(JObject jsonData, string s3Bucket, string lambdaKey, string presignedS3Url, string startProcessingSNC)
        {
            List<SerializedFileWithTags> SerializedFiles = new List<SerializedFileWithTags>();
            try
            {
                // The "filters" array is wrapped as {"filters": ...} to match FilterContainer. A
                // missing "filters" or "dateAsString" key throws here, and the run ends with an
                // error event before any file is touched.
                string filters = jsonData.GetValue("filters").ToString();
                string DateString = jsonData.GetValue("dateAsString").ToString();
                filters = "{\"filters\": " + filters + "}";
                SerializedFiles = getFilesFromFilter(filters,DateString);
            }
            catch (Exception ex)
            {
                sendError("Unable to get files from filter. " + ex.Message, ex.ToString());
                return;
            }
            // Unreadable DICOM files are reported but do not stop the run. At most 20 paths are
            // listed; for example, 25 failures list 20 and add "... and 5 more".
            if (unreadableFiles.Count > 0)
            {
                var listed = string.Join("\n", unreadableFiles.Take(20));
                if (unreadableFiles.Count > 20)
                {
                    listed += "\n... and " + (unreadableFiles.Count - 20).ToString() + " more (see the Equipment Hub log)";
                }
                sendError(unreadableFiles.Count.ToString() + " file(s) could not be read and were NOT uploaded:\n" + listed, "");
            }

            // The limit is checked against the sum of all matched files before any event, upload
            // or disposition takes place.
            string limitMessage = uploadLimitExceededMessage(SerializedFiles.Sum(f => f.fileSize));
            if (limitMessage != null)
            {
                // Aborted before anything was uploaded or disposed: no series reaches
                // processing and the files stay exactly where they are.
                sendError(limitMessage, "");
                return;
            }

            // API mode is chosen by the mere presence of "calledFromAPI", whatever its value. API
            // callers get the serialized file list, the series GUIDs and the per-series counts; UI
            // callers get a message tied to their upload button.
            bool isAPI = jsonData.ContainsKey("calledFromAPI");
            Dictionary<string, object> jsonAnswerTags = new Dictionary<string, object>();
            Dictionary<string, object> jsonAnswerStartProcessing = new Dictionary<string, object>();
            Dictionary<string, object> jsonAnswerFullTagList = new Dictionary<string, object>();
            jsonAnswer["message"] = SerializedFiles.Count.ToString() + " unique files matched for upload";
            jsonAnswer["countedFiles"] = SerializedFiles.Count.ToString();
            SocketConsoleLog.Log("FileUploader", SerializedFiles.Count.ToString() + " unique files matched for upload");
            var seriesFileCount = countFilesPerSeries(SerializedFiles);
            if (isAPI)
            {
                List<SerializedFileWithTags> fileListWitoutDataStream = new List<SerializedFileWithTags>();
                List<string> seriesGuidsAPI = new List<string>();
                string currentGuidAPI = "";
                foreach (var file in SerializedFiles)
                {
                    // A GUID is added only when it changes from the previous file's, which lists
                    // each series once because a series' files are contiguous.
                    if (currentGuidAPI != file.seriesGuid)
                    {
                        seriesGuidsAPI.Add(file.seriesGuid);
                        currentGuidAPI = file.seriesGuid;
                    }
                    // The copy keeps only the file name in filename, while fullFilePath still
                    // holds the path on the hub.
                    SerializedFileWithTags file2 = new SerializedFileWithTags();
                    file2.filename = Path.GetFileName(file.filename);
                    file2.seriesGuid = file.seriesGuid;
                    file2.fileTags = file.fileTags;
                    file2.fileSize = file.fileSize;
                    file2.filter = file.filter;
                    file2.fullFilePath = file.fullFilePath;
                    file2.fileNoInSeries = file.fileNoInSeries;
                    file2.totalNoOfFilesInSeries = file.totalNoOfFilesInSeries;
                    file2.lastModified = file.lastModified;
                    fileListWitoutDataStream.Add(file2);

                }

                jsonAnswer["results"] = JsonConvert.SerializeObject(fileListWitoutDataStream, Newtonsoft.Json.Formatting.Indented);
                jsonAnswer["seriesGuids"] = seriesGuidsAPI;
                jsonAnswer["seriesFileCount"] = seriesFileCount;
                await this.WebSocket.EmitAsync("EhImageFileUploadSendSerializedFiles", jsonAnswer);
            }
            else
            {
                // UI mode requires "uploadButtonId". If it is missing, the exception reaches the
                // catch in getFiles and the run ends as aborted before any upload.
                jsonAnswer["uploadButtonId"] = jsonData.GetValue("uploadButtonId").ToString();
                await this.WebSocket.EmitAsync("EhImageFileUploadMessage", jsonAnswer);
            }


            List<string> seriesGuids = new List<string>();
            List<int> equipmentIds = new List<int>();
            string currentGuid = "";
            decimal accumulatedSeriesSize = 0;
            List<Dictionary<string, object>> fileList = new List<Dictionary<string, object>>();
            Dictionary<string, object> currentFile;
            // One entry per file, with the tags as objects rather than JSON strings. In UI mode
            // the list is emitted before any upload, so tags show for every matched file.
            foreach (var file in SerializedFiles)
            {
                // assemble list of files with tags, to notify that tags are being created already
                currentFile = new Dictionary<string, object>();
                currentFile["tags"] = file.fileTags;
                currentFile["fileName"] = Path.GetFileName(file.filename);
                currentFile["fileSize"] = file.fileSize;
                currentFile["analysisType"] = "";
                currentFile["seriesGuid"] = file.seriesGuid;
                currentFile["filter"] = file.filter;
                fileList.Add(currentFile);
            }
            jsonAnswerFullTagList["socket"] = jsonAnswer["socket"];
            jsonAnswerFullTagList["file"] = fileList;
            if (!isAPI)
            {
                await this.WebSocket.EmitAsync("EhImageFileUploadSendTagsForAllFiles", jsonAnswerFullTagList);
            }

            // Series whose files could not be uploaded (a presign request failed or an upload
            // was cut short). They must not start processing or have their files
            // archived/deleted: the files stay in place so the next upload run can resend the
            // whole series.
            var failedSeriesGuids = new HashSet<string>();
            // Files of the series currently being sent that have uploaded successfully so far.
            var uploadedFilesInSeries = new List<SerializedFileWithTags>();
            // Files to archive/delete only after this run's final start-processing message.
            // A failure while archiving must not stop the remaining series uploads, start
            // processing, or later archives.
            var filesToDispose = new List<SerializedFileWithTags>();
            try
            {
                int fileUploadNo = 0;
                foreach (var file in SerializedFiles)
                {
                    // Because a series' files are contiguous, a GUID change marks a new series.
                    // Its equipment id and GUID go into parallel lists, and the per-series size
                    // and the uploaded-file list restart.
                    if (currentGuid != file.seriesGuid)
                    {
                        equipmentIds.Add(file.filter.equipmentId);
                        seriesGuids.Add(file.seriesGuid);
                        currentGuid = file.seriesGuid;
                        accumulatedSeriesSize = 0;
                        uploadedFilesInSeries.Clear();
                    }
                    // The size grows before the failed-series check, so it always counts the
                    // series up to this file, whether or not the earlier files uploaded.
                    accumulatedSeriesSize += file.fileSize;
                    // Once one file of a series fails, its later files are not sent. The series'
                    // last file is then skipped or has failed itself, so the completion branch
                    // below never runs for that series and none of its files are processed or
                    // disposed.
                    if (failedSeriesGuids.Contains(file.seriesGuid))
                    {
                        continue;
                    }
                    string uploadFailureReason;
                    if (!SendFileToS3(lambdaKey, s3Bucket, presignedS3Url, file, accumulatedSeriesSize, out uploadFailureReason))
                    {
                        failedSeriesGuids.Add(file.seriesGuid);
                        sendError("Upload failed for " + file.fullFilePath + ": " + uploadFailureReason + ". Series " + file.seriesGuid + " will not be processed and its files were left in place", "");
                        continue;
                    }
                    uploadedFilesInSeries.Add(file);
                    // The file whose number equals the series total completes the series. Example:
                    // a three-file DICOM series completes on file 3, while each one-file PDF
                    // series completes at once.
                    if (file.fileNoInSeries == file.totalNoOfFilesInSeries)
                    {
                        // API mode starts processing for each series as it completes, and disposes
                        // its files only when that request succeeds. On failure the series is
                        // marked failed, which also keeps it out of the final event.
                        if (isAPI)
                        {
                            // it seem that APIs expect the "startProcessing" immediatelly after files have been uploaded, not once all series have been uploaded.
                            bool processingStarted = await StartSeriesProcessingAsync(lambdaKey, file.seriesGuid, accumulatedSeriesSize, startProcessingSNC);
                            if (processingStarted)
                            {
                                disposeFiles(uploadedFilesInSeries);
                            }
                            else
                            {
                                failedSeriesGuids.Add(file.seriesGuid);
                                sendError("Start processing request failed for series " + file.seriesGuid + ". Its files were left in place", "");
                            }
                        }
                        else
                        {
                            // UI mode holds the files back and disposes them only after the final
                            // start-processing event.
                            filesToDispose.AddRange(uploadedFilesInSeries);
                        }
                    }
                    jsonAnswerTags["socket"] = jsonAnswer["socket"];
                    jsonAnswerTags["tags"] = JsonConvert.SerializeObject(file.fileTags, Newtonsoft.Json.Formatting.Indented);
                    jsonAnswerTags["fileName"] = Path.GetFileName(file.filename);
                    jsonAnswerTags["fileSize"] = file.fileSize;
                    jsonAnswerTags["analysisType"] = "";
                    jsonAnswerTags["seriesGuid"] = file.seriesGuid;
                    jsonAnswerTags["filter"] = JsonConvert.SerializeObject(file.filter, Newtonsoft.Json.Formatting.Indented);
                    // Counts successful uploads from 0 across all series; the count is sent only
                    // in UI mode.
                    if (!isAPI)
                    {
                        Dictionary<string, object> jsonAnswerFileUploadNo = new Dictionary<string, object>();
                        jsonAnswerFileUploadNo["socket"] = jsonAnswer["socket"];
                        jsonAnswerFileUploadNo["fileUploadNo"] = fileUploadNo;
                        jsonAnswerFileUploadNo["seriesGuid"] = file.seriesGuid;
                        await this.WebSocket.EmitAsync("EhImageFileUploadSendUploaded", jsonAnswerFileUploadNo);
                        fileUploadNo = fileUploadNo + 1;
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception here, for example from an emit, ends the run without the final
                // event and before any deferred disposition, so those files stay in place. Series
                // already started in API mode were disposed earlier.
                sendError("Unable to read found files. " + ex.Message, ex.ToString());
                return;
            }
            // Keep only series that uploaded successfully: failed series stay on the hub for the
            // next run and are not handed to the Equipment API.
            for (int i = seriesGuids.Count - 1; i >= 0; i--)
            {
                // Removing from the end keeps seriesGuids and equipmentIds aligned by index. With
                // GUIDs [a, b, c] and b failed, index 1 is dropped from both lists, leaving [a, c]
                // with their own equipment ids.
                if (failedSeriesGuids.Contains(seriesGuids[i]))
                {
                    seriesGuids.RemoveAt(i);
                    equipmentIds.RemoveAt(i);
                }
            }
            seriesFileCount.RemoveAll(s => failedSeriesGuids.Contains(s.seriesGuid));
            // The event is sent only when at least one series succeeded, in API mode too after the
            // per-series requests. Optional reportId, scheduleId and equipmentId are copied over
            // from the request.
            if (seriesGuids.Count != 0)
            {
                // add reportId
                if (jsonData.ContainsKey("reportId"))
                {
                    jsonAnswerStartProcessing["reportId"] = jsonData["reportId"];
                }
                if (jsonData.ContainsKey("scheduleId"))
                {
                    jsonAnswerStartProcessing["scheduleId"] = jsonData["scheduleId"];
                }
                if (jsonData.ContainsKey("equipmentId"))
                {
                    jsonAnswerStartProcessing["equipmentId"] = jsonData["equipmentId"];
                }
                jsonAnswerStartProcessing["seriesGuids"] = seriesGuids;
                jsonAnswerStartProcessing["equipmentIds"] = equipmentIds;
                jsonAnswerStartProcessing["socket"] = jsonAnswer["socket"];
                jsonAnswerStartProcessing["seriesFileCount"] = JsonConvert.SerializeObject(seriesFileCount, Newtonsoft.Json.Formatting.Indented);
                // Blocks the calling thread for two seconds before the start-processing event is
                // emitted.
                System.Threading.Thread.Sleep(2000);

                await this.WebSocket.EmitAsync("EhImageFileUploadStartProcessing", jsonAnswerStartProcessing);
            }
            // everything that can fail is uploaded; only now archive/delete the files
            disposeFiles(filesToDispose);
        }

        /// <summary>
        /// Disposes each file on its own, so a failed move or delete is reported and the remaining
        /// files are still handled.
        /// </summary>
        private void disposeFiles(List<SerializedFileWithTags> files)
        {
            foreach (var file in files)
            {
                try
                {
                    doFileDisposition(file);
                }
                catch (Exception ex)
                {
                    sendError("File " + file.fullFilePath + " was uploaded but could not be archived/deleted. " + ex.Message, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Copies the base payload so the "error" key never carries over into later events. It
        /// emits "appError" without awaiting it, then logs the message with the exception text,
        /// which is empty for user-facing errors.
        /// </summary>
        private void sendError(string msg,string exception)
        {
            Dictionary<string, object> jsonAns = new Dictionary<string, object>(jsonAnswer);
            jsonAns["error"] = msg;
            this.WebSocket.EmitAsync("appError", jsonAns);
            SocketConsoleLog.Log("FileUploader", msg + ". " + exception);
        }
        /// <summary>
        /// Maps the filter's type to its expected extension. A .prs file counts as .prm, and a file
        /// with no extension counts as .dcm. For an unrecognised type the expected extension stays
        /// empty, so only files without an extension match. Example: a "prm/prs" filter accepts
        /// "plan.PRS" because the extension is lowercased first.
        /// </summary>
        private static bool fileExtensionMatchesFilter(Filter filter, string fileName)
        {
            string extension = "";
            if (filter.fileType == "dicom")
            {
                extension = ".dcm";
            }
            if (filter.fileType == "pdf")
            {
                extension = ".pdf";
            }
            if (filter.fileType == "prm/prs")
            {
                extension = ".prm";
            }
            if (filter.fileType == "tiff")
            {
                extension = ".tif";
            }
            if (filter.fileType == "his")
            {
                extension = ".his";
            }
            if (filter.fileType == "dlg")
            {
                extension = ".dlg";
            }
            if (filter.fileType == "html")
            {
                extension = ".html";
            }
            
            string ext2 = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext2 == ".prs")
            {
                ext2 = ".prm";
            }
            if (ext2 == extension || (ext2 == "" && extension == ".dcm"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// SelectNodes returns null when nothing matches, hence the fallback to an empty
        /// collection. The result is the whole document's markup without its script elements.
        /// </summary>
        public static string cleanHtmlContentWithHtmlAgilityPack(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Remove all <script> elements
            foreach (var node in doc.DocumentNode.SelectNodes("//script") ?? new HtmlNodeCollection(null))
            {
                node.Remove();
            }
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Passes only when the parser finds an html element and the raw text also contains literal
        /// opening and closing html tags, matched ignoring case and allowing spaces and attributes.
        /// Example: "&lt;HTML lang=en&gt;...&lt;/ html &gt;" passes, while a fragment without those
        /// tags fails.
        /// </summary>
        public static bool hasValidHtmlTags(string input)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(input);
            var htmlNode = doc.DocumentNode.SelectSingleNode("//html");
            return htmlNode != null && htmlNode.NodeType == HtmlNodeType.Element && Regex.IsMatch(input, @"<\s*html(\s[^>]*)?>", RegexOptions.IgnoreCase) && Regex.IsMatch(input, @"<\s*/\s*html\s*>", RegexOptions.IgnoreCase);
        }
    }

}
