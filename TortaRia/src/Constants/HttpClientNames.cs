/*
 * Defines two string constants used as names for HTTP clients.
 */
namespace TortaRia.Constants
{
    public class HttpClientNames
    {
        public const string FileUploadClientName = "FileUploadHttpClient";
        public const string DefaultClientName = "DefaultHttpClient";
    }
}
