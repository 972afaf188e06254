/*
 * Implements the mount's cloud operations for one Dropbox account on top of the Dropbox SDK
 * client: listing folders, reading metadata, creating folders and files, uploading, downloading,
 * moving and deleting. Entries are addressed by the id or path strings they carry, which are
 * passed straight to the SDK. Synchronous members block on the SDK task through Execute, and
 * asynchronous ones await through ExecuteAsync. Both helpers pass the task through FilterException
 * with CheckException first. The shared Options object receives the latest drive space whenever
 * GetDrive runs, and Dispose disposes the client, so the connection owns it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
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
    /// <summary>
    /// Listing is lazy: each page is fetched only when enumeration reaches it. Each continuation
    /// uses the cursor of the previous page, so enumerating the result twice lists the folder again
    /// from the start.
    /// </summary>
    public IEnumerable<Entry> GetChildren(Directory parent)
    {
      IEnumerable<IEnumerable<Metadata>> GetPages()
      {
        ListFolderResult result = Execute(dropbox.Files.ListFolderAsync(parent.Id));

        yield return result.Entries;

        while (result.HasMore)
        {
          result = Execute(dropbox.Files.ListFolderContinueAsync(result.Cursor));

          yield return result.Entries;
        }
      }

      // Metadata that ToEntry maps to null is dropped rather than yielded.
      return GetPages().SelectMany(x => x).Select(meta => meta.ToEntry()).Where(e => e != null);
    }

    public DriveInfo GetDrive()
    {
      SpaceUsage usage = Execute(dropbox.Users.GetSpaceUsageAsync());
      // allocated could be null
      var allocation = usage.Allocation;
      // The allocation is either individual or team. When it is neither, allocated stays null and
      // the drive is reported without a total size.
      ulong? allocated = allocation.AsIndividual?.Value.Allocated ?? allocation.AsTeam?.Value.Allocated;

      // The result is recorded on Options before it is returned.
      return Options.UpdateDriveSpace(new DriveInfo((long)usage.Used, null, (long?)allocated));
    }

    public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
    {
      // The response is disposed only after the copy finishes. The cancellation token reaches only
      // the stream copy, not the download request itself.
      using var response = await ExecuteAsync(dropbox.Files.DownloadAsync(file.Id));
      await ExecuteAsync(response.GetContentAsStreamAsync().CopyToAsync(content, cancellationToken));
    }

    public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
    {
      // Overwrite mode replaces whatever is stored at the file's id with the whole stream.
      await ExecuteAsync(dropbox.Files.UploadAsync(file.Id, WriteMode.Overwrite.Instance, body: content));
    }

    public Directory GetRootDirectory()
    {
      // An empty path is the Dropbox root folder.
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
      // Uploading Stream.Null creates a zero-byte file, so the entry exists before any content is
      // written.
      var metadata = Execute(dropbox.Files.UploadAsync(parent.MakePath(name), body: Stream.Null));

      return metadata.ToFile();
    }

    public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
    {
      var metadata = await dropbox.Files.UploadAsync(parent.MakePath(name), body: content).ConfigureAwait(false);
      return metadata.ToFile();
    }

    public void Remove(Entry source)
    {
      Execute(dropbox.Files.DeleteAsync(source.Id));
    }

    public void Dispose()
    {
      dropbox?.Dispose();
    }

    public Entry Get(string id)
    {
      return Execute(dropbox.Files.GetMetadataAsync(id)).ToEntry();
    }

    #endregion

    #region Misc
    void CheckException(Exception e)
    {
    }
    /// <summary>
    /// Result and Wait block the calling thread until the SDK call ends. ConfigureAwait(false) in
    /// the async variants resumes without the captured context.
    /// </summary>
    private T Execute<T>(Task<T> t) => t.FilterException(CheckException).Result;
    private void Execute(Task t) => t.FilterException(CheckException).Wait();
    private ConfiguredTaskAwaitable<T> ExecuteAsync<T>(Task<T> t) => t.FilterException(CheckException).ConfigureAwait(false);
    private ConfiguredTaskAwaitable ExecuteAsync(Task t) => t.FilterException(CheckException).ConfigureAwait(false);
    #endregion Misc

    /// <summary>
    /// Returns true for every entry and upload list.
    /// </summary>
    public bool IsMoveSafe(Entry source, IEnumerable<string> uploadingFiles) => true;
  }
}
