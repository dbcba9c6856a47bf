/*
 * Turns fault screenshots from one machine into cropped grayscale images and posts them as JSON to
 * a configured URL. addFileToQueue puts the handler and path on the shared GlobalQueue and starts
 * ProcessQueue. ProcessQueue holds a one-slot semaphore, so only one task at a time drains the
 * queue, and it calls processFile through the handler stored with each entry. processFile waits,
 * checks that the file can be opened exclusively and reads the date from the file name. It crops
 * the logo region, then looks below searchHeight for a light-yellow message box through
 * FindColorBounds, cropping that box if found or the fixed info rectangle if not. The logo crop
 * and the chosen crop are pasted onto a black canvas of the full image size, which is optionally
 * saved to the audit folder, and everything is sent by SendFileToS3.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using EquipmentHub.FaultCapture;
using System.Threading.Tasks;

namespace EquipmentHub.MachineListener
{
    public class FileCreatedHandler
    {
        private readonly int machineId;
        private readonly Rectangle logoRectangle;
        private readonly Rectangle infoRectangle;
        /// <summary>
        /// First image row that FindColorBounds scans for the message box; rows above it are never
        /// searched, and a negative value makes GetPixel throw.
        /// </summary>
        private readonly int searchHeight;
        /// <summary>
        /// Folder for saved audit PNGs. processFile saves only when this path is longer than five
        /// characters, so an empty value turns saving off while the audit image is still built and
        /// sent.
        /// </summary>
        private readonly string auditFolder;
        private readonly string amazonUrl;
        private readonly string amazonKey;
        private readonly string subFileName;
        public FileCreatedHandler(int id, int[] logoCords, int[] infoCords, int errorSearchHeight, string auditRecord, string internetURL, string internetKey, string presetFileName)
        {
            machineId = id;
            // Each coordinate array is read as X, Y, width, height; an array with fewer than four
            // elements throws IndexOutOfRangeException here.
            logoRectangle = new Rectangle(logoCords[0], logoCords[1], logoCords[2], logoCords[3]);
            infoRectangle = new Rectangle(infoCords[0], infoCords[1], infoCords[2], infoCords[3]);
            searchHeight = errorSearchHeight;
            auditFolder = auditRecord;
            amazonUrl = internetURL;
            amazonKey = internetKey;
            subFileName = presetFileName;
        }

        /// <summary>
        /// Started once for each queued file, but the semaphore lets only one caller drain at a
        /// time; a caller that waited behind another may find the queue already empty and exit at
        /// once.
        /// </summary>
        private async Task ProcessQueue()
        {
            await GlobalQueue.Semaphore.WaitAsync(); // Ensure only one task runs at a time
            
            try
            {
                // Entries from every handler share this queue, so each path is processed by the
                // handler stored beside it, not by this instance.
                while (GlobalQueue.Queue.TryDequeue(out var queued))
                {
                    // An exception from one file is logged and the loop moves to the next entry,
                    // so one bad image does not stop the queue.
                    try
                    {
                        queued.handler.processFile(queued.path);
                    }
                    catch (Exception ex)
                    {
                        SocketConsoleLog.Log("machineId: " + queued.handler.machineId.ToString(), "Failed to process fault image " + queued.path + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                // Released in finally so that a failure cannot leave the semaphore held and block
                // every later drain.
                GlobalQueue.Semaphore.Release();
            }
        }

        public void processFile(string filepath)
        {
            // Blocks the draining thread for two seconds before the exclusive-open check; no other
            // queued file is processed during this wait.
            System.Threading.Thread.Sleep(2000);
            // If the file is still locked, the method returns and this path gets no crops and no
            // upload.
            if (!IsFileReady(filepath))
                return;

            // Get date from name of file
            DateTime extractedDate = ExtractDate.GetDate(Path.GetFileName(filepath));

            // Convert the DateTime object to a string format
            string dateString = extractedDate.ToString("yyyy-MM-dd HH:mm:ss");
            //crop logo
            string logoCrop =  GetCropByGivenCordinates(filepath, logoRectangle);
            //run code to see if error and corp accordingly
            string errorCrop = "";
            string infoCrop = "";
            string auditCrop = "";
            Rectangle auditRectangle;

            // If the image cannot be read, GetImageSize returns a fixed 3800 by 1100 size, and
            // that size then sets the search width and the canvas size.
            Rectangle imageSize = GetImageSize(filepath);
            SocketConsoleLog.Log("machineId: " + machineId.ToString(), filepath + " image Size: " + imageSize.ToString());
            // Null means no box of the target colour was found below searchHeight, and the fixed
            // info rectangle is used instead.
            Rectangle? errorCoords = GetErrorMessageCoordinates(filepath, imageSize.Width);
            
            if (errorCoords.HasValue)
            {
                errorCrop = GetCropByGivenCordinates(filepath, errorCoords.Value);
                // Exactly one of errorCrop and infoCrop is filled; the other stays empty and is
                // sent as an empty string.
                auditCrop = errorCrop;
                auditRectangle = errorCoords.Value;
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), "ErrorCrop: " + errorCoords.Value.ToString());
            }
            else
            {
                infoCrop = GetCropByGivenCordinates(filepath, infoRectangle);
                auditCrop = infoCrop;
                auditRectangle = infoRectangle;
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), "InfoCrop: " + infoRectangle.ToString());
            }
            SocketConsoleLog.Log("machineId: " + machineId.ToString(), "Cropping finished");
            string fileName = Path.GetFileName(filepath);
            string auditImage = "";
            // auditCrop holds the Base64 text of a PNG, so any successful crop passes this check;
            // the check keeps an empty string away from Base64ToImage.
            if (auditCrop.Length > 5)
            {
                // If building fails, the method returns null, and string concatenation turns that
                // null into an empty base64Results value in the payload. The upload that follows
                // runs synchronously on this thread, and its bool result is discarded.
                auditImage = CreateImageWithInjectedImages(machineId, imageSize, logoCrop, logoRectangle, auditCrop, auditRectangle, auditFolder.Length > 5, Path.Combine(auditFolder, fileName));
            }

            //send data to cloud
            _ = SendFileToS3(dateString, fileName, logoCrop, errorCrop, infoCrop, auditImage);
        }

        /// <summary>
        /// Each call queues one entry and starts one background drain task; no cropping or upload
        /// happens on the calling thread.
        /// </summary>
        public void addFileToQueue(string filepath)
        {
            GlobalQueue.Queue.Enqueue((this, filepath));

            SocketConsoleLog.Log("machineId: " + machineId.ToString(), ("File created: " + filepath + " added to queue."));
            // The task is not awaited; exceptions from each file are caught inside ProcessQueue.
            _ = Task.Run(() => ProcessQueue());
        }

        private System.Drawing.Rectangle GetImageSize(string imagePath)
        {
            try
            {
                // The whole image is decoded just to read its size and is disposed at once.
                using (Image img = Image.FromFile(imagePath))
                {
                    return new System.Drawing.Rectangle(0, 0, img.Width, img.Height);
                }
            }
            catch (Exception ex)
            {
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), "An error occurred when getting size of image: " + ex.Message);
                return new System.Drawing.Rectangle(0, 0, 3800, 1100);
            }
        }

        /// <summary>
        /// Loads the image, copies the given rectangle into a new bitmap of that rectangle's size,
        /// converts the copy to grey and returns the PNG bytes as Base64. Parts of the rectangle
        /// outside the source stay transparent. A zero width or height makes the Bitmap constructor
        /// throw, and every exception goes to the caller because there is no catch.
        /// </summary>
        private string GetCropByGivenCordinates(string imagePath, Rectangle rectangle)
        {
            Image img = null;
            System.Drawing.Bitmap croppedImg = null;
            MemoryStream ms = null;

            try
            {
                using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                {
                    img = Image.FromStream(fs);
                    Rectangle cropRect = new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                    croppedImg = new System.Drawing.Bitmap(cropRect.Width, cropRect.Height);

                    using (Graphics g = Graphics.FromImage(croppedImg))
                    {
                        // Copies at 1:1 scale. For example, a rectangle at (100, 50) of size
                        // 200×40 takes source pixels x 100–299 and y 50–89 into the new bitmap's
                        // origin.
                        g.DrawImage(img, new Rectangle(0, 0, croppedImg.Width, croppedImg.Height), cropRect, GraphicsUnit.Pixel);
                    }

                    // Convert to grayscale
                    System.Drawing.Bitmap grayscaleImg = ConvertToGrayscale(croppedImg);

                    ms = new MemoryStream();
                    grayscaleImg.Save(ms, ImageFormat.Png);

                    // Returned inside the using block; the finally below still runs and disposes
                    // img, croppedImg and ms.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            finally
            {
                if (img != null)
                {
                    img.Dispose();
                }

                if (croppedImg != null)
                {
                    croppedImg.Dispose();
                }

                if (ms != null)
                {
                    ms.Dispose();
                }

                // Runs on every call, on success or failure, forcing a full collection and waiting
                // for finalizers before the method returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Returns a new bitmap of the same size; the caller owns both the original and the result.
        /// </summary>
        private static System.Drawing.Bitmap ConvertToGrayscale(System.Drawing.Bitmap original)
        {
            System.Drawing.Bitmap grayscale = new System.Drawing.Bitmap(original.Width, original.Height);
            using (Graphics g = Graphics.FromImage(grayscale))
            {
                // Each row gives one input channel's weight in all three outputs, so every output
                // channel equals 0.3R + 0.59G + 0.11B and alpha passes through. Pure red (255, 0,
                // 0) becomes about 76 on each channel.
                ColorMatrix colorMatrix = new ColorMatrix(
                    new float[][]
                    {
                        new float[] {0.3f, 0.3f, 0.3f, 0, 0},
                        new float[] {0.59f, 0.59f, 0.59f, 0, 0},
                        new float[] {0.11f, 0.11f, 0.11f, 0, 0},
                        new float[] {0, 0, 0, 1, 0},
                        new float[] {0, 0, 0, 0, 1}
                    });

                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(colorMatrix);
                    g.DrawImage(original, new System.Drawing.Rectangle(0, 0, original.Width, original.Height),
                        0, 0, original.Width, original.Height,
                        GraphicsUnit.Pixel, attributes);
                }
            }
            return grayscale;
        }

        /// <summary>
        /// Draws two Base64 images onto a black canvas of imageSize, each at the X and Y of its
        /// rectangle and at its own size, so everything outside the logo and the chosen crop is
        /// black. Returns the canvas as Base64 PNG, or logs the error and returns null on any
        /// failure.
        /// </summary>
        private static string CreateImageWithInjectedImages(int machineId, Rectangle imageSize, string base64One, Rectangle cordsOne, string base64Two, Rectangle cordsTwo, bool saveImage, string filePath)
        {
            try
            {
                using (var bitmap = new System.Drawing.Bitmap(imageSize.Width, imageSize.Height))
                {
                    //fill with black
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(System.Drawing.Color.Black);
                    }

                    Image imageOne = Base64ToImage(base64One);
                    Image imageTwo = Base64ToImage(base64Two);

                    var pointOne = new System.Drawing.Point(cordsOne.X, cordsOne.Y);
                    var pointTwo = new System.Drawing.Point(cordsTwo.X, cordsTwo.Y);

                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.DrawImage(imageOne, pointOne);
                        g.DrawImage(imageTwo, pointTwo);
                    }

                    if (saveImage)
                    {
                        // The file is written before the Base64 conversion, so a failed save skips
                        // the return and yields null.
                        bitmap.Save(filePath, ImageFormat.Png);
                    }

                    imageOne.Dispose();
                    imageTwo.Dispose();

                    return Convert.ToBase64String(ImageToByteArray(bitmap));
                }
            }
            catch (Exception ex)
            {
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), ex.ToString());
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), "Unable to create audit image");
                return null;
            }
        }

        private static Image Base64ToImage(string base64String)
        {
            byte[] bytes = Convert.FromBase64String(base64String);
            // GDI+ reads from the stream for the image's whole lifetime, so it stays open.
            var stream = new MemoryStream(bytes);
            return Image.FromStream(stream);
        }

        /// <summary>
        /// Opens the file with FileShare.None and closes it at once. Only IOException is caught, so
        /// other failures, such as denied access, propagate to the queue loop.
        /// </summary>
        private bool IsFileReady(string filePath)
        {
            try
            {
                // Attempt to open the file with exclusive access
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // If we can open it, it's ready to be processed
                    return true;
                }
            }
            catch (IOException ex)
            {
                // File is still being written
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), ex.Message);
                return false;
            }
        }


        //helpful link https://stackoverflow.com/questions/45772790/scanning-a-screenshot-and-finding-the-rectangle-boundaries-containing-a-given-c
        private Rectangle? GetErrorMessageCoordinates(string imagePath, int imageWidth)
        {

            // The Bitmap keeps the file open until this block disposes it.
            using (Bitmap bitmap = new Bitmap(imagePath))
            {
                // Specify the target color light Yellow color  RGB 255 255 225
                Color targetColor = Color.FromArgb(255, 255, 225);
                //Start From Search Hight defined in settings.json
                //if no boundaries dark blue top right corner of image is found to mark end of message boundary
                Color rightBoundaryColor = Color.FromArgb(176, 176, 196);
                // Scans from searchHeight to the bottom, across every column except the rightmost
                // 100 of imageWidth.
                Rectangle boundaries = FindColorBounds(bitmap, targetColor, rightBoundaryColor, searchHeight, imageWidth);
                // Rectangle.Empty is the not-found signal from FindColorBounds.
                if (boundaries != Rectangle.Empty)
                {
                    return boundaries;
                }
            }
            return null;
        }

        // Used to find boundaries of error message in image of qcv error
        public static Rectangle FindColorBounds(Bitmap image, Color targetColor, Color rightBoundaryColor, int minYCoordinate, int imageWidth)
        {
            //begin at minYCoordinate
            int searchWidth = imageWidth - 100;
            // minX starts at the widest scanned column and maxX at 0, so the first accepted pixel
            // sets both.
            int minX = searchWidth;
            int maxX = 0;
            int minY = image.Height;
            int maxY = 0;
            bool found = false;


            //first step find boundary of qc info
            int y;
            // Reads every pixel from minYCoordinate to the bottom and from x 0 to searchWidth − 1
            // with GetPixel, plus up to eight neighbours for each colour match.
            for (y = minYCoordinate; y < image.Height; y++) // top to bottom
            {
                for (int x = 0; x < searchWidth; x++) // left to right
                {
                    var pixelColor = image.GetPixel(x, y); // Get the individual pixel color at (x, y)
                    // A matching pixel counts only if at least three of its eight neighbours also
                    // match, which drops isolated specks.
                    if (IsColorMatch(pixelColor, targetColor))
                    {
                        // Count the matching neighbors
                        int matchingNeighbors = CountMatchingNeighbors(image, x, y, targetColor);

                        // If there are fewer than 3 matching neighbors, exclude the pixel
                        if (matchingNeighbors < 3)
                            continue;
                        //matched qc text boundary
                        found = true;
                        // The box grows over every accepted pixel in the scanned area, not over
                        // just one connected region.
                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        if (x > maxX) maxX = x;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            //no matched colors were found
            if (!found)
                return Rectangle.Empty;

            // second step find the right boundary for qc info
            for (y = minY; y <= maxY; y++) // top to bottom
            {
                // In each row of the box, scans leftward from the current maxX past
                // target-coloured pixels. The first pixel matching rightBoundaryColor moves maxX
                // to just left of it. Because maxX only shrinks, later rows start from the new
                // edge. Example: with a box spanning x 100–900, a boundary pixel at x 850 sets
                // maxX to 849, giving a width of 750.
                for (int x = maxX; x >= minX; x--) // right to left
                {
                    var pixelColor = image.GetPixel(x, y); // Get the individual pixel color at (x, y)
                    if (IsColorMatch(pixelColor, targetColor) == true) continue;
                    if (IsColorMatch(pixelColor, rightBoundaryColor) == false) continue;

                    maxX = x - 1;
                    break;
                }
            }

            //Return the bounds found
            return new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        // Check color matching with tolerance
        private static bool IsColorMatch(Color pixelColor, Color targetColor)
        {
            // The tolerance is inclusive per channel, and alpha is ignored. (250, 248, 230)
            // against (255, 255, 225) differs by 5, 7 and 5, so it matches.
            int tolerance = 10; // Allows for color variations
            return Math.Abs(pixelColor.R - targetColor.R) <= tolerance &&
                   Math.Abs(pixelColor.G - targetColor.G) <= tolerance &&
                   Math.Abs(pixelColor.B - targetColor.B) <= tolerance;
        }

        // Count the number of matching neighbors
        private static readonly (int, int)[] Neighbors = {
            (-1, -1), (-1, 0), (-1, 1),
            (0, -1),          (0, 1),
            (1, -1), (1, 0), (1, 1)
        };

        /// <summary>
        /// Neighbours outside the bitmap are skipped, so a corner pixel can score at most 3 and an
        /// edge pixel at most 5.
        /// </summary>
        private static int CountMatchingNeighbors(Bitmap image, int x, int y, Color targetColor)
        {
            int count = 0;
            foreach (var (dx, dy) in Neighbors)
            {
                int nx = x + dx;
                int ny = y + dy;
                if (nx >= 0 && ny >= 0 && nx < image.Width && ny < image.Height)
                {
                    var neighborColor = image.GetPixel(nx, ny);
                    if (IsColorMatch(neighborColor, targetColor))
                    {
                        count++;
                    }
                }
            }
            return count;
        }




        /// <summary>
        /// Posts a hand-built JSON object with the machine id, file name, date and Base64 images to
        /// amazonUrl, passing amazonKey as the raw Authorization header value. Returns true once a
        /// response body has been read, and false after logging any exception.
        /// </summary>
        public bool SendFileToS3(string dateString, string fileName, string logoCrop, string errorMessage, string infoCrop, string base64Results)
        {
            try
            {
                string uploadUrl = string.Format(amazonUrl);

                WebRequest request = WebRequest.Create(uploadUrl);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Add the Authorization header
                request.Headers.Add("Authorization", amazonKey);

                string jsonPayload =
                    "{" +
                        "\"machine\": \"" + machineId.ToString() + "\"," +
                        "\"name\":\"" + fileName + "\"," +
                        "\"date\":\"" + dateString + "\"," +
                        "\"date\":\"" + dateString + "\"," +
                        "\"base64Results\":\"" + base64Results + "\"," +
                        "\"logoCrop\":\"" + logoCrop + "\"," +
                        "\"logoCrop\":\"" + logoCrop + "\"," +
                        "\"errorMessage\":\"" + errorMessage + "\"," +
                        "\"infoCrop\":\"" + infoCrop + "\"" +
                    "}";


                // Write the JSON payload to the request stream
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(jsonPayload);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // GetResponse throws WebException for non-success status codes; the handler below
                // logs it together with the response body.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    string responseText = streamReader.ReadToEnd();
                    SocketConsoleLog.Log("machineId: " + machineId.ToString(), "Data has been sent to cloud. Status: " + response.StatusCode.ToString());
                }
                return true;
            }
            catch (WebException ex)
            {

                // Handle HTTP errors
                using (var stream = ex.Response?.GetResponseStream())
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            string errorResponse = reader.ReadToEnd();
                            SocketConsoleLog.Log("machineId: " + machineId.ToString(), "WebException occurred: " + ex.Message + ", Response: " + errorResponse);
                        }
                    }
                    else
                    {
                        SocketConsoleLog.Log("machineId: " + machineId.ToString(), "WebException occurred: " + ex.Message);
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Handle general exceptions
                SocketConsoleLog.Log("machineId: " + machineId.ToString(), "An error occurred: " + ex.Message);
                return false;
            }
        }

        // convert image to byte array
        private static byte[] ImageToByteArray(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
