/*
 * Writes files into a ZIP-based Open Packaging package created over the caller's stream, which
 * FileMode.Create starts empty. Each added file becomes a normally compressed part, and Dispose
 * closes the package so its contents are flushed to the stream.
 */
using System;
using System.IO;
using System.IO.Packaging;


namespace X2Sdk.Communication.Utils
{
    internal class ZipArchive : IDisposable
    {
        private readonly Package package;

        public ZipArchive(Stream outStream)
        {
            package = Package.Open(outStream, FileMode.Create, FileAccess.ReadWrite);
        }

        public void AddFile(Stream fileDataStream, string contentType, Uri fileUri)
        {
            var part = package.CreatePart(fileUri, contentType, CompressionOption.Normal);
            fileDataStream.CopyTo(part.GetStream());
        }

        public void AddFile(byte[] fileData, string contentType, string filePath)
        {
            // A relative path such as "data/a.xml" becomes the part URI "/data/a.xml"; adding the
            // same path twice makes CreatePart throw.
            var packageUri = PackUriHelper.CreatePartUri(new Uri(filePath, UriKind.Relative));

            using (var inputStream = new MemoryStream(fileData))
            {
                AddFile(inputStream, contentType, packageUri);
            }
        }


        public void Dispose()
        {
            package.Close();
        }
    }
}
