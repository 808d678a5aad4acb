/*
 * String keys for the file name, cloud path and timestamp fields of a shared-file record.
 */
namespace Prirarix.Runtime.FileSharing
{
    public static class FileSharingKeys
    {
        public const string FILE_NAME = "fileName";
        public const string CLOUD_FILE_PATH = "cloudFilePath";
        public const string TIMESTAMP = "timestamp";
    }
}
