/*
 * MIME types the Drive code compares against; the folder type falls under the Google apps prefix,
 * which is why ToEntry tests for it first.
 */
namespace Meltara.CloudMounter.Cloud.GDrive
{
	internal static class MimeType
	{
		internal const string GAPPS_PREFIX = "application/vnd.google-apps.";
		internal const string DIRECTORY = "application/vnd.google-apps.folder";
		internal const string BINARY_FILE = "application/octet-stream";
	}
}
