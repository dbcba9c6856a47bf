using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Linq;
using EvilDICOM.Core.Enums;
using EvilDICOM.Core.Elements;
using EvilDICOM.Core;
using EvilDICOM.Core.Interfaces;
using Newtonsoft.Json;
using System.Data;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using SocketIOClient;
using System.Net;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace AllaLix
{
    class FileUploadHandler
    {

        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        });

        // Container dictionary to be sent to server
        Dictionary<string, Object> jsonAnswer = new Dictionary<string, Object>();

        SocketIO WebSocket = null;

        public FileUploadHandler(SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }


        public List<SerializedFileWithTags> getFilesFromFilter(string jsonInput, string DateString)
        {

            // Convert to Objects
            FilterContainer containerFilters = convertJsonToFilterObject(jsonInput);

            // Create list with serialized, base64 encoded dicom files
            List<SerializedFileWithTags> SerializedFiles = new List<SerializedFileWithTags>();

            // First we loop the filters, and then we loop through the dicoms to speed up DICOM Queries.
            foreach (Filter filter in containerFilters.filters)
            {
                if (filter.active)
                {
                    // Get all files that match filter
                    Dictionary<string, List<string>> foundFilesForFilter = getFilteredFiles(filter, DateString, filter.matchDateFilter);

                    foreach (var item in foundFilesForFilter)
                    {

                        // Serialize files and get fileTags
                        List<SerializedFileWithTags> serializedFilesArray = SerializeFileList(item.Value, filter);

                        serializedFilesArray.ForEach(serializedFile => SerializedFiles.Add(serializedFile));

                        SocketConsoleLog.Log($"FileUploader", $"{filter.name}" + $" found series with: " + serializedFilesArray.Count + " files");

                    }
                }
            }

            return SerializedFiles;

        }

        /// <summary>
        /// Gets all files in a directory that matches a list of filters from a JSON string.
        /// </summary>
        /// <param name="directory">
        /// Absolute path to base directory
        /// </param>
        public static string[] getListOfFilesFromPath(
            string directory,
            string wildcard,
            bool recursiveSearch,
            string DateString,
            bool matchOnQADate,
            int daysBefore,
            int daysAfter,
            int dateMatchOption)
        {

            // Date for filter
            DateTime QADate = DateTime.Parse(DateString, CultureInfo.CreateSpecificCulture("en-US"));

            // Max and min dates
            DateTime maxDate = QADate.AddDays(daysAfter);
            DateTime minDate = QADate.AddDays(-daysBefore);

            // Search settings
            SearchOption searchOption;
            if (recursiveSearch)
            {
                searchOption = SearchOption.AllDirectories;
            }
            else
            {
                searchOption = SearchOption.TopDirectoryOnly;
            }

            List<string> validPaths = new List<string>();
            var Dir = new DirectoryInfo(directory);
            FileInfo[] Files = Dir.GetFiles(wildcard, searchOption);
            foreach (FileInfo file in Files)
            {

                DateTime correctDate = new DateTime();

                if (dateMatchOption == 1)
                {
                    correctDate = file.LastWriteTime;
                }
                else
                {
                    correctDate = file.CreationTime;
                }

                if ((correctDate.Date <= maxDate && correctDate >= minDate)
                    || !matchOnQADate)
                    validPaths.Add(file.FullName);
            }

            return validPaths.ToArray();

        }

        /// <summary>
        /// Get all files that match a specific filter from an directory
        /// </summary>
        /// <param name="filter">
        /// Filter to compare with
        /// </param>
        /// <returns>
        /// Returns a list of filtered strings
        /// </returns>
        public static Dictionary<string, List<String>> getFilteredFiles(Filter filter, string DateString, bool matchOnQADate)
        {

            List<String> foundDicomUids = new List<String>();
            Dictionary<string, List<string>> returnObj = new Dictionary<string, List<string>>();
            List<String> foundFiles = new List<String>();

            SocketConsoleLog.Log($"FileUploader", $"Searching for files in folder " + filter.folder + $" for filter: " + filter.name);



            // Get List as string[] from searchng folder
            string[] files_string = getListOfFilesFromPath(filter.folder, filter.wildcard, filter.recursive, DateString, matchOnQADate, filter.daysBefore, filter.daysAfter, filter.dateMatchOption);

            // Loop through the arrays to match filter
            foreach (string filteredFile in files_string)
            {

                bool filterMatchOK = true;

                if (filter.fileType == "dicom" && (Path.GetExtension(filteredFile).ToLowerInvariant() == ".dcm" || Path.GetExtension(filteredFile) == ""))
                {

                    DICOMObject dcm;
                    try
                    {
                        dcm = DICOMObject.Read(filteredFile);
                    }
                    catch (Exception)
                    {
                        continue;
                    }


                    // Compare dicom filter with dicom file
                    // Group the settings by the hecadecimalTag to support multivalue filters 
                    var groupedFilters = filter.settings.GroupBy(s => s.group + s.element, StringComparer.OrdinalIgnoreCase);

                    foreach (var group in groupedFilters)
                    {
                        bool groupMatch = false;
                        foreach (Setting s in group)
                        {
                            if (IsWithinFilter(dcm, s.group + s.element, s.value, s.operation))
                            {
                                groupMatch = true;
                                break; // At least one setting in the group matches, no need to check further
                            }
                        }
                        if (!groupMatch)
                        {
                            filterMatchOK = false;
                            break; // At least one group does not have a matching setting, no need to check further
                        }
                    }

                    // Get UID so we can exclude duplicates
                    string fileUID = getFileUIDFromDicom(dcm);
                    if (foundDicomUids.Contains(fileUID) || !filterMatchOK)
                    {
                        continue;
                    }
                    else
                    {
                        foundDicomUids.Add(fileUID);
                    }



                    // Put array list into seriesUid key
                    string modality = getDicomValueOrEmptyString(dcm, "00080060").ToUpper().Trim();
                    string seriesInstanceUid = getDicomValueOrEmptyString(dcm, "0020000e").Trim();
                    string seriesNumber = getDicomValueOrEmptyString(dcm, "00200011").Trim();

                    string seriesUid = seriesInstanceUid + "_" + seriesNumber;
                    if (string.Equals(modality, "RTIMAGE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(modality, "CR", StringComparison.OrdinalIgnoreCase))
                    {
                        seriesUid = "rtimages";
                    }

                    if (returnObj.ContainsKey(seriesUid) == true)
                    {
                        returnObj[seriesUid].Add(filteredFile);
                    }
                    else
                    {
                        List<String> foundFilesArray = new List<String>();
                        foundFilesArray.Add(filteredFile);
                        returnObj.Add(seriesUid, foundFilesArray);
                    }
                }
                else
                {
                    // Check file extension for any other fileType

                    if (fileExtensionMatchesFilter(filter, filteredFile) == false)
                    {
                        filterMatchOK = false;
                    }
                    if (Path.GetExtension(filteredFile).ToLowerInvariant() == ".dlg")
                    {
                        // Norm files should start with either 'A' or 'B'
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filteredFile);
                        char filePrefix = fileNameWithoutExtension[0];

                        if (filePrefix != 'A' &&
                            filePrefix != 'B')
                        {
                            filterMatchOK = false;
                        }
                        else
                        {

                            // Make sure that for each 'A' file, there's a corresponding 'B' file,
                            // and vice versa. This is necessary because some file sets may have
                            // missing counterparts, which can lead to issues in downstream processing.
                            // By enforcing symmetry between the 'A' and 'B' file naming convention,
                            // we ensure data integrity and consistency.
                            char otherPrefix = (filePrefix == 'A') ? 'B' : 'A';
                            string[] counterpartFiles = Array.FindAll(files_string, x =>
                                Path.GetExtension(x).ToLowerInvariant() == ".dlg" &&
                                Path.GetFileNameWithoutExtension(x).StartsWith(otherPrefix.ToString(), StringComparison.OrdinalIgnoreCase) &&
                                Path.GetFileNameWithoutExtension(x).Substring(1).Equals(fileNameWithoutExtension.Substring(1), StringComparison.OrdinalIgnoreCase)
                );


                            if (counterpartFiles.Length != 1)
                            {
                                filterMatchOK = false;
                            }
                        }


                    }

                    if (Path.GetExtension(filteredFile).ToLower() == ".html")
                    {

                        // HTML

                        string fullPath = Path.GetFullPath(filteredFile);

                        string html = File.ReadAllText(fullPath);
                        if (!hasValidHtmlTags(html))
                        {
                            filterMatchOK = false;
                        }
                    }


                    if (filterMatchOK)
                    {
                        foundFiles.Add(filteredFile);
                        // Put array list into seriesUid key
                        if (returnObj.ContainsKey("otherFiles") == true)
                        {
                            returnObj["otherFiles"].Add(filteredFile);
                        }
                        else
                        {
                            List<String> foundFilesArray = new List<String>();
                            foundFilesArray.Add(filteredFile);
                            returnObj.Add("otherFiles", foundFilesArray);
                        }
                    }

                }
            }

            return returnObj;
        }

        /// <summary>
        /// Converts a jsonstring into Containerfilter Object with matching values.
        /// </summary>
        /// <returns>
        /// Return a ContainerFilter object
        /// </returns>
        public static FilterContainer convertJsonToFilterObject(string jsonInput)
        {

            return JsonConvert.DeserializeObject<FilterContainer>(jsonInput);

        }


        /// <summary>
        /// Does a string match the filter?
        /// Validate a string with a specified value and operation
        /// </summary>
        /// <param name="dcm">
        /// Dicom object to validate
        /// </param>
        /// <returns>
        /// Returns if dicom object is within filter
        /// </returns>
        public static bool IsWithinFilter(DICOMObject dcm, string hecadecimalTag, string filterValue, string operation)
        {

            IDICOMElement element = dcm.FindFirst(hecadecimalTag);

            if (element == null)
            {
                return false;
            }

            string dicomValue = concatenateDicomArrayTag(element);

            switch (operation)
            {

                case "0":
                    return dicomValue.Equals(filterValue, StringComparison.OrdinalIgnoreCase);

                case "1":
                    return dicomValue.StartsWith(filterValue, StringComparison.OrdinalIgnoreCase);

                case "2":
                    return dicomValue.EndsWith(filterValue, StringComparison.OrdinalIgnoreCase);

                case "3":
                    return dicomValue.ToLower().Contains(filterValue.ToLower());

                case "4":
                    return Regex.IsMatch(dicomValue, filterValue);

                default:
                    return false;

            }
        }

        /// <summary>
        /// Gets the SOP Instance UID of a dicom object
        /// </summary>
        /// <returns>
        /// Returns the UID, or an empty string if not present
        /// </returns>
        public static string getFileUIDFromDicom(DICOMObject dcm)
        {
            IDICOMElement element = dcm.FindFirst("00080018");

            if (element == null)
            {
                return "";
            }

            return concatenateDicomArrayTag(element);
        }

        /// <summary>
        /// Gets the value of a dicom tag, or an empty string if the tag is missing or unreadable
        /// </summary>
        public static string getDicomValueOrEmptyString(DICOMObject dcm, string dicomKey)
        {
            try
            {
                IDICOMElement element = dcm.FindFirst(dicomKey);

                if (element == null)
                {
                    element = dcm.FindFirst(dicomKey.ToUpper());
                }

                if (element == null)
                {
                    return "";
                }

                return concatenateDicomArrayTag(element);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private async Task<bool> SendFileToS3Async(string authorization, string s3Bucket, string uploadUrl, SerializedFileWithTags file, decimal accumulatedFileSize, CancellationToken ct)
        {
            var bodyObj = new { s3Bucket = s3Bucket, s3Key = file.seriesGuid + "/" + Path.GetFileName(file.filename) };

            using (var presignReq = new HttpRequestMessage(HttpMethod.Post, uploadUrl))
            {
                presignReq.Content = new StringContent(JsonConvert.SerializeObject(bodyObj), System.Text.Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(authorization)) presignReq.Headers.Add("Authorization", authorization);

                using (var presignRes = await Http.SendAsync(presignReq, ct).ConfigureAwait(false))
                {
                    presignRes.EnsureSuccessStatusCode();
                    string presignContent = await presignRes.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // extract "url"
                    var root = JObject.Parse(presignContent);
                    string signedUrl = root?["url"]?.ToString();
                    if (string.IsNullOrEmpty(signedUrl))
                    {
                        Console.WriteLine("No presigned URL returned");
                        return false;
                    }

                    // PUT file with streaming; an HTML file goes up as sanitized in SerializeFile
                    const int BufferSize = 64 * 1024; // 64KB buffer
                    using (var fs = new FileStream(file.fullFilePath, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read, BufferSize,
                                                   FileOptions.Asynchronous | FileOptions.SequentialScan))
                    using (var putReq = new HttpRequestMessage(HttpMethod.Put, signedUrl))
                    {
                        Stream body = Path.GetExtension(file.fullFilePath).ToLower() == ".html" ? new MemoryStream(Convert.FromBase64String(file.filedata)) : (Stream)fs;
                        putReq.Content = new StreamContent(body);
                        putReq.Content.Headers.ContentLength = body.Length; // avoid chunked encoding

                        using (var putRes = await Http.SendAsync(putReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            putRes.EnsureSuccessStatusCode();
                            Console.WriteLine("Upload to S3 completed for " + file.filename);
                        }
                    }
                }
            }

            doFileDisposition(file);
            return true;
        }




        public async Task<bool> StartSeriesProcessingAsync(string authorization, string seriesGuid, decimal accumulatedFileSize, string startProcessingSNC)
        {
            try
            {
                using (var http = new HttpClient())
                {
                    // where you send the archive to load in to the database
                    var bodyObj = new { sessionGuid = seriesGuid, sessionSize = accumulatedFileSize };

                    var startReq = new HttpRequestMessage(HttpMethod.Post, startProcessingSNC)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(bodyObj), System.Text.Encoding.UTF8, "application/json")
                    };
                    if (!string.IsNullOrEmpty(authorization)) startReq.Headers.Add("Authorization", authorization);
                    var res = await http.SendAsync(startReq);
                    return res.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in StartSeriesProcessing: " + ex?.ToString());
                return false;
            }
        }


        /// <summary>
        /// Send file
        /// </summary>
        /// <param name="file">
        /// Serialized file that should be sent to the server
        /// </param>
        /// <param name="s3Bucket">
        /// S3 bucket to where the file should be saved
        /// </param>
        /// <returns>
        /// Return true or false depending on if the attempt was successful or not
        /// </returns>
        public bool SendFileToS3(string authorization, string s3Bucket, string uploadUrl, SerializedFileWithTags file, decimal accumulatedFileSize)
        {
            try
            {
                return SendFileToS3Async(authorization, s3Bucket, uploadUrl, file, accumulatedFileSize, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in SendFileToS3: " + ex?.ToString());
                return false;
            }
        }


        public bool doFileDisposition(SerializedFileWithTags file)
        {


            if (file.filter.disposition == 1)
            {
                // Move file to archive folder

                string sourceFilePath = file.fullFilePath;
                string destinationArchiveFilePath = Path.Combine(file.filter.archive, file.seriesGuid + "_" + Path.GetFileName(file.filename));

                File.Move(sourceFilePath, destinationArchiveFilePath);
            }

            if (file.filter.disposition == 2)
            {
                // Delete file

                string filePath = file.fullFilePath;

                File.Delete(filePath);
            }

            return true;
        }


        public List<SeriesFileCount> countFilesPerSeries(List<SerializedFileWithTags> fileList)
        {
            List<SeriesFileCount> seriesFileCounts = new List<SeriesFileCount>();

            var distinctGuids = fileList.GroupBy(x => x.seriesGuid);

            foreach (var item in distinctGuids)
            {
                decimal accumulatedSeriesSize = 0;
                foreach (var file in item)
                {
                    accumulatedSeriesSize += file.fileSize;
                }

                SeriesFileCount seriesFileCount = new SeriesFileCount();

                seriesFileCount.seriesGuid = item.Key;
                seriesFileCount.fileCount = item.Count();
                seriesFileCount.seriesSize = accumulatedSeriesSize;

                seriesFileCounts.Add(seriesFileCount);
            }

            return seriesFileCounts;

        }

        private static string concatenateDicomArrayTag(IDICOMElement element)
        {
            string answer = "";

            if (element.DData_.Count > 100)
            {
                return "";
            }

            for (int i = 0; i < element.DData_.Count; i++)
            {
                object item = element.DData_[i];
                string itemValue = "";

                if (item is double)
                {
                    itemValue = ((double)item).ToString("R");
                }
                else
                {
                    itemValue = item.ToString();
                }

                answer += itemValue;

                if (i < element.DData_.Count - 1)
                {
                    answer += "|";
                }
            }

            return answer;
        }


        /// <summary>
        /// Serialize/convert a file into base64 encoded string
        /// </summary>
        /// <param name="filePath">
        /// Path to the file that should be serialized
        /// </param>
        /// <returns>
        /// Returns a serialized file of type SerializedFile
        /// </returns>
        private static SerializedFileWithTags SerializeFile(string filePath, string seriesGuid, Dictionary<string, FileTag> fileTags, Filter filter, int currFileNo, int totalNoOfFilesInSeries)
        {
            byte[] bytes;

            if (Path.GetExtension(filePath).ToLower() == ".html")
            {
                // HTML file, run it through HTML Agility Pack to sanitize the HTML

                string htmlContent = File.ReadAllText(filePath);
                string cleaned_HTML = cleanHtmlContentWithHtmlAgilityPack(htmlContent);
                bytes = Encoding.UTF8.GetBytes(cleaned_HTML);
            }
            else
            {
                bytes = File.ReadAllBytes(filePath);
            }

            string base64String = System.Convert.ToBase64String(bytes);

            DateTimeOffset lastWritten = new DateTimeOffset((new FileInfo(filePath)).LastWriteTime);
            var lastModified = lastWritten.ToUnixTimeMilliseconds();

            return new SerializedFileWithTags()
            {
                filename = filePath,
                filedata = base64String,
                seriesGuid = seriesGuid,
                fileTags = fileTags,
                fileSize = new FileInfo(filePath).Length,
                filter = filter,
                fullFilePath = filePath,
                fileNoInSeries = currFileNo,
                totalNoOfFilesInSeries = totalNoOfFilesInSeries,
                lastModified = lastModified
            };
        }


        /// <summary>
        /// Serializes a list of found files into objects. Also sets GUID of files
        /// </summary>
        /// <param name="filteredFileList">
        /// Files that should be serialized
        /// </param>
        /// <returns>
        /// Returns a list of SerializedFiles
        /// </returns>
        private static List<SerializedFileWithTags> SerializeFileList(List<String> filteredFileList, Filter filter)
        {

            // Set first value of new guid
            Guid guid = Guid.NewGuid();
            var seriesGuid = guid.ToString();
            int curFileNoInSeries = 0;
            int totalCount = filteredFileList.Count();

            List<SerializedFileWithTags> returnObj = new List<SerializedFileWithTags>();

            foreach (string file in filteredFileList)
            {

                // Handle differently depending on type of file
                if (filter.fileType != "dicom" && filter.fileType != "prm/prs" && filter.fileType != "his" && filter.fileType != "dlg")
                {
                    guid = Guid.NewGuid();
                    seriesGuid = guid.ToString();
                    totalCount = 1;
                    curFileNoInSeries = 1;


                }
                else
                {
                    curFileNoInSeries = curFileNoInSeries + 1;
                }


                // Get filetags
                Dictionary<string, FileTag> newFileTags = getFileTags(file, filter);

                returnObj.Add(SerializeFile(file, seriesGuid, newFileTags, filter, curFileNoInSeries, totalCount));
            }

            return returnObj;
        }

        /// <summary>
        /// Gets all filetags, with extension based on filter settings
        /// </summary>
        /// <param name="filePath">
        /// Path to file that should be read
        /// </param>
        /// <param name="filter">
        /// Filter with call to dict.
        /// </param>
        /// <returns>
        /// Returns a dictionary of FileTags
        /// </returns>
        private static Dictionary<string, FileTag> getFileTags(string filePath, Filter filter)
        {


            Dictionary<string, FileTag> returnobj = new Dictionary<string, FileTag>();

            if (filter.fileType == "dicom")
            {

                // Get Dataset

                DICOMObject dcm = DICOMObject.Read(filePath);

                // List all elements


                foreach (IDICOMElement element in dcm.Elements)
                {
                    FileTag newElement = new FileTag();

                    if (element.DData != null)
                    {
                        newElement.value = concatenateDicomArrayTag(element);

                        // If DA, returnobject is ugly, concatenate. We got tired of handling all these funky formats in the api.
                        // Same goes for TM

                        if (element.VR == VR.Date)
                        {

                            string DAValue = element.DData.ToString();

                            // Put into format: year, month, day
                            DateTime tmpDate = Convert.ToDateTime(DAValue);

                            string DDate = tmpDate.Day.ToString("00");
                            string MMonth = tmpDate.Month.ToString("00");
                            string YYear = tmpDate.Year.ToString();

                            string combinedTag = YYear + MMonth + DDate;

                            newElement.value = combinedTag;


                        }

                        if (element.VR == VR.Time)
                        {
                            string TMValue = element.DData.ToString();

                            // Put into format: hour, minute, second
                            DateTime tmpDate = Convert.ToDateTime(TMValue);

                            string hour = tmpDate.Hour.ToString("00");
                            string minute = tmpDate.Minute.ToString("00");
                            string second = tmpDate.Second.ToString("00");

                            string miliSecond = "";

                            // Only add miliseconds if not empty, since q/a does not support this normally on the backend api.
                            if (tmpDate.Millisecond != 0)
                            {
                                miliSecond = "." + tmpDate.Millisecond.ToString();
                            }


                            string combinedTag = hour + minute + second + miliSecond;

                            newElement.value = combinedTag;

                        }




                    }

                    returnobj.Add("x" + element.Tag.Group.ToLower() + element.Tag.Element.ToLower(), newElement);

                }
            }




            return returnobj;

        }




        public async Task getFiles(JObject jsonData, string s3Bucket, string lambdaKey, string presignedS3Url, string startProcessingSNC)
        {

            List<SerializedFileWithTags> SerializedFiles = new List<SerializedFileWithTags>();

            try
            {
                string filters = jsonData.GetValue("filters").ToString();

                string DateString = jsonData.GetValue("dateAsString").ToString();

                // Add to object for convert to filterobjects
                filters = "{\"filters\": " + filters + "}";

                SerializedFiles = getFilesFromFilter(filters, DateString);

            }
            catch (Exception e)
            {
                sendError($"Unable to get files from filter. " + e.Message, e.ToString());
                return;
            }

            bool isAPI = jsonData.ContainsKey("calledFromAPI");

            Dictionary<string, Object> jsonAnswerTags = new Dictionary<string, Object>();
            Dictionary<string, Object> jsonAnswerStartProcessing = new Dictionary<string, Object>();
            Dictionary<string, Object> jsonAnswerFullTagList = new Dictionary<string, Object>();

            // Logging
            jsonAnswer["message"] = SerializedFiles.Count.ToString() + " unique files matched for upload";
            jsonAnswer["countedFiles"] = SerializedFiles.Count.ToString();
            SocketConsoleLog.Log($"FileUploader", $"" + SerializedFiles.Count.ToString() + " unique files matched for upload");

            // Count number of files per series for series correction
            var seriesFileCount = countFilesPerSeries(SerializedFiles);

            // Create list with all files and tags

            if (isAPI)
            {


                var fileListWitoutDataStream = new List<SerializedFileWithTags>();

                List<string> seriesGuidsAPI = new List<string>();
                string currentGuidAPI = "";

                foreach (SerializedFileWithTags file in SerializedFiles)
                {

                    if (currentGuidAPI != file.seriesGuid)
                    {
                        seriesGuidsAPI.Add(file.seriesGuid);
                        currentGuidAPI = file.seriesGuid;
                    }

                    SerializedFileWithTags newFile = new SerializedFileWithTags();

                    newFile.filename = Path.GetFileName(file.filename);
                    newFile.seriesGuid = file.seriesGuid;
                    newFile.fileTags = file.fileTags;
                    newFile.fileSize = file.fileSize;
                    newFile.filter = file.filter;
                    newFile.fullFilePath = file.fullFilePath;
                    newFile.fileNoInSeries = file.fileNoInSeries;
                    newFile.totalNoOfFilesInSeries = file.totalNoOfFilesInSeries;
                    newFile.lastModified = file.lastModified;

                    fileListWitoutDataStream.Add(newFile);

                }

                jsonAnswer["results"] = JsonConvert.SerializeObject(fileListWitoutDataStream, Formatting.Indented);
                jsonAnswer["seriesGuids"] = seriesGuidsAPI;
                jsonAnswer["seriesFileCount"] = seriesFileCount;

                await WebSocket.EmitAsync("EhImageFileUploadSendSerializedFiles", jsonAnswer);

            }
            else
            {
                jsonAnswer["uploadButtonId"] = jsonData.GetValue("uploadButtonId").ToString();
                await WebSocket.EmitAsync("EhImageFileUploadMessage", jsonAnswer);
            }

            // Declare vars for series guid + other things
            List<string> seriesGuids = new List<string>();
            List<int> equipmentIds = new List<int>();
            string currentGuid = "";
            decimal accumulatedSeriesSize = 0;

            List<Dictionary<string, Object>> fileList = new List<Dictionary<string, Object>>();

            // Series with a file that could not be uploaded: not processed, their other files left in place
            HashSet<string> failedSeriesGuids = new HashSet<string>();

            foreach (SerializedFileWithTags file in SerializedFiles)
            {

                Dictionary<string, Object> currentFile = new Dictionary<string, Object>();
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
                await WebSocket.EmitAsync("EhImageFileUploadSendTagsForAllFiles", jsonAnswerFullTagList);
            }


            try
            {

                int fileUploadNo = 0;

                // Loop the filtered results
                foreach (SerializedFileWithTags file in SerializedFiles)
                {

                    // If new seriesguid, add to find of unique values
                    if (currentGuid != file.seriesGuid)
                    {
                        equipmentIds.Add(file.filter.equipmentId);
                        seriesGuids.Add(file.seriesGuid);
                        currentGuid = file.seriesGuid;
                        accumulatedSeriesSize = 0;
                    }

                    accumulatedSeriesSize += file.fileSize;

                    if (failedSeriesGuids.Contains(file.seriesGuid))
                    {
                        continue;
                    }

                    bool startProcessing = false;

                    if (file.fileNoInSeries == file.totalNoOfFilesInSeries && isAPI)
                    {

                        // last file in series, trigger startprocessing 
                        startProcessing = true;
                    }


                    if (!SendFileToS3(lambdaKey, s3Bucket, presignedS3Url, file, accumulatedSeriesSize))
                    {
                        failedSeriesGuids.Add(file.seriesGuid);
                        sendError("Upload or archive/delete failed for " + file.fullFilePath + ". Series " + file.seriesGuid + " will not be processed", "");
                        continue;
                    }

                    if (startProcessing)
                    {
                        _ = StartSeriesProcessingAsync(lambdaKey, file.seriesGuid, accumulatedSeriesSize, startProcessingSNC);
                    }

                    jsonAnswerTags["socket"] = jsonAnswer["socket"];

                    // Set values as string, we cant send decimals via json
                    jsonAnswerTags["tags"] = JsonConvert.SerializeObject(file.fileTags, Formatting.Indented);
                    jsonAnswerTags["fileName"] = Path.GetFileName(file.filename);
                    jsonAnswerTags["fileSize"] = file.fileSize;
                    jsonAnswerTags["analysisType"] = "";
                    jsonAnswerTags["seriesGuid"] = file.seriesGuid;
                    jsonAnswerTags["filter"] = JsonConvert.SerializeObject(file.filter, Formatting.Indented);

                    if (!isAPI)
                    {
                        // No API request, emit all files
                        Dictionary<string, Object> jsonAnswerFileUploadNo = new Dictionary<string, Object>();
                        jsonAnswerFileUploadNo["socket"] = jsonAnswer["socket"];
                        jsonAnswerFileUploadNo["fileUploadNo"] = fileUploadNo;
                        jsonAnswerFileUploadNo["seriesGuid"] = file.seriesGuid;
                        await WebSocket.EmitAsync("EhImageFileUploadSendUploaded", jsonAnswerFileUploadNo);
                        fileUploadNo++;
                    }

                }
            }
            catch (Exception e)
            {
                sendError($"Unable to read found files. " + e.Message, e.ToString());
                return;
            }

            // Only series whose files were all uploaded are processed
            for (int i = seriesGuids.Count - 1; i >= 0; i--)
            {
                if (failedSeriesGuids.Contains(seriesGuids[i]))
                {
                    seriesGuids.RemoveAt(i);
                    equipmentIds.RemoveAt(i);
                }
            }
            seriesFileCount.RemoveAll(s => failedSeriesGuids.Contains(s.seriesGuid));

            // Start processing
            if (seriesGuids.Count > 0)
            {

                // You can also send ReportId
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
                jsonAnswerStartProcessing["seriesFileCount"] = JsonConvert.SerializeObject(seriesFileCount, Formatting.Indented);

                // Add a 2 second delay to wait for other requests to finish on the backend
                Thread.Sleep(2000);

                // Send message
                await WebSocket.EmitAsync("EhImageFileUploadStartProcessing", jsonAnswerStartProcessing);
            }
        }


        /// <summary>
        /// Allows for sending errors back to the websocket
        /// </summary>
        /// <param name="msg">
        /// Message that should be sent back
        /// </param>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log($"FileUploader", msg + ". " + exception);
        }




        /// <summary>
        /// Checks if a file extension matches a fileType on the filter. If the file has no extension (eg. ".prm" can be without extension), do not mark as wrong file type.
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





            // Check file extension
            string fileNameExtension = Path.GetExtension(fileName).ToLowerInvariant();

            if (fileNameExtension == ".prs")
            {
                fileNameExtension = ".prm";
            }

            // extension matches returnentry, return true
            if (fileNameExtension == extension || ((fileNameExtension == "") && extension == ".dcm"))
            {
                return true;
            }


            return false;
        }


        public static string cleanHtmlContentWithHtmlAgilityPack(string html)
        {
            // Load the HTML content into an HtmlDocument object
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);

            // Remove specified HTML elements
            foreach (var node in doc.DocumentNode.SelectNodes("//script") ?? new HtmlAgilityPack.HtmlNodeCollection(null))
            {
                node.Remove();
            }

            // Return the cleaned HTML content
            return doc.DocumentNode.OuterHtml;
        }

        public static bool hasValidHtmlTags(string input)
        {

            // Load the HTML content into an HtmlDocument object
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(input);

            // Check if the HTML content has an <html> tag and if it is a valid HTML tag
            var htmlTag = doc.DocumentNode.SelectSingleNode("//html");
            if (htmlTag != null && htmlTag.NodeType == HtmlAgilityPack.HtmlNodeType.Element)
            {
                // Check if the <html> tag has an opening and closing tag
                return Regex.IsMatch(input, @"<\s*html(\s[^>]*)?>", RegexOptions.IgnoreCase) && Regex.IsMatch(input, @"<\s*/\s*html\s*>", RegexOptions.IgnoreCase);
            }

            return false;
        }
    }
}
