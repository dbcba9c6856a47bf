/*
 * Runs the hub's ImageFileUpload command end to end. Each test writes DICOM, PDF, HTML or text
 * files with chosen bytes and modification times into a fresh temporary folder. It then starts a
 * Platform and a Hub for the program under test, sends a command built by Command and Filter, and
 * checks the events and HTTP lines the platform records, the bytes stored under its UploadDir and
 * what stays in the folders. Write's kept dictionary collects the exact bytes a test expects to be
 * uploaded. The finally blocks delete the folders after the using blocks have disposed the hub and
 * platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    public class ImageFileUploadTests
    {
        /// <summary>
        /// Both values are checked on the far side: uploads land under
        /// UploadDir/Bucket/seriesGuid/name, and the presign and start-processing POSTs must carry
        /// LambdaKey as their authorization.
        /// </summary>
        const string Bucket = "qa-bucket", LambdaKey = "lambda-key-1";
        /// <summary>
        /// Default modification time for test files; the request's dateAsString names the same day,
        /// so a date filter of one day either side keeps these files and drops ones moved 30 days
        /// back.
        /// </summary>
        static readonly DateTime QaDay = new DateTime(2024, 3, 10, 12, 0, 0);

        // Minimal DICOM Part 10 writer: explicit VR little endian, the elements the upload reads.
        static byte[] El(ushort g, ushort e, string vr, byte[] v) =>
            BitConverter.GetBytes(g).Concat(BitConverter.GetBytes(e)).Concat(Encoding.ASCII.GetBytes(vr))
                .Concat(vr == "OB" ? new byte[2].Concat(BitConverter.GetBytes((uint)v.Length)) : BitConverter.GetBytes((ushort)v.Length)).Concat(v).ToArray();
        /// <summary>
        /// Pads odd-length text to an even byte count, as DICOM requires of values: UIDs take a NUL
        /// and other text a space, so "RTIMAGE" becomes 8 bytes and a 19-character UID 20, while
        /// "CT" stays 2. El then writes a short element as 8 header bytes plus the value, so
        /// modality CT is 10 bytes, and an OB element as 12 header bytes with a 4-byte length.
        /// </summary>
        static byte[] Txt(string s, char pad = ' ') => Encoding.ASCII.GetBytes(s.Length % 2 == 1 ? s + pad : s);

        /// <summary>
        /// Builds a 128-byte zero preamble, the DICM marker, the transfer syntax element and the
        /// dataset elements in ascending tag order, ending with pixelBytes of pixel data. For CT
        /// with an 11-character series UID and a 13-character SOP UID the non-pixel part is 264
        /// bytes, so 64 pixel bytes give a 328-byte file and 200 give 464.
        /// </summary>
        static byte[] Dicom(string modality, string seriesUid, string sopUid, int pixelBytes = 64)
        {
            var pixels = new byte[pixelBytes];
            // Seeds the pixel bytes from the UIDs so different instances usually differ; tests
            // compare uploads with the bytes kept at write time, not with a recomputed file.
            new Random(seriesUid.GetHashCode() ^ (sopUid ?? "").GetHashCode()).NextBytes(pixels);
            // A null sopUid leaves out the SOP Instance UID element entirely; such a file is still
            // expected to be uploaded and grouped by its series UID.
            return new[]
            {
                new byte[128], Encoding.ASCII.GetBytes("DICM"), El(2, 0x10, "UI", Txt("1.2.840.10008.1.2.1", '\0')),
                sopUid == null ? new byte[0] : El(8, 0x18, "UI", Txt(sopUid, '\0')),
                El(8, 0x20, "DA", Txt("20240310")), El(8, 0x30, "TM", Txt("101530")), El(8, 0x60, "CS", Txt(modality)),
                El(0x20, 0x0E, "UI", Txt(seriesUid, '\0')), El(0x20, 0x11, "IS", Txt("1")), El(0x7FE0, 0x10, "OB", pixels)
            }.SelectMany(p => p).ToArray();
        }

        // The same in implicit VR little endian (the DICOM default): tag, 4-byte length, value; with a patient and Rows.
        static byte[] Im(ushort g, ushort e, byte[] v) =>
            BitConverter.GetBytes(g).Concat(BitConverter.GetBytes(e)).Concat(BitConverter.GetBytes((uint)v.Length)).Concat(v).ToArray();
        /// <summary>
        /// The file meta transfer syntax element stays explicit VR through El, while each dataset
        /// element after it uses Im's 4-byte length without a VR; Rows is a 2-byte binary 512,
        /// which the upload reports as the text "512".
        /// </summary>
        static byte[] ImplicitDicom(string modality, string seriesUid, string sopUid, string patientId) => new[]
        {
            new byte[128], Encoding.ASCII.GetBytes("DICM"), El(2, 0x10, "UI", Txt("1.2.840.10008.1.2", '\0')),
            Im(8, 0x18, Txt(sopUid, '\0')), Im(8, 0x20, Txt("20240310")), Im(8, 0x30, Txt("101530")), Im(8, 0x60, Txt(modality)),
            Im(0x10, 0x10, Txt("QA^Beta")), Im(0x10, 0x20, Txt(patientId)), Im(0x20, 0x0E, Txt(seriesUid, '\0')),
            Im(0x28, 0x10, BitConverter.GetBytes((ushort)512)), Im(0x7FE0, 0x10, new byte[64])
        }.SelectMany(p => p).ToArray();

        /// <summary>
        /// A GUID-named folder under the temp path, so runs don't share files; callers delete it in
        /// their finally blocks.
        /// </summary>
        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Write(string dir, string name, byte[] data, DateTime lastWrite, IDictionary<string, byte[]> kept = null)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            // The date filter looks at the modification time, so it is set after writing, since
            // the write itself would replace an earlier setting.
            File.SetLastWriteTime(path, lastWrite);
            // Only files a test expects to be uploaded are recorded, keyed by bare file name, the
            // same name the hub reports as fileName.
            if (kept != null) kept[name] = data;
        }

        static JObject With(object fields, object more)
        {
            var all = JObject.FromObject(fields);
            // JObject.Merge lets properties of more replace same-named defaults, which is how
            // tests swap fileType or point presignedS3Url elsewhere; a null more merges an empty
            // object and changes nothing.
            all.Merge(JObject.FromObject(more ?? new object()));
            return all;
        }

        /// <summary>
        /// The presign and start-processing endpoints point at the platform's own URL, so the hub's
        /// calls to them show up among the platform's recorded lines.
        /// </summary>
        static JObject Command(Platform platform, object[] filters, object more) => With(new
        {
            socket = "ui-1", s3Bucket = Bucket, lambdaKey = LambdaKey, uploadUrl = "", presignedS3Url = platform.Url + "/presign",
            startProcessingSNC = platform.Url + "/start-processing", filters, dateAsString = "03/10/2024"
        }, more);

        /// <summary>
        /// Takes every file in dir (wildcard *, not recursive) as DICOM for the given equipment.
        /// The first test bears out the disposition values: 0 leaves files in place, 1 moves them
        /// to the filter's archive folder and 2 deletes them.
        /// </summary>
        static JObject Filter(string dir, int equipmentId, int disposition = 0, object more = null) => With(new
        {
            id = equipmentId, name = "images", fileType = "dicom", folder = dir, wildcard = "*", recursive = false, active = true,
            equipmentId, disposition
        }, more);

        // Printed lines whose event name or HTTP "METHOD /path" starts with what.
        static List<JObject> Lines(Platform platform, string what) =>
            platform.Lines(l => ((string)l["event"] ?? (string)l["http"]).StartsWith(what, StringComparison.Ordinal));

        /// <summary>
        /// Runs once per program; both programs are held to the same behaviour.
        /// </summary>
        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void UploadsFilteredFilesThroughPresignedUrlsThenArchivesOrDeletesThem(string program)
        {
            string dir = NewDir(), archive = NewDir();
            var sent = new Dictionary<string, byte[]>();
            Write(dir, "ct1.dcm", Dicom("CT", "1.2.826.9.1", "1.2.826.9.1.1"), QaDay, sent);
            // Shares ct1's series UID, so both land in one series, and being uploaded without an
            // extension shows DICOM files are recognised by content under the * wildcard.
            Write(dir, "ct2", Dicom("CT", "1.2.826.9.1", null), QaDay, sent); // no SOP instance UID, no extension
            Write(dir, "mr1.dcm", Dicom("MR", "1.2.826.9.2", "1.2.826.9.2.1"), QaDay, sent);
            Write(dir, "rt1.dcm", Dicom("RTIMAGE", "1.2.826.9.3", "1.2.826.9.3.1"), QaDay); // modality filtered out
            // Only this file has a patient ID element, so filter 9 takes it and not rt1.dcm; its
            // upload also shows implicit VR datasets are parsed.
            Write(dir, "rt2.dcm", ImplicitDicom("RTIMAGE", "1.2.826.9.4", "1.2.826.9.4.1", "PID-002"), QaDay, sent); // kept by patient ID
            Write(dir, "old.dcm", Dicom("CT", "1.2.826.9.1", "1.2.826.9.1.9"), QaDay.AddDays(-30)); // outside the date range
            // Thirty days old but still uploaded, because only filter 7 sets matchDateFilter;
            // old.dcm, the same age, is dropped by that filter.
            Write(dir, "report.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 QA report"), QaDay.AddDays(-30), sent);
            Write(dir, "notes.txt", Encoding.ASCII.GetBytes("no filter takes text"), QaDay);
            // Two settings on the modality tag (0008,0060): a file passing either is taken, since
            // both CT and MR files are uploaded, and the lowercase "mr" matching MR shows the
            // comparison ignores case.
            var modality = new[] { new { group = "0008", element = "0060", value = "CT", operation = "0" }, new { group = "0008", element = "0060", value = "mr", operation = "0" } };
            // Three filters on one folder: 7 keeps CT or MR files within a day of the request date
            // and archives them, 8 takes PDFs and deletes them, 9 takes files with patient ID
            // PID-002 and leaves them.
            var filters = new object[]
            {
                Filter(dir, 7, 1, new { archive, matchDateFilter = true, daysBefore = 1, daysAfter = 1, dateMatchOption = 1, settings = modality }),
                Filter(dir, 8, 2, new { fileType = "pdf" }),
                Filter(dir, 9, 0, new { settings = new[] { new { group = "0010", element = "0020", value = "PID-002", operation = "0" } } })
            };
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    // uploadButtonId and reportId come back in the Message and StartProcessing
                    // events checked below.
                    platform.Send("ImageFileUpload", Command(platform, filters, new { uploadButtonId = "btn-3", reportId = 42 }));
                    // Waits with a longer limit for the start event; the checks after it read the
                    // uploaded files directly, relying on the uploads being done by then.
                    var start = platform.WaitFor("EhImageFileUploadStartProcessing", null, 60);

                    var message = platform.WaitFor("EhImageFileUploadMessage");
                    // countedFiles is a string; the five are ct1.dcm, ct2, mr1.dcm, rt2.dcm and
                    // report.pdf.
                    Assert.Equal(new[] { "ui-1", "btn-3", "5" }, new[] { (string)message["socket"], (string)message["uploadButtonId"], (string)message["countedFiles"] });
                    var files = platform.WaitFor("EhImageFileUploadSendTagsForAllFiles")["file"].ToDictionary(f => (string)f["fileName"]);
                    Assert.Equal(sent.Keys.OrderBy(n => n), files.Keys.OrderBy(n => n));
                    var ct1 = files["ct1.dcm"]["tags"];
                    // Tags are keyed as x plus group and element in lowercase hex, so x0020000e is
                    // the series UID; the UID comes back without the NUL that padded it to 12
                    // bytes.
                    Assert.Equal(new[] { "CT", "1.2.826.9.1", "20240310", "101530" },
                        new[] { "x00080060", "x0020000e", "x00080020", "x00080030" }.Select(t => (string)ct1[t]["value"]));
                    Assert.Equal("MR", (string)files["mr1.dcm"]["tags"]["x00080060"]["value"]);
                    var rt2 = files["rt2.dcm"]["tags"];
                    Assert.Equal(new[] { "QA^Beta", "PID-002", "20240310", "101530", "512" },
                        new[] { "x00100010", "x00100020", "x00080020", "x00080030", "x00280010" }.Select(t => (string)rt2[t]["value"]));
                    // A PDF has no DICOM tags, so its tags collection is empty.
                    Assert.Empty(files["report.pdf"]["tags"]);
                    string Series(string name) => (string)files[name]["seriesGuid"];
                    Assert.Equal(Series("ct1.dcm"), Series("ct2"));
                    // Four series: ct1.dcm with ct2, mr1.dcm, rt2.dcm, and report.pdf with its own
                    // guid.
                    Assert.Equal(4, files.Values.Select(f => (string)f["seriesGuid"]).Distinct().Count());

                    // presign POST with the lambda key, then the PUT of the very bytes to the URL it answered
                    Assert.All(Lines(platform, "POST /presign"), l => Assert.Equal(LambdaKey, (string)l["authorization"]));
                    // One presign POST per uploaded file.
                    Assert.Equal(5, Lines(platform, "POST /presign").Count);
                    // Uploads are filed under bucket and seriesGuid, so ct1.dcm and ct2 share a
                    // folder.
                    foreach (var name in sent.Keys)
                        Assert.Equal(sent[name], File.ReadAllBytes(Path.Combine(platform.UploadDir, Bucket, Series(name), name)));
                    // Each upload is reported once with a zero-based fileUploadNo; sorting makes
                    // the check independent of completion order.
                    Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Lines(platform, "EhImageFileUploadSendUploaded").Select(l => (int)l["data"][0]["fileUploadNo"]).OrderBy(n => n));

                    Assert.Equal(42, (int)start["reportId"]);
                    Assert.Equal(files.Values.Select(f => (string)f["seriesGuid"]).Distinct().OrderBy(g => g), start["seriesGuids"].Values<string>().OrderBy(g => g));
                    // One equipment id per series: the CT and MR series from filter 7, report.pdf
                    // from 8, rt2.dcm from 9.
                    Assert.Equal(new[] { 7, 7, 8, 9 }, start["equipmentIds"].Values<int>().OrderBy(n => n));
                    // Outside API mode the hub sends only the StartProcessing event and does not
                    // post to start-processing itself.
                    Assert.Empty(Lines(platform, "POST /start-processing"));

                    // DICOM filter archives (series guid + name), the pdf filter deletes; the rest stays
                    var archived = new[] { "ct1.dcm", "ct2", "mr1.dcm" }.Select(n => Series(n) + "_" + n).OrderBy(n => n).ToArray();
                    // Archiving and deleting may finish after the start event, so the test polls
                    // for up to 20 seconds for three archived files and the PDF's removal before
                    // asserting.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while ((Directory.GetFiles(archive).Length < 3 || File.Exists(Path.Combine(dir, "report.pdf"))) && DateTime.UtcNow < deadline)
                        System.Threading.Thread.Sleep(100);
                    // Archived files are named seriesGuid_name, and the originals are moved, since
                    // they are gone from dir below.
                    Assert.Equal(archived, Directory.GetFiles(archive).Select(Path.GetFileName).OrderBy(n => n));
                    // What remains: the text file no filter takes, old.dcm and rt1.dcm that were
                    // filtered out, and rt2.dcm whose filter has disposition 0.
                    Assert.Equal(new[] { "notes.txt", "old.dcm", "rt1.dcm", "rt2.dcm" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
                Directory.Delete(archive, true);
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void ApiModeListsTheFilesAndStartsProcessingEachSeries(string program)
        {
            string dir = NewDir();
            Write(dir, "a1.dcm", Dicom("CT", "1.2.826.9.5", "1.2.826.9.5.1"), QaDay);
            Write(dir, "a2.dcm", Dicom("CT", "1.2.826.9.5", "1.2.826.9.5.2", 200), QaDay);
            Write(dir, "b1.dcm", Dicom("RTIMAGE", "1.2.826.9.6", "1.2.826.9.6.1"), QaDay);
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    // calledFromAPI has the hub list the files and post start-processing itself;
                    // scheduleId comes back in the start event.
                    platform.Send("ImageFileUpload", Command(platform, new object[] { Filter(dir, 5) }, new { calledFromAPI = true, scheduleId = 9 }));
                    var start = platform.WaitFor("EhImageFileUploadStartProcessing", null, 60);
                    Assert.Equal(9, (int)start["scheduleId"]);

                    // results is a JSON string holding an array, hence the second parse; its
                    // entries use filename and fileTags rather than fileName and tags.
                    var list = platform.WaitFor("EhImageFileUploadSendSerializedFiles");
                    var files = JArray.Parse((string)list["results"]).ToDictionary(f => (string)f["filename"]);
                    Assert.Equal(new[] { "a1.dcm", "a2.dcm", "b1.dcm" }, files.Keys.OrderBy(n => n));
                    Assert.Equal("RTIMAGE", (string)files["b1.dcm"]["fileTags"]["x00080060"]["value"]);
                    // Total bytes per series guid: with the 264-byte non-pixel part, a1.dcm and
                    // a2.dcm make 328 + 464 = 792, and b1.dcm, whose RTIMAGE value is 6 bytes
                    // longer than CT, makes 334.
                    var series = files.Values.GroupBy(f => (string)f["seriesGuid"]).ToDictionary(g => g.Key, g => g.Sum(f => (long)f["fileSize"]));
                    // a1.dcm and a2.dcm share a series UID and b1.dcm has its own, giving group
                    // sizes 2 and 1.
                    Assert.Equal(new[] { 1, 2 }, files.Values.GroupBy(f => (string)f["seriesGuid"]).Select(g => g.Count()).OrderBy(n => n));
                    Assert.Equal(series.Keys.OrderBy(g => g), list["seriesGuids"].Values<string>().OrderBy(g => g));
                    Assert.Equal(series.Keys.OrderBy(g => g), start["seriesGuids"].Values<string>().OrderBy(g => g));

                    // one start-processing POST per series, after its last file: the series id and its total size
                    foreach (var s in series)
                    {
                        // Either field naming is accepted in the body: id with size, or
                        // sessionGuid with sessionSize.
                        var body = (JObject)platform.WaitForLine(l => (string)l["http"] == "POST /start-processing"
                            && (string)(l["body"]["id"] ?? l["body"]["sessionGuid"]) == s.Key, 10, "start processing of " + s.Key)["body"];
                        Assert.Equal(s.Value, (long)(body["size"] ?? body["sessionSize"]));
                    }
                    Assert.All(Lines(platform, "POST /start-processing"), l => Assert.Equal(LambdaKey, (string)l["authorization"]));
                    // Three PUTs under the bucket path, one per file, even though no SendUploaded
                    // event is sent in API mode.
                    Assert.Equal(3, Lines(platform, "PUT /upload/" + Bucket + "/").Count);
                    Assert.Empty(Lines(platform, "EhImageFileUploadSendUploaded"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A Fact rather than a Theory: only EquipmentHub is started with the fileUploadMaxTotalMB
        /// setting.
        /// </summary>
        [Fact]
        public void HubReportsUnreadableFileAndRefusesUploadOverItsSettingsLimit()
        {
            string dir = NewDir();
            // 1,200,000 pixel bytes plus the 264-byte rest make 1,200,264 bytes, about 1.14 in
            // units of 1,048,576 bytes, reported as 1.1 MB and over the 1 MB limit.
            Write(dir, "big.dcm", Dicom("CT", "1.2.826.9.7", "1.2.826.9.7.1", 1200000), QaDay);
            // Cut at byte 170, inside the SOP Instance UID element that spans bytes 160 to 181, so
            // reading ends early.
            Write(dir, "broken.dcm", Dicom("CT", "1.2.826.9.7", "1.2.826.9.7.2").Take(170).ToArray(), QaDay);
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub("EquipmentHub", platform, new Dictionary<string, object> { ["fileUploadMaxTotalMB"] = 1 }))
                {
                    platform.WaitFor("ehVersion");
                    platform.Send("ImageFileUpload", Command(platform, new object[] { Filter(dir, 5, 2) }, new { uploadButtonId = "btn-1" }));
                    // The unreadable-file report and the limit refusal are separate appError
                    // events, each picked out by its text.
                    var unreadable = (string)platform.WaitFor("appError", e => ((string)e["error"]).Contains("could not be read"))["error"];
                    Assert.StartsWith("1 file(s) could not be read and were NOT uploaded:", unreadable);
                    Assert.Contains(Path.Combine(dir, "broken.dcm") + ": the file ended unexpectedly", unreadable);
                    var limit = (string)platform.WaitFor("appError", e => ((string)e["error"]).Contains("limit"))["error"];
                    Assert.Contains("total 1.1 MB, which is more than this Equipment Hub's limit of 1 MB", limit);
                    // The refusal comes before any presign call or Message event, and big.dcm
                    // stays even though disposition 2 deletes files after an upload.
                    Assert.Empty(Lines(platform, "POST /presign"));
                    Assert.Empty(Lines(platform, "EhImageFileUploadMessage"));
                    Assert.True(File.Exists(Path.Combine(dir, "big.dcm")));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void UploadsUpperCaseExtensionsAndHtmlReportsWithAttributesWithoutTheirScripts(string program)
        {
            string dir = NewDir();
            var sent = new Dictionary<string, byte[]>();
            // Upper-case .DCM and .PDF extensions are still taken by their filters.
            Write(dir, "CT1.DCM", Dicom("CT", "1.2.826.9.8", "1.2.826.9.8.1"), QaDay, sent);
            Write(dir, "RT1.DCM", Dicom("RTIMAGE", "1.2.826.9.8", "1.2.826.9.8.2"), QaDay); // modality filtered out
            Write(dir, "REPORT.PDF", Encoding.ASCII.GetBytes("%PDF-1.4 QA report"), QaDay, sent);
            // Expected to arrive unchanged, with its DOCTYPE and lang attribute intact.
            Write(dir, "lang.html", Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html lang=\"en\"><body><p>QA done</p></body></html>"), QaDay, sent);
            // Taken by the html filter but not kept in sent, because the uploaded copy differs:
            // the script element is removed while the paragraph stays.
            Write(dir, "scripted.html", Encoding.UTF8.GetBytes("<html><head><script>alert(1)</script></head><body><p>QA ok</p></body></html>"), QaDay);
            var modality = new[] { new { group = "0008", element = "0060", value = "CT", operation = "0" } };
            var filters = new object[] { Filter(dir, 7, 0, new { settings = modality }), Filter(dir, 8, 0, new { fileType = "pdf" }), Filter(dir, 9, 0, new { fileType = "html" }) };
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    platform.Send("ImageFileUpload", Command(platform, filters, new { uploadButtonId = "btn-4" }));
                    var files = platform.WaitFor("EhImageFileUploadSendTagsForAllFiles", null, 60)["file"].ToDictionary(f => (string)f["fileName"]);
                    // Ordinal order puts upper-case names first, since 'C' and 'R' sort before 'l'
                    // and 's'; a culture comparer would put lang.html between CT1.DCM and
                    // REPORT.PDF.
                    Assert.Equal(new[] { "CT1.DCM", "REPORT.PDF", "lang.html", "scripted.html" }, files.Keys.OrderBy(n => n, StringComparer.Ordinal));
                    Assert.Equal("CT", (string)files["CT1.DCM"]["tags"]["x00080060"]["value"]);
                    // Waits for the start event before reading the uploaded files from disk.
                    platform.WaitFor("EhImageFileUploadStartProcessing");
                    string Uploaded(string name) => Path.Combine(platform.UploadDir, Bucket, (string)files[name]["seriesGuid"], name);
                    foreach (var name in sent.Keys)
                        Assert.Equal(sent[name], File.ReadAllBytes(Uploaded(name)));
                    var html = File.ReadAllText(Uploaded("scripted.html"));
                    Assert.Contains("<p>QA ok</p>", html);
                    // Not even the word script may remain, so the element and its text are both
                    // gone.
                    Assert.DoesNotContain("script", html);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void FailedUploadIsReportedAndItsSeriesIsNotProcessed(string program)
        {
            string dir = NewDir();
            Write(dir, "a1.dcm", Dicom("CT", "1.2.826.9.9", "1.2.826.9.9.1"), QaDay);
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    // presignedS3Url points at /gone instead of /presign, and the appError naming
                    // a1.dcm shows its upload failed.
                    platform.Send("ImageFileUpload", Command(platform, new object[] { Filter(dir, 5, 2) }, new { uploadButtonId = "btn-5", presignedS3Url = platform.Url + "/gone" }));
                    platform.WaitFor("appError", e => ((string)e["error"]).Contains(Path.Combine(dir, "a1.dcm")), 60);
                    // No start event may follow the failure, so a TimeoutException from WaitFor is
                    // the expected outcome.
                    Assert.Throws<TimeoutException>(() => platform.WaitFor("EhImageFileUploadStartProcessing", null, 5));
                    Assert.Empty(Lines(platform, "EhImageFileUploadSendUploaded"));
                    // Disposition 2 deletes files after an upload, but a failed upload leaves the
                    // file in place.
                    Assert.True(File.Exists(Path.Combine(dir, "a1.dcm")));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void RequestWithoutUploadButtonIdLeavesTheHubRunning(string program)
        {
            string dir = NewDir();
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    // A null more merges nothing, so this request has no uploadButtonId.
                    platform.Send("ImageFileUpload", Command(platform, new object[] { Filter(dir, 5) }, null));
                    // Gives the hub time to handle the first request before the second arrives.
                    System.Threading.Thread.Sleep(2000);
                    platform.Send("ImageFileUpload", Command(platform, new object[] { Filter(dir, 5) }, new { uploadButtonId = "btn-6" }));
                    // The folder is empty, so only the Message event is awaited; getting it for
                    // btn-6 shows the hub still answers after the first request.
                    Assert.Equal("btn-6", (string)platform.WaitFor("EhImageFileUploadMessage", null, 60)["uploadButtonId"]);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
