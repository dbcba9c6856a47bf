using System.Net;
using System.Net.Http;

namespace AllaLix
{
    internal partial class FileUploadHandler
    {
        // Builds the one client shared by the presign POST and the S3 PUT; answers compressed
        // with gzip or deflate are unpacked.
        private static HttpClient createHttpClient()
        {
            return new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
        }
    }
}
