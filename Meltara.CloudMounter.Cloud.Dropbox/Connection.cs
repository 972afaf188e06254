using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Users;

namespace Meltara.CloudMounter.Cloud.Dropbox
{
  sealed class Connection : ICloudConnection, IAsyncCloudFileContentGetter, IAsyncCloudFileContentSetter, ICloudFileMover, IDisposable
  {
    private readonly DropboxClient dropbox;

    internal Connection(DropboxClient client, Options options)
    {
      this.Options = options;
      this.dropbox = client;
    }

    #region ICloudConnection

    public Options Options { get; }

    public BasicOptions BasicOptions => Options;
    #endregion

    #region <ICloudConnection>
    public IEnumerable<Entry> GetChildren(Directory parent)
    {
      // Yields each page lazily, so later pages are only requested as the caller keeps
      // enumerating.
      IEnumerable<IEnumerable<Metadata>> GetPages()
      {
        ListFolderResult result = Execute(dropbox.Files.ListFolderAsync(parent.Id));
        var meta = result.Entries;

        yield return meta;

        // Each continuation uses the cursor from the previous page; stopping enumeration early
        // leaves remaining pages unfetched.
        while (result.HasMore)
        {
          result = Execute(dropbox.Files.ListFolderContinueAsync(result.Cursor));

          meta = result.Entries;
          yield return meta;
        }
      }

      // Entries whose conversion yields null are dropped from the listing.
      return GetPages().SelectMany(x => x).Select(meta => meta.ToEntry()).Where(e => e != null);
    }

    public DriveInfo GetDrive()
    {
      SpaceUsage us = Execute(dropbox.Users.GetSpaceUsageAsync());
      // allocated could be null
      var info = us.Allocation;
      // Individual and team accounts report allocation differently; if neither form is present the
      // limit stays null.
      ulong? allocated = info.AsIndividual?.Value.Allocated ?? info.AsTeam?.Value.Allocated;

      // Also caches the result in the options so the stored drive space follows every query.
      return Options.UpdateDriveSpace(new DriveInfo((long)us.Used, null, (long?)allocated));
    }

    public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
    {
      using var meta = await ExecuteAsync(dropbox.Files.DownloadAsync(file.Id));
      // The download response is awaited first, then its body stream is copied into the caller's
      // stream.
      await ExecuteAsync(Stream_CopyToAsync.CopyToAsync(meta.GetContentAsStreamAsync(), content, cancellationToken));
    }

    public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
    {
      // Overwrite mode replaces existing content at the same path instead of failing or renaming.
      await ExecuteAsync(dropbox.Files.UploadAsync(file.Id, WriteMode.Overwrite.Instance, body: content));
    }

    public Directory GetRootDirectory()
    {
      // The root is addressed by an empty id and name.
      return new Directory("", "");
    }

    public Directory MakeDir(Directory parent, string name)
    {
      var folder = Execute(dropbox.Files.CreateFolderAsync(parent.MakePath(name)));
      return folder.ToDirectory();
    }

    public Entry Move(Entry source, Directory destination, string name, IEnumerable<string> uploads, IFileCache fileCache)
    {
      return Execute(dropbox.Files.MoveAsync(source.Id, destination.MakePath(name))).ToEntry();
    }

    public File NewFile(Directory parent, string name)
    {
      // Creates the file with empty content; Stream.Null supplies zero bytes.
      var pa = Execute(dropbox.Files.UploadAsync(parent.MakePath(name), body: System.IO.Stream.Null));

      return pa.ToFile();
    }

    public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
    {
      // Unlike the other calls this upload is awaited directly, without the exception filter.
      var path = await dropbox.Files.UploadAsync(parent.MakePath(name), body: content).ConfigureAwait(false);
      return path.ToFile();
    }

    public void Remove(Entry source)
    {
      Execute(dropbox.Files.DeleteAsync(source.Id));
    }

    public void Dispose()
    {
      dropbox?.Dispose();
    }

    public Entry Get(string Id)
    {
      var ent = Execute(dropbox.Files.GetMetadataAsync(Id));
      return ent.ToEntry();
    }

    #endregion

    #region Misc
    void CheckException(Exception e)
    {
    }
    /// <summary>
    /// Synchronous wrappers block on the task; Result and Wait wrap failures in AggregateException.
    /// </summary>
    private T Execute<T>(Task<T> t) => Task_FilterException.FilterException(t, CheckException).Result;
    private void Execute(Task t) => Task_FilterException.FilterException(t, CheckException).Wait();
    /// <summary>
    /// ConfigureAwait(false) keeps continuations off the caller's synchronization context.
    /// </summary>
    private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<T> ExecuteAsync<T>(Task<T> t) => Task_FilterException.FilterException(t, CheckException).ConfigureAwait(false);
    private System.Runtime.CompilerServices.ConfiguredTaskAwaitable ExecuteAsync(Task t) => Task_FilterException.FilterException(t, CheckException).ConfigureAwait(false);
    #endregion Misc

    public bool IsMoveSafe(Entry source, IEnumerable<string> uploadingFiles) => true;
  }
}
