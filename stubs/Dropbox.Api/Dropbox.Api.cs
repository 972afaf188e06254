// Stands in for the Dropbox.Api package (Dropbox's .NET SDK), which the package registry does not serve,
// with only the members Meltara.CloudMounter.Cloud.Dropbox calls. Instead of Dropbox's servers it works on
// the local folder named by the environment variable DROPBOX_STANDIN_ROOT: Dropbox paths ("" the root,
// "/a/b") name entries under it, looked up ignoring case as Dropbox does. Any token but an empty one is
// accepted, and the account is the local user. Sign-in has no page: GetAuthorizeUri names a file: URI
// under the folder, and whoever plays the browser sends the redirect that Dropbox's page would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dropbox.Api.Files;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
	public enum OAuthResponseType { Token }

	public sealed class OAuth2Response
	{
		public string AccessToken { get; internal set; }
		public string Uid { get; internal set; }
		public string State { get; internal set; }
	}

	public static class DropboxOAuth2Helper
	{
		public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, string redirectUri, string state)
			=> new UriBuilder(new Uri(Path.Combine(DropboxClient.GetRoot(), "oauth2", "authorize")))
			{
				Query = $"response_type={oauthResponseType.ToString().ToLowerInvariant()}&client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&state={Uri.EscapeDataString(state)}"
			}.Uri;

		/// <summary>
		/// Reads access_token, uid and state from the redirect's fragment; throws ArgumentException when
		/// there is no token, as after a refused sign-in ("#error=access_denied&state=...").
		/// </summary>
		public static OAuth2Response ParseTokenFragment(Uri redirectUri)
		{
			var values = redirectUri.Fragment.TrimStart('#').Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
				.ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
			values.TryGetValue("access_token", out var token);
			values.TryGetValue("uid", out var uid);
			values.TryGetValue("state", out var state);
			if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(uid))
				throw new ArgumentException("The redirect holds no access_token and uid: " + redirectUri.Fragment, nameof(redirectUri));
			return new OAuth2Response { AccessToken = token, Uid = uid, State = state };
		}
	}

	public sealed class AuthException : Exception
	{
		public AuthException(string message) : base(message) { }
	}

	public sealed class DropboxClient : IDisposable
	{
		const string ROOT = "DROPBOX_STANDIN_ROOT";
		readonly string token;
		readonly string root = Path.GetFullPath(GetRoot()).TrimEnd(Path.DirectorySeparatorChar);

		public DropboxClient(string oauth2AccessToken)
		{
			token = oauth2AccessToken;
			Files = new FilesRoutes(this);
			Users = new UserRoutes(this);
		}

		public FilesRoutes Files { get; }
		public UserRoutes Users { get; }

		public void Dispose() { }

		internal static string GetRoot()
			=> Environment.GetEnvironmentVariable(ROOT) ?? throw new InvalidOperationException($"Set {ROOT} to the folder that stands in for Dropbox.");

		/// <summary>
		/// Runs the call on the pool, as a request would, with the local path of the Dropbox path; a
		/// fault (no token, no such entry) faults the task.
		/// </summary>
		internal Task<T> Run<T>(string path, Func<string, T> call) => Task.Run(() =>
		{
			if (string.IsNullOrEmpty(token))
				throw new AuthException("invalid_access_token");
			return call(Local(path));
		});

		/// <summary>
		/// Each part of the path is matched ignoring case to what exists; a part that isn't there keeps its case.
		/// </summary>
		internal string Local(string path)
		{
			var local = root;
			foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				local = (System.IO.Directory.Exists(local) ? System.IO.Directory.EnumerateFileSystemEntries(local)
					.FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) : null) ?? Path.Combine(local, part);
			return local;
		}

		internal Metadata Meta(string local)
		{
			var path = "/" + local.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
			var file = new FileInfo(local);
			if (file.Exists)
				return new FileMetadata { Name = file.Name, PathDisplay = path, Size = (ulong)file.Length, ServerModified = file.LastWriteTimeUtc };
			if (System.IO.Directory.Exists(local))
				return new FolderMetadata { Name = file.Name, PathDisplay = path };
			throw new FileNotFoundException("path/not_found: " + path);
		}
	}
}

namespace Dropbox.Api.Files
{
	public abstract class Metadata
	{
		public string Name { get; internal set; }
		public string PathDisplay { get; internal set; }
	}

	public sealed class FileMetadata : Metadata
	{
		public ulong Size { get; internal set; }
		public DateTime ServerModified { get; internal set; }
	}

	public sealed class FolderMetadata : Metadata { }

	public sealed class ListFolderResult
	{
		public IList<Metadata> Entries { get; internal set; }
		public string Cursor { get; internal set; }
		public bool HasMore { get; internal set; }
	}

	public sealed class DownloadResponse : IDisposable
	{
		readonly string local;
		internal DownloadResponse(string local) { this.local = local; }
		public Task<Stream> GetContentAsStreamAsync() => Task.FromResult<Stream>(System.IO.File.OpenRead(local));
		public void Dispose() { }
	}

	public class WriteMode
	{
		public sealed class Overwrite : WriteMode
		{
			public static readonly Overwrite Instance = new Overwrite();
		}
	}

	public sealed class FilesRoutes
	{
		/// <summary>
		/// Small, so that a folder of a few entries is listed in more than one page.
		/// </summary>
		const int PAGE = 3;
		readonly DropboxClient client;

		internal FilesRoutes(DropboxClient client) { this.client = client; }

		public Task<ListFolderResult> ListFolderAsync(string path) => Page(path, 0);

		/// <summary>
		/// The cursor holds the count of entries given so far and the folder's path.
		/// </summary>
		public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
		{
			var at = cursor.IndexOf(':');
			return Page(cursor.Substring(at + 1), int.Parse(cursor.Substring(0, at)));
		}

		Task<ListFolderResult> Page(string path, int done) => client.Run(path, local =>
		{
			var all = System.IO.Directory.GetFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal).ToList();
			return new ListFolderResult { Entries = all.Skip(done).Take(PAGE).Select(client.Meta).ToList(), Cursor = $"{done + PAGE}:{path}", HasMore = done + PAGE < all.Count };
		});

		public Task<DownloadResponse> DownloadAsync(string path)
			=> client.Run(path, local => client.Meta(local) is FileMetadata ? new DownloadResponse(local) : throw new IOException("path/not_file: " + path));

		/// <summary>
		/// Without a mode Dropbox adds: an existing file is a conflict.
		/// </summary>
		public Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, Stream body = null) => client.Run(path, local =>
		{
			if (mode == null && System.IO.File.Exists(local))
				throw new IOException("path/conflict/file: " + path);
			using (var file = System.IO.File.Create(local))
				body.CopyTo(file);
			return (FileMetadata)client.Meta(local);
		});

		public Task<FolderMetadata> CreateFolderAsync(string path) => client.Run(path, local =>
		{
			if (System.IO.File.Exists(local) || System.IO.Directory.Exists(local))
				throw new IOException("path/conflict/folder: " + path);
			System.IO.Directory.CreateDirectory(local);
			return (FolderMetadata)client.Meta(local);
		});

		/// <summary>
		/// The new name keeps its case, so a move may change only the case.
		/// </summary>
		public Task<Metadata> MoveAsync(string fromPath, string toPath) => client.Run(fromPath, local =>
		{
			var at = toPath.LastIndexOf('/');
			var dest = Path.Combine(client.Local(toPath.Substring(0, at)), toPath.Substring(at + 1));
			if (System.IO.Directory.Exists(local))
				System.IO.Directory.Move(local, dest);
			else
				System.IO.File.Move(local, dest);
			return client.Meta(dest);
		});

		public Task<Metadata> DeleteAsync(string path) => client.Run(path, local =>
		{
			var meta = client.Meta(local);
			if (meta is FolderMetadata)
				System.IO.Directory.Delete(local, true);
			else
				System.IO.File.Delete(local);
			return meta;
		});

		public Task<Metadata> GetMetadataAsync(string path) => client.Run(path, client.Meta);
	}
}

namespace Dropbox.Api.Users
{
	public sealed class Name
	{
		public string DisplayName { get; internal set; }
	}

	public sealed class FullAccount
	{
		public string Email { get; internal set; }
		public Name Name { get; internal set; }
	}

	public sealed class SpaceUsage
	{
		public ulong Used { get; internal set; }
		public SpaceAllocation Allocation { get; internal set; }
	}

	/// <summary>
	/// The stand-in knows individual accounts only.
	/// </summary>
	public sealed class SpaceAllocation
	{
		public Individual AsIndividual { get; internal set; }
		public Individual AsTeam => null;

		public sealed class Individual
		{
			public IndividualSpaceAllocation Value { get; internal set; }
		}
	}

	public sealed class IndividualSpaceAllocation
	{
		public ulong Allocated { get; internal set; }
	}

	public sealed class UserRoutes
	{
		readonly DropboxClient client;

		internal UserRoutes(DropboxClient client) { this.client = client; }

		public Task<FullAccount> GetCurrentAccountAsync() => client.Run("", local => new FullAccount
		{
			Email = $"{Environment.UserName}@{Environment.MachineName}",
			Name = new Name { DisplayName = Environment.UserName }
		});

		/// <summary>
		/// Used: the bytes of the files in the folder; allocated: those and the free space of its disk.
		/// </summary>
		public Task<SpaceUsage> GetSpaceUsageAsync() => client.Run("", local =>
		{
			var used = (ulong)new DirectoryInfo(local).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
			var allocated = used + (ulong)new System.IO.DriveInfo(local).AvailableFreeSpace;
			return new SpaceUsage { Used = used, Allocation = new SpaceAllocation { AsIndividual = new SpaceAllocation.Individual { Value = new IndividualSpaceAllocation { Allocated = allocated } } } };
		});
	}
}
