/*
 * Pairs a file name with its content as Base64 text for JSON transfer.
 */
namespace AllaLix
{
    public class SerializedFile
    {
        public string filename;
        public string filedata;
    }
}
