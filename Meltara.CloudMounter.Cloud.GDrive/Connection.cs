/*
 * Implements the Google Drive side of the cloud connection: listing folders, reading quota,
 * creating, moving, renaming and deleting entries, and streaming file content down and up through
 * the Drive v3 client. Most metadata calls go through the synchronous Execute helper, while
 * content transfer uses its own async loops. Both retry rate-limited requests with the same
 * randomized, growing delay and give up with InvalidOperationException once that delay reaches 15
 * seconds. Drive metadata becomes Directory, File or GoogleDocFile objects through the
 * Metafile_ToEntry extensions, and Google Docs are served as shortcut files instead of being
 * downloaded. The shared requests counter and start tick feed only debug logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Logging;
using Google.Apis.Upload;
using log4net;
using MetaFile = Google.Apis.Drive.v3.Data.File;

namespace Meltara.CloudMounter.Cloud.GDrive
{
	//  https://developers.google.com/drive/common-errors
	//  https://developers.google.com/drive/api/v2/performance#zero_length_files
	internal sealed class Connection : ICloudConnection, IAsyncCloudFileContentGetter,
		IAsyncCloudFileContentSetter, ICloudFileMover, IDisposable
	{
		/// <summary>
		/// The Drive client every request is built from; it is disposed together with the
		/// connection.
		/// </summary>
		private readonly DriveService service;

		/// <summary>
		/// Id of a virtual directory that GetChildren adds under the root and lists with a
		/// sharedWithMe query instead of a parent id.
		/// </summary>
		public const string ID_SHARED_WITH_ME = "shared-with-me";
		public const string NAME_SHARED_WITH_ME = "Shared with me";
		/// <summary>
		/// Name given to the root directory by GetRootDirectory; GetChildren recognises the root by
		/// this name when it adds the shared folder.
		/// </summary>
		internal const string NAME_ROOT_FOLDER = "<root>";

		private readonly ILog logger;

		/// <summary>
		/// Running count of requests, incremented before each attempt including retries, and only
		/// written to debug logs next to the elapsed time since started.
		/// </summary>
		private long requests = 0;

		public BasicOptions BasicOptions => Options;

		public Options Options { get; }

		/// <summary>
		/// TickCount at construction, subtracted in debug logs to show elapsed milliseconds.
		/// </summary>
		private readonly int started = Environment.TickCount;

		internal Connection(DriveService service, Options options)
		{
			// One hour, so large uploads and downloads are not cut off by the HttpClient's much
			// shorter default timeout.
			service.HttpClient.Timeout = new TimeSpan(1, 0, 0);

			this.service = service;
			Options = options;
			// Log lines go to a logger named after the connection id, which keeps the output of
			// separate connections apart.
			logger = LogManager.GetLogger(options.ConnectionId);
		}

		/// <summary>
		/// Routes the Google client library's own logging into log4net under "googleapi"; runs
		/// once, before the first Connection is created.
		/// </summary>
		static Connection()
		{
            Google.ApplicationContext.RegisterLogger(new Logger("googleapi"));
        }

		/// <summary>
		/// Adapter from the Google API ILogger interface to log4net; ForType returns a new adapter
		/// named after the given type.
		/// </summary>
		private class Logger : ILogger
		{
			/// <summary>
			/// Lazy, so the log4net lookup happens only when the library first logs or checks a
			/// level.
			/// </summary>
			private readonly Lazy<ILog> impl;

			public Logger(string logger)
			{
				impl = new Lazy<ILog>(() => LogManager.GetLogger(logger));
			}

			private ILog Impl => impl.Value;

			bool ILogger.IsDebugEnabled => Impl.IsDebugEnabled;
			void ILogger.Debug(string message, params object[] formatArgs) => Impl.DebugFormat(message, formatArgs);

			/// <summary>
			/// Writes the formatted message, then, when there is one, the exception as a separate
			/// error entry with an empty message.
			/// </summary>
			void ILogger.Error(Exception exception, string message, params object[] formatArgs)
			{
				Impl.ErrorFormat(message, formatArgs);
				if (exception != null)
				{
					Impl.Error("", exception);
				}
			}

			void ILogger.Error(string message, params object[] formatArgs) => Impl.ErrorFormat(message, formatArgs);

			ILogger ILogger.ForType(Type type) => GetLoggerForType(type);

			ILogger ILogger.ForType<T>() => GetLoggerForType(typeof(T));

			private ILogger GetLoggerForType(Type type)
			{
				return new Logger(type.ToString());
			}

			void ILogger.Info(string message, params object[] formatArgs) => Impl.InfoFormat(message, formatArgs);
			void ILogger.Warning(string message, params object[] formatArgs) => Impl.WarnFormat(message, formatArgs);
		}

		/// <summary>
		/// Google Docs have no binary content, so a shortcut is written to the stream instead. For
		/// other files, a failure whose exception is a Drive rate-limit error leads to a delay and
		/// another download attempt; any other failure or status throws.
		/// </summary>
		public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
		{
			if (file is GoogleDocFile gdoc)
			{
				gdoc.WriteUrlFile(content);
				return;
			}

			++requests;

			var request = service.Files.Get(file.Id);

			var rnd = new Random();
			// Initial delay is 500 to 999 ms; after each wait it grows by a random amount below
			// itself, so 700 becomes anything from 700 to 1399.
			var timeout = 500 + rnd.Next(500);

			// If the limit is reached while still rate limited, the download fails.
			while(timeout < 15000)
			{
				++requests;

				logger.Debug($"{requests} rq / {Environment.TickCount - started} ms.");

				var progress = await request.DownloadAsync(content, cancellationToken);
				logger.Debug($"Download of {file} ended with status {progress.Status}, {progress.BytesDownloaded} bytes downloaded", progress.Exception);
				switch (progress.Status)
				{
					case DownloadStatus.Completed:
						{
							return;
						}
					case DownloadStatus.Failed:
						{
							if (progress.Exception is GoogleApiException gae)
							{
								if (IsRateLimitError(gae))
								{
									// Leaves only the switch, falling through to the delay below
									// and another attempt.
									break;
								}
							}
							throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
						}
					default:
						throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
				}

				logger.Info($"Throttling {timeout} ms");

				await Task.Delay(timeout);

				timeout += rnd.Next(timeout);
			}
			// Reached when the delay has grown to 15000 ms or more without a completed download.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Google Docs are read-only. The current MIME type is fetched first and passed to the
		/// update so the upload keeps it; the retry loop works as in GetFileContentAsync.
		/// </summary>
		public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
		{
			if (file is GoogleDocFile)
			{
				throw new Error.Entry.IsReadonly(file, nameof(SetFileContentAsync));
			}

			var meta = Execute(service.Files.Get(file.Id));

			++requests;

			// An empty MetaFile changes no metadata; only the content is replaced.
			var request = service.Files.Update(new MetaFile(), file.Id, content, meta.MimeType);

			var rnd = new Random();
			var timeout = 500 + rnd.Next(500);

			// Same backoff as downloads; if the limit is reached the upload fails.
			while (timeout < 15000)
			{
				++requests;

				logger.Debug($"{requests} rq / {Environment.TickCount - started} ms.");

				var progress = await request.UploadAsync(cancellationToken);
				logger.Debug($"Upload of {file} ended with status {progress.Status}, {progress.BytesSent} bytes sent", progress.Exception);
				switch (progress.Status)
				{
					case UploadStatus.Completed:
						{
							return;
						}
					case UploadStatus.Failed:
						{
							if (progress.Exception is GoogleApiException gae)
							{
								if (IsRateLimitError(gae))
								{
									break;
								}
							}
							throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
						}
					default:
						throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
				}

				logger.Info($"Throttling {timeout} ms");

				await Task.Delay(timeout);

				timeout += rnd.Next(timeout);
			}
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Builds the whole listing before returning, following nextPageToken until Drive returns
		/// none; trashed items are excluded.
		/// </summary>
		public IEnumerable<Entry> GetChildren(Directory parent)
		{
			var result = new List<Entry>();

			// The root gets the extra virtual "Shared with me" directory ahead of its real
			// children.
			if (parent.GetName() == NAME_ROOT_FOLDER)
			{
				result.Add(new SharedDirectory(ID_SHARED_WITH_ME, NAME_SHARED_WITH_ME));
			}

			// The virtual shared folder is matched by its id, so it is listed by query rather than
			// by parent id.
			var query = parent.Id == ID_SHARED_WITH_ME ? 
				$"sharedWithMe = true" : $"'{parent.Id}' in parents";
			var request = service.Files.List();
			// Requests only the fields that ToEntry reads, plus the page token.
			request.Fields = "nextPageToken,kind,files(id,mimeType,name,createdTime,modifiedTime,size)";
			request.Q = query + " and trashed = false";
			// 64 entries per page; the loop below fetches as many pages as there are.
			request.PageSize = 64;

			while(true)
			{
				var fileList = Execute(request);
				result.AddRange(fileList.Files.Select(meta => meta.ToEntry()));

				if (fileList.NextPageToken == null)
				{
					break;
				}
				request.PageToken = fileList.NextPageToken;
			}

			return result;
		}


		public DriveInfo GetDrive()
		{
			++requests;

			var request = service.About.Get();
			// Only the quota is requested; usage and limit become the used and total values, and
			// the result is also stored on Options as the drive space.
			request.Fields = "storageQuota";
			var quota = Execute(request).StorageQuota;

			return Options.UpdateDriveSpace(new DriveInfo(quota.Usage, null, quota.Limit));
		}

		public Directory GetRootDirectory()
		{
			// "root" is Drive's alias for the user's top folder; naming the result "<root>" lets
			// GetChildren recognise it.
			return Execute(service.Files.Get("root")).ToDirectory(NAME_ROOT_FOLDER);
		}

		public Directory MakeDir(Directory parent, string name)
		{
			// AsParents throws if parent is read-only, before any request is sent.
			return Execute(service.Files.Create(new MetaFile
			{
				MimeType = MimeType.DIRECTORY,
				Name = name,
				Parents = parent.AsParents()
			})).ToDirectory();

		}

		/// <summary>
		/// Renames to name and, when destination is not already a parent, adds it. The old parent
		/// is removed only when the item has exactly one, so items with several parents keep them
		/// all and gain one more. If destination is already a parent, only the name changes.
		/// </summary>
		public Entry Move(Entry source, Directory destination, string name,
			IEnumerable<string> uploads, IFileCache fileCache)
		{
			if (source.IsReadOnly()) { throw new Error.Entry.IsReadonly(source, nameof(Move)); }

			++requests;

			var getReq = service.Files.Get(source.Id);
			getReq.Fields = "parents";
			// Only parents is requested; this call runs directly and is not retried by Execute.
			var currentParent = getReq.Execute().Parents;

			var meta = new MetaFile
			{
				Name = name,
			};

			var updateReq = service.Files.Update(meta, source.Id);
			if (!currentParent.Contains(destination.Id))
			{
				updateReq.AddParents = destination.Id;
				if (currentParent.Count == 1)
				{
					updateReq.RemoveParents = currentParent.First();
				}
			}

			// The source's size is the fallback that ToFile uses when the update response carries
			// no size.
			return Execute(updateReq).ToEntry(source.GetFileSize());

		}

		/// <summary>
		/// Creates an empty item with the binary type; content is written separately.
		/// </summary>
		public File NewFile(Directory parent, string name)
		{
			return Execute(service.Files.Create(new MetaFile
			{
				MimeType = MimeType.BINARY_FILE,
				Name = name,
				Parents = parent.AsParents(),
			})).ToFile();
		}

		/// <summary>
		/// Creates, uploads, then fetches the entry again so the returned File shows the uploaded
		/// size and times, not those of the empty file.
		/// </summary>
		public async Task<File> NewFileAsync(Directory parent, string name, Stream content,
			CancellationToken cancellationToken = default)
		{
			var file = NewFile(parent, name);
			await SetFileContentAsync(file, content, cancellationToken)
				.ConfigureAwait(false);
			return (File)Get(file.Id);
		}

		public void Remove(Entry source)
		{
			Execute(service.Files.Delete(source.Id));
		}

		public void Dispose()
		{
			service?.Dispose();
		}

		public Entry Get(string id)
		{
			return Execute(service.Files.Get(id)).ToEntry();
		}

		/// <summary>
		/// Only a 403 whose error list contains the rateLimitExceeded reason counts; any other API
		/// error is not retried.
		/// </summary>
		private static bool IsRateLimitError(GoogleApiException gae)
		{
			return gae.HttpStatusCode == HttpStatusCode.Forbidden &&
				gae.Error?.Errors.FirstOrDefault(err => err.Reason == "rateLimitExceeded") != null;
		}
		
		/// <summary>
		/// Runs a request synchronously. IOExceptions are logged and rate-limit errors are not;
		/// both are retried after a blocking Thread.Sleep with the same growing delay as the
		/// content loops. Any other exception is logged and rethrown. Once the delay reaches 15000
		/// ms, InvalidOperationException is thrown.
		/// </summary>
		T Execute<T>(Google.Apis.Requests.ClientServiceRequest<T> request)
		{
			var rnd = new Random();
			var timeout = 500 + rnd.Next(500);

			while(timeout < 15000)
			{
				++requests;

				try
				{
					return request.Execute();
				}
				catch(IOException ioe)
				{
					logger.Warn(ioe);
				}
				catch (GoogleApiException gae)
				{
					if (!IsRateLimitError(gae))
					{
						logger.Warn(gae);
						throw;
					}
				}
				catch(Exception e)
				{
					logger.Warn("exception in request", e);
					throw;
				}

				logger.Info($"Throttling {timeout} ms");
				logger.Debug($"{requests} rq / {Environment.TickCount - started} ms.");

				Thread.Sleep(timeout);

				timeout += rnd.Next(timeout);
			}
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Reports every move as allowed, whatever files are uploading.
		/// </summary>
		public bool IsMoveSafe(Entry source, IEnumerable<string> uploadingFiles)
		{
			return true;
		}

	}
}
