namespace Meltara.CloudMounter.Cloud.Dropbox
{
  internal static class Directory_MakePath
  {
    /// <summary>
    /// The Dropbox path of a child, such as "/a/b" for "b" in "/a" ("/b" in the root, whose id is "").
    /// A temporary file's name "~x.tmp" is stored as "~x.CMTemp".
    /// </summary>
    internal static string MakePath(this Directory directory, string name)
      => directory.Id + "/" + DropboxFile.FixTempFileId(name);
  }
}
