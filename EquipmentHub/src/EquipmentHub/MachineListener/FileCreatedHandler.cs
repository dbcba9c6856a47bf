/*
 * Turns fault screenshots written by a machine into cropped images and posts them to a web
 * endpoint. addFileToQueue puts each file on the static GlobalQueue shared by all handlers and
 * starts a ProcessQueue drain, which runs under GlobalQueue's semaphore. processFile waits for the
 * file to be free, crops the logo, then finds a pale-yellow message box by pixel colour below
 * searchHeight, falling back to the fixed info region. Each crop becomes a grayscale base64 PNG;
 * both are composed onto a black canvas and sent as JSON. Locked files are re-queued until
 * MaxFileAttempts tries.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EquipmentHub.FaultCapture;
using System.Net.Http;

using System.Data.OleDb;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace EquipmentHub.MachineListener
{
    /// <summary>
    /// Each instance holds one machine's crop layout and endpoint settings. Queue items carry their
    /// handler, so files from several machines share one queue but are processed with their own
    /// settings.
    /// </summary>
    public class FileCreatedHandler
    {
        // All handlers share one static queue (GlobalQueue), drained in FIFO order.
        private int machineId;
        /// <summary>
        /// The rectangle is built from logoCords in the order X, Y, Width, Height; the same order
        /// applies to infoRectangle.
        /// </summary>
        private Rectangle logoRectangle;
        private Rectangle infoRectangle;
        /// <summary>
        /// First pixel row that FindColorBounds scans for the message box colour; rows above it are
        /// never searched.
        /// </summary>
        private int searchHeight;
        /// <summary>
        /// Audit copies are saved only when this path is longer than five characters; otherwise
        /// only the cloud send happens.
        /// </summary>
        private string auditFolder;
        private string amazonUrl;
        private string amazonKey;
        private string subFileName;
        /// <summary>
        /// Used with _attempts: a file whose processFile returns false this many times in a row is
        /// dropped.
        /// </summary>
        private const int MaxFileAttempts = 5;

        // Bounds how many consecutive times we try to process a given file (e.g. still being
        // written by the device). After this many attempts we give up on that file instead
        // of re-queueing it forever while holding up the rest of the queue.
        private static readonly ConcurrentDictionary<string, int> _attempts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// logoCords and infoCords must each hold at least four values, read as X, Y, Width,
        /// Height; a shorter array throws IndexOutOfRangeException here.
        /// </summary>
        public FileCreatedHandler(int id, int[] logoCords, int[] infoCords, int errorSearchHeight, string auditRecord, string internetURL, string internetKey, string presetFileName)
        {
            this.machineId = id;
            this.logoRectangle = new Rectangle(logoCords[0], logoCords[1], logoCords[2], logoCords[3]);
            this.infoRectangle = new Rectangle(infoCords[0], infoCords[1], infoCords[2], infoCords[3]);
            this.searchHeight = errorSearchHeight;
            this.auditFolder = auditRecord;
            this.amazonUrl = internetURL;
            this.amazonKey = internetKey;
            this.subFileName = presetFileName;
        }

        /// <summary>
        /// Every call waits for the semaphore, then drains the whole queue. Since addFileToQueue
        /// starts one drain per file, later drains often find the queue already empty. A re-queued
        /// item goes to the back, so the same drain reaches it again after the others. With nothing
        /// else queued, a locked file is retried at once, with only processFile's two-second pause
        /// between tries, about ten seconds over five tries.
        /// </summary>
        private async Task ProcessQueue()
        {
            await GlobalQueue.Semaphore.WaitAsync();
            try
            {
                while (GlobalQueue.Queue.TryDequeue(out var queued))
                {
                    // The handler stored with the item is used, not this instance, so crop regions
                    // and endpoint settings match the machine that queued the file.
                    var (handler, filePath) = queued;
                    try
                    {
                        if (handler.processFile(filePath))
                        {
                            // true covers every outcome except a locked file, including a failed
                            // send, so the attempt count is dropped.
                            _attempts.TryRemove(filePath, out _); // success or permanent failure, don't retry
                        }
                        else
                        {
                            // The first failure stores 1 and later ones add 1. With
                            // MaxFileAttempts at 5, tries 1 to 4 re-queue the item and the fifth
                            // failure drops it, so processFile runs at most five times for a path.
                            var tries = _attempts.AddOrUpdate(filePath, 1, (k, v) => v + 1);
                            if (tries < MaxFileAttempts)
                            {
                                GlobalQueue.Queue.Enqueue(queued); // still locked by the device, try again later
                            }
                            else
                            {
                                _attempts.TryRemove(filePath, out _);
                                SocketConsoleLog.Log("machineId: " + handler.machineId, "Gave up on fault image after " + MaxFileAttempts + " attempts, file stayed locked: " + filePath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from processFile, such as an invalid crop rectangle, ends
                        // work on that file without a retry.
                        _attempts.TryRemove(filePath, out _);
                        SocketConsoleLog.Log("machineId: " + handler.machineId, "Failed to process fault image " + filePath + ": " + ex.Message);
                    }
                }
            }
            finally // IOException/ArgumentException/whatever else: always hand the slot back
            {
                GlobalQueue.Semaphore.Release();
            }
        }

        /// <summary>
        /// Returns false only when IsFileReady fails. Exceptions from cropping or reading the image
        /// propagate to ProcessQueue, and a failed send still returns true.
        /// </summary>
        public bool processFile(string filepath)
        {
            // This blocks the draining thread for two seconds before every attempt, retries
            // included.
            System.Threading.Thread.Sleep(2000);

            if (!IsFileReady(filepath))
                return false; // still being written / locked; ProcessQueue retries this one later

            // The date is taken from the file name only; a name without the pattern gets
            // ExtractDate's fallback date.
            DateTime baseFaultDate = ExtractDate.GetDate(Path.GetFileName(filepath));
            var baseFault = baseFaultDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            var logoCrop = GetCropByGivenCordinates(filepath, this.logoRectangle);
            var errorCrop = "";
            var infoCrop = "";
            var base64Results = "";
            Rectangle msgRectangle;
            // If the image cannot be read, this returns a fixed 3800 by 1100 rectangle rather than
            // throwing.
            Rectangle imageSizeHW = GetImageSize(filepath);


            SocketConsoleLog.Log("machineId: " + this.machineId, filepath + " image Size: " + imageSizeHW.ToString());
            // The image width is passed so FindColorBounds can leave out the rightmost 100
            // columns.
            Rectangle? errorRectangle = GetErrorMessageCoordinates(filepath, imageSizeHW.Width);
            if (errorRectangle.HasValue)
            {
                errorCrop = GetCropByGivenCordinates(filepath, errorRectangle.Value);
                base64Results = errorCrop;
                msgRectangle = errorRectangle.Value;
                SocketConsoleLog.Log("machineId: " + this.machineId, "ErrorCrop: " + errorRectangle.Value.ToString());
            }
            else
            {
                infoCrop = GetCropByGivenCordinates(filepath, this.infoRectangle);
                base64Results = infoCrop;
                msgRectangle = this.infoRectangle;
                SocketConsoleLog.Log("machineId: " + this.machineId, "InfoCrop: " + this.infoRectangle.ToString());
            }
            SocketConsoleLog.Log("machineId: " + this.machineId, "Cropping finished");
            var fileName = Path.GetFileName(filepath);
            var base64Image = "";
            // The composite is built only when the chosen crop's base64 text is longer than five
            // characters; otherwise base64Image stays empty.
            if (base64Results.Length > 5) 
            {
                // The composite keeps the original size but shows only the logo and message crops
                // at their source positions on black. It is saved under the source file name in
                // the audit folder when that path is long enough.
                base64Image = CreateImageWithInjectedImages(machineId, imageSizeHW, logoCrop, this.logoRectangle, base64Results, msgRectangle, this.auditFolder.Length > 5, Path.Combine(this.auditFolder, fileName));
            }
            // Only one of errorCrop and infoCrop is filled, depending on which branch ran; the
            // other is sent as an empty string.
            var sendFileResponse = SendFileToS3(baseFault, fileName, logoCrop, errorCrop, infoCrop, base64Image);
            if (!sendFileResponse)
            {
                // Image was processed/cropped fine but couldn't be delivered to the cloud;
                // retrying won't fix it, so we keep it out of the disk-retry loop and just log it.
                SocketConsoleLog.Log("machineId: " + this.machineId, "Fault image was processed but could not be sent: " + filepath);
            }

            // Returning false only for transient states (file in use) tells ProcessQueue to retry later.
            return true;
        }

        /// <summary>
        /// Entry point for new files: it enqueues and returns at once, leaving the work to the
        /// background drain.
        /// </summary>
        public void addFileToQueue(string filepath)
        {
            GlobalQueue.Queue.Enqueue((this, filepath));
            SocketConsoleLog.Log("machineId: " + this.machineId, "File created: " + filepath + " added to queue.");

            // Drain without awaiting (fire-and-forget) so the caller is not blocked by a long drain.
            Task.Run(() => ProcessQueue());
        }

        /// <summary>
        /// Loads the whole image just to read its width and height, which go into a rectangle at
        /// origin 0,0.
        /// </summary>
        private Rectangle GetImageSize(string imagePath)
        {
            try
            {
                using (var image = Image.FromFile(imagePath))
                {
                    return new Rectangle(0, 0, image.Width, image.Height);
                }
            }
            catch (Exception e)
            {
                SocketConsoleLog.Log("machineId: " + this.machineId, "An error occurred when getting size of image: " + e.Message);
                return new Rectangle(0, 0, 3800, 1100); //default size
            }
        }

        /// <summary>
        /// The source region is copied into a new bitmap of the rectangle's size, converted to
        /// grayscale and encoded as a PNG in base64. A zero width or height makes the Bitmap
        /// constructor throw, and that exception reaches ProcessQueue.
        /// </summary>
        private string GetCropByGivenCordinates(string imagePath, Rectangle rectangle)
        {
            Image image = null;
            Bitmap bitmapImage = null;
            MemoryStream ms = null;

            try
            {
                using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                {
                    image = Image.FromStream(fs);

                    // Define the crop region
                    Rectangle cropArea = new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

                    // Copy the crop area, then convert it to grayscale
                    bitmapImage = new Bitmap(cropArea.Width, cropArea.Height);
                    Bitmap croppedGrayscaleImage;
                    using (Graphics g = Graphics.FromImage(bitmapImage))
                    {
                        g.DrawImage(image, new Rectangle(0, 0, bitmapImage.Width, bitmapImage.Height), cropArea, GraphicsUnit.Pixel);
                    }

                    croppedGrayscaleImage = ConvertToGrayscale(bitmapImage);

                    // Save cropped image to memory stream
                    ms = new MemoryStream();
                    croppedGrayscaleImage.Save(ms, ImageFormat.Png);
                    byte[] imageBytes = ms.ToArray();

                    return Convert.ToBase64String(imageBytes);               
                }
            }
            finally
            {
                // Cleanup resources to prevent locking
                image?.Dispose();
                bitmapImage?.Dispose();
                ms?.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Each output channel becomes 0.3R + 0.59G + 0.11B, the weights summing to 1, and alpha is
        /// kept. For example, the message box colour (255,255,225) gives 76.5 + 150.45 + 24.75,
        /// about 251.7, so it stays near white.
        /// </summary>
        private static Bitmap ConvertToGrayscale(Bitmap original)
        {
            Bitmap grayscaleBitmap = new Bitmap(original.Width, original.Height);
            using (Graphics g = Graphics.FromImage(grayscaleBitmap))
            {
                // Convert to grayscale
                ColorMatrix colorMatrix = new ColorMatrix(new[]
                {
            new[] { 0.3f, 0.3f, 0.3f, 0, 0 },
            new[] { 0.59f, 0.59f, 0.59f, 0, 0 },
            new[] { 0.11f, 0.11f, 0.11f, 0, 0 },
            new[] { 0, 0, 0, 1f, 0 },
            new[] { 0, 0, 0, 0, 1f }
        });

                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(colorMatrix);
                    g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            return grayscaleBitmap;
        }

        /// <summary>
        /// base64One is drawn at cordsOne's corner and base64Two at cordsTwo's, each at its own
        /// size. The result is returned as a base64 PNG; any exception is logged and null is
        /// returned, which string concatenation later turns into empty text.
        /// </summary>
        private static string CreateImageWithInjectedImages(int machineId, Rectangle imageSize, string base64One, Rectangle cordsOne, string base64Two, Rectangle cordsTwo, Boolean saveImage, string filePath)
        {
            try
            {
                // Create a new blank image
                using (var newImage = new Bitmap(imageSize.Width, imageSize.Height))
                {
                    using (var g = Graphics.FromImage(newImage))
                    {
                        // The Graphics used to clear the canvas is disposed before the second one
                        // draws the crops.
                        g.Clear(Color.Black); // Black background
                    }

                    // Convert Base64 to Images
                    Image imgOne = Base64ToImage(base64One);
                    Image imgTwo = Base64ToImage(base64Two);

                    // Define the placement positions
                    Point pointOne = new Point(cordsOne.X, cordsOne.Y);
                    Point pointTwo = new Point(cordsTwo.X, cordsTwo.Y);

                    // Draw the images onto the new blank image
                    using (var g = Graphics.FromImage(newImage))
                    {
                        g.DrawImage(imgOne, pointOne);
                        g.DrawImage(imgTwo, pointTwo);
                    }

                    // Save the result image if specified
                    if (saveImage)
                    {
                        newImage.Save(filePath, ImageFormat.Png);
                    }

                    imgOne.Dispose();
                    imgTwo.Dispose();
                    return Convert.ToBase64String(ImageToByteArray(newImage));
                }
            }
            catch (Exception e)
            {
                SocketConsoleLog.Log("machineId: " + machineId, e.ToString());
                SocketConsoleLog.Log("machineId: " + machineId, "Unable to create audit image");
                return null;
            }
        }


        // Convert Base64 string to an Image
        private static Image Base64ToImage(string base64String)
        {
            // GDI+ reads from the stream for the image's whole lifetime, so the stream is left
            // open; it holds only the decoded bytes.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes);
            return Image.FromStream(ms);
        }

        /// <summary>
        /// Opening with FileShare.None fails while any other handle is open on the file.
        /// FileNotFoundException is an IOException, so a deleted file also returns false and is
        /// retried. Other exceptions, such as UnauthorizedAccessException, go to ProcessQueue.
        /// </summary>
        private bool IsFileReady(string filePath)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // File is available for reading
                    return true;
                }
            }
            catch (IOException ex)
            {
                // File is not available (locked)
                SocketConsoleLog.Log("machineId: " + machineId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when FindColorBounds finds no qualifying pixel, and processFile then uses
        /// the fixed info region.
        /// </summary>
        private Rectangle? GetErrorMessageCoordinates(string imagePath, int imageWidth)
        {
            using (Bitmap bitmap = new Bitmap(imagePath))
            {
                Color targetColor = Color.FromArgb(255, 255, 225); // #FFFFE1
                Color rightBoundaryColor = Color.FromArgb(176, 176, 196);
                var rectangle = FindColorBounds(bitmap, targetColor, rightBoundaryColor, searchHeight, imageWidth);
                if (rectangle != Rectangle.Empty)
                {
                    return rectangle;
                }
            }
            return null;
        }


        /// <summary>
        /// Rows from minYCoordinate to the bottom are scanned, but only columns 0 to
        /// imageWidth-101. A pixel counts when it is within 10 per channel of targetColor and at
        /// least 3 of its 8 neighbours match too. The bounding box of all such pixels is then
        /// narrowed on the right. Each row is walked leftwards from the current maxX, and at the
        /// first boundary-coloured pixel maxX becomes that x minus 1. Because later rows start from
        /// the new maxX, the box ends before the leftmost boundary found.
        /// </summary>
        public static Rectangle FindColorBounds(Bitmap image, Color targetColor, Color rightBoundaryColor, int minYCoordinate, int imageWidth)
        {
            // minX starts at the scan limit, and maxX starts at 0, so the first qualifying pixel
            // sets both.
            int minX = imageWidth - 100, maxX = 0;  // Initialize minX to the right edge of the image minus 100 and maxX to 0
            int minY = image.Height, maxY = 0; // Initialize minY to the bottom edge and maxY to 0;
            bool colorFound = false;

            // Start processing from the given minYCoordinate
            for (int y = minYCoordinate; y < image.Height; y++)
            {
                for (int x = 0; x < imageWidth - 100; x++)
                {
                    Color pixelColor = image.GetPixel(x, y);
                    if (IsColorMatch(pixelColor, targetColor))
                    {
                        // Count the neighbors that also match the target color
                        int matchingNeighbors = CountMatchingNeighbors(image, x, y, targetColor);

                        // Ignore isolated pixels (at least three matching neighbors required)
                        if (matchingNeighbors >= 3)
                        {
                            colorFound = true;

                            // Update bounds
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                            if (x > maxX) maxX = x;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
            }

            if (!colorFound)
                return Rectangle.Empty; // No pixels matched

            // Now handle the right boundary: move inside until the boundary color is found
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = maxX; x >= minX; x--)
                {
                    Color pixelColor = image.GetPixel(x, y);
                    // The pixel must match the boundary colour and not the target colour; the
                    // first such pixel from the right ends the search in that row.
                    if (!IsColorMatch(pixelColor, targetColor) && IsColorMatch(pixelColor, rightBoundaryColor))
                    {
                        // Adjust maxX to the last pixel before the boundary color
                        maxX = x - 1;
                        break;
                    }
                }
            }

            // Return as a rectangle
            return new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Alpha is ignored and each RGB channel may differ by up to 10. For example, (250,250,230)
        /// matches (255,255,225) because every difference is 5.
        /// </summary>
        private static bool IsColorMatch(Color pixelColor, Color targetColor)
        {
            int tolerance = 10;
            return  Math.Abs(pixelColor.R - targetColor.R) <= tolerance && 
                    Math.Abs(pixelColor.G - targetColor.G) <= tolerance && 
                    Math.Abs(pixelColor.B - targetColor.B) <= tolerance;
        }

        // Method to check the number of matching neighbors
        private static readonly (int dx, int dy)[] Neighbors = { (-1, -1), (-1, 0), (-1, 1), (0, -1), (0, 1), (1, -1), (1, 0), (1, 1) };
        /// <summary>
        /// Neighbours outside the image are skipped, so a corner pixel has only 3 candidates and
        /// needs all of them to match to reach the threshold of 3.
        /// </summary>
        private static int CountMatchingNeighbors(Bitmap image, int x, int y, Color targetColor)
        {
            int matchingNeighbors = 0;

            // Check all 8 neighbors
            foreach (var (dx, dy) in Neighbors)
            {
                int neighborX = x + dx;
                int neighborY = y + dy;

                // Ensure the neighbor is within image bounds
                if (neighborX >= 0 && neighborY >= 0 && neighborX < image.Width && neighborY < image.Height)
                {
                    Color neighborColor = image.GetPixel(neighborX, neighborY);
                    if (IsColorMatch(neighborColor, targetColor))
                    {
                        matchingNeighbors++;
                    }
                }
            }

            return matchingNeighbors;
        }


        /// <summary>
        /// Builds the JSON body by string concatenation and posts it with the configured key as the
        /// Authorization header. Returns true only after a response has been read; any exception is
        /// logged and gives false.
        /// </summary>
        public bool SendFileToS3(string dateString, string fileName, string logoCrop, string errorMessage, string infoCrop, string base64Results)
        {
            try
            {
                var apiUrl = (string.Format(this.amazonUrl));
                var request = (HttpWebRequest)WebRequest.Create(apiUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", this.amazonKey);
                // Create the data to be sent
                var data = "{" +
                            "\"machine\": \"" + this.machineId + "\"," +
                            "\"name\":\"" + fileName + "\"," +
                            "\"date\":\"" + dateString + "\"," +
                            "\"date\":\"" + dateString + "\"," +
                            "\"base64Results\":\"" + base64Results + "\"," +
                            "\"logoCrop\":\"" + logoCrop + "\"," +
                            "\"logoCrop\":\"" + logoCrop + "\"," +
                            "\"errorMessage\":\"" + errorMessage + "\"," +
                            "\"infoCrop\":\"" + infoCrop + "\"" +
                            "}";

                // Send file via POST
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(data);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // Get response to confirm success
                var response = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    SocketConsoleLog.Log("machineId: " + this.machineId, "Data has been sent to cloud. Status: " + response.StatusCode.ToString());
                }
                return true;
            }
            catch (WebException webEx)
            {
                // Handle WebException to capture response details
                using (var responseStream = webEx.Response?.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var reader = new System.IO.StreamReader(responseStream))
                        {
                            var errorResponse = reader.ReadToEnd();
                            SocketConsoleLog.Log("machineId: " + this.machineId, $"WebException occurred: {webEx.Message}, Response: {errorResponse}");
                        }
                    }
                    else
                    {
                        SocketConsoleLog.Log("machineId: " + this.machineId, $"WebException occurred: {webEx.Message}");
                    }
                }
                return false;
            }   
            catch (Exception ex)
            {
                SocketConsoleLog.Log("machineId: " + machineId, $"An error occurred: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Encodes the composite as PNG, the same format as the crops, before it is converted to
        /// base64.
        /// </summary>
        private static byte[] ImageToByteArray(System.Drawing.Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

    }

}
