/*
 * Maps the file names seen on Dropbox to names shown on the mount. A name that starts with "~" and
 * ends with ".CMTemp" (in any case) is shown with a ".tmp" extension and marked temporary. For
 * example, "~doc.CMTemp" becomes Name("~doc", ".tmp"), while "report.txt" goes through Name.Split.
 * FixTempFileId applies the reverse mapping.
 */
using System;
using Dropbox.Api;
using Dropbox.Api.Files;

namespace Meltara.CloudMounter.Cloud.Dropbox
{
  class DropboxFile : File
  {
    public DropboxFile(string id, string name, long size)
      : this(id, ParseName(name), size) { }

    DropboxFile(string id, (Name name, bool isTemp) pair, long size)
      : base(id, pair.name, size)
    {
      isTemporary = pair.isTemp;
    }

    public override bool IsReadOnly()
    {
      return false;
    }

    #region Temporary File

    bool isTemporary = false;
    public const string EXT_tmp = ".tmp";
    public const string EXT_CMTemp = ".CMTemp";

    public static bool IsTemporary(string name, string ext)
      => name.StartsWith("~") && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Only the ".CMTemp" suffix is stripped here. Any other name is split normally and is not
    /// temporary.
    /// </summary>
    static (Name name, bool isTemp) ParseName(string name)
    {
      if (!RemoveTempExt(ref name, EXT_CMTemp))
        return (Name.Split(name), false);

      return (new Name(name, EXT_tmp), true);
    }

    static bool RemoveTempExt(ref string name, string ext)
    {
      if (IsTemporary(name, ext))
      {
        name = name.Substring(0, name.Length - ext.Length);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Example: "~a.TMP" becomes "~a.CMTemp", while "a.tmp" is left unchanged because it lacks the
    /// leading "~".
    /// </summary>
    public static string FixTempFileId(string name) 
    {
      if (!RemoveTempExt(ref name, EXT_tmp))
        return name;

      return name + EXT_CMTemp;
    }
    #endregion Temporary File
  }
}
