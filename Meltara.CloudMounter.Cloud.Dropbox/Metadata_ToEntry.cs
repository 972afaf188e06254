using Dropbox.Api.Files;

namespace Meltara.CloudMounter.Cloud.Dropbox
{
  /// <summary>
  /// Maps Dropbox metadata to entries, whose ids are the Dropbox paths.
  /// </summary>
  internal static class Metadata_ToEntry
  {
    internal static Directory ToDirectory(this FolderMetadata meta)
      => new Directory(meta.PathDisplay, meta.Name);

    internal static File ToFile(this FileMetadata meta)
      => new DropboxFile(meta.PathDisplay, meta.Name, (long)meta.Size) { Modified = meta.ServerModified };

    /// <summary>
    /// Null for metadata that is neither a file nor a folder, such as that of a deleted entry.
    /// </summary>
    internal static Entry ToEntry(this Metadata meta)
      => meta is FileMetadata file ? file.ToFile() : meta is FolderMetadata folder ? folder.ToDirectory() : (Entry)null;
  }
}
