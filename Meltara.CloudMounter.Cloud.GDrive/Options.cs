/*
 * Holds and serializes the settings of one Google Drive mount, and authenticates it. The persisted
 * user value names the slot in the local token store. AuthAsync runs the OAuth flow for that slot,
 * reads the account's name, id and email, and caches the client initializer so later connections
 * reuse it. ConnectToCloud builds a Drive client from that initializer and wraps it in a
 * Connection, which reports drive space back through UpdateDriveSpace.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using log4net;
using GoogleDriveService = Google.Apis.Drive.v3.DriveService;
using Google.Apis.Http;

namespace Meltara.CloudMounter.Cloud.GDrive
{
	[DataContract(Name = KIND)]
	public sealed class Options: CloudOptions
	{
		public const string KIND = "googledrive";
		private static readonly string[] SCOPES = {
			Oauth2Service.Scope.UserinfoEmail,
			Oauth2Service.Scope.UserinfoProfile,
			GoogleDriveService.Scope.Drive,
			GoogleDriveService.Scope.DriveFile,
			GoogleDriveService.Scope.DriveMetadata
		};

		/*
		 *  https://developers.google.com/identity/protocols/OAuth2InstalledApp#choosingredirecturi
		 *  https://support.google.com/cloud/answer/6158849?hl=en
		 */
		private const string CLIENT_ID = "YOUR_CLIENT_ID.apps.googleusercontent.com";
		private const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";

		/// <summary>
		/// With fullPath false, FileDataStore places this folder under the user's application data
		/// folder.
		/// </summary>
		private const string TOKEN_PATH = "Meltara Software\\CloudMounter\\GDrive.Auth";

		[DataMember(Name = "user")]
		private readonly string brokerUser;  //  identifier of token storage slot in TOKEN_PATH, can be null (then we're logged out and will request new one)

		/// <summary>
		/// Shared ICloud for this kind; creating options through it runs a fresh authentication.
		/// </summary>
		public static readonly ICloud CLOUD = new CloudImpl();

		private sealed class CloudImpl : ICloud
		{
			public string Kind => KIND;

			public async Task<BasicOptions> CreateOptionsAsync()
				=> await AuthenticateAsync().ConfigureAwait(false);

			public string GetHumanReadableKind(ILocalizer localizer)
				=> localizer.Localize("Google Drive");
		}

		public Options(string brokerUser)
		{
			this.brokerUser = brokerUser;
		}

		/// <summary>
		/// Not a data member, so after deserialization AuthAsync rebuilds it; it is set only after
		/// user info has been read.
		/// </summary>
		private BaseClientService.Initializer initializer;

		// https://developers.google.com/drive/api/v3/quickstart/dotnet
		public static async Task<Options> AuthenticateAsync(string user = null)
		{
			// Without a user, a new GUID gives an empty token slot, so the broker asks the user to
			// sign in.
			var options = new Options(user ?? Guid.NewGuid().ToString("D"));
			await options.AuthAsync();
			return options;
		}

		public override ICloud GetCloud()
		{
			return CLOUD;
		}

		protected override async Task<ICloudConnection> ConnectToCloud()
		{
			var clientInitializer = await AuthAsync();

			var driveService = new GoogleDriveService(clientInitializer);

			return new Connection(driveService, this);
		}

		private async Task<BaseClientService.Initializer> AuthAsync()
		{
			// Once authenticated, later calls reuse the initializer without touching the token
			// store or the network.
			if (initializer != null)
			{
				return initializer;
			}

			UserCredential credentials;
			try
			{ 
				// The broker loads the saved token for brokerUser, or runs the sign-in flow and
				// saves the result in the store.
				credentials = await GoogleWebAuthorizationBroker.AuthorizeAsync(new ClientSecrets
				{
					ClientId = CLIENT_ID,
					ClientSecret = CLIENT_SECRET
				},
				SCOPES,
				brokerUser,
				CancellationToken.None,
				new FileDataStore(TOKEN_PATH, false));
			}
#pragma warning disable CA1031 // Do not catch general exception types
			catch (Google.Apis.Auth.OAuth2.Responses.TokenResponseException e)
#pragma warning restore CA1031 // Do not catch general exception types
			{
				var logger = LogManager.GetLogger($"drive.gdrive.{Id}");
				logger.Error("Authentication failed or user canceled authentication.", e);
				// A rejected or cancelled token exchange is reported as Auth.Cancelled carrying
				// these options.
				throw new Error.Auth.Cancelled { options = this };
			}

			var newInitializer = new BaseClientService.Initializer
			{
				HttpClientInitializer = credentials,
				ApplicationName = "CloudMounter",
				// MELTARA_GOOGLE_API_URL (e.g. http://127.0.0.1:8090/) points Drive and userinfo at a stand-in; unset, Google's.
				BaseUri = Environment.GetEnvironmentVariable("MELTARA_GOOGLE_API_URL"),
			};

			// If this call throws, initializer stays null and the next call authenticates again.
			var userInfo = await new Oauth2Service(newInitializer)
                   .Userinfo.V2.Me.Get()
                   .ExecuteAsync();
			User = userInfo.Name;
			Id = userInfo.Id;
			Account = userInfo.Email;

			initializer = newInitializer;

			return this.initializer;
		}

		/// <summary>
		/// Stores the latest quota on the options and returns it, so GetDrive can do both in one
		/// expression.
		/// </summary>
		internal DriveInfo UpdateDriveSpace(DriveInfo info)
		{
			this.DriveSpace = info;
			return info;
		}

	}
}
