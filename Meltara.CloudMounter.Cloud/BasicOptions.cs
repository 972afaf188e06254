using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud {
	/// <summary>
	/// Settings of one cloud account, kept as DataContract JSON.
	/// </summary>
	[DataContract]
	public abstract class BasicOptions {
		[DataMember]
		public string Id;
		[DataMember]
		public string User;

		/// <summary>
		/// Names the account's local folders and its logger, so it holds no character a file name
		/// can't.
		/// </summary>
		public string ConnectionId => new string($"{GetCloud().Kind}-{Id}".Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

		/// <summary>
		/// How long a folder's listing is kept before it is read again.
		/// </summary>
		public virtual TimeSpan TTL => TimeSpan.FromSeconds(30);

		public virtual int THREADS => 5;

		public virtual bool IsConfigured => Id != null;

		public abstract ICloud GetCloud();

		public abstract Task<ICloudConnection> ConnectAsync();

		/// <summary>
		/// Null when the account has nothing to edit.
		/// </summary>
		public virtual PrefsEditor CreatePrefsEditor(IPreferences preferences) => null;
	}

	/// <summary>
	/// Options of an online account.
	/// </summary>
	[DataContract]
	public abstract class CloudOptions : BasicOptions {
		[DataMember]
		public string Account;
		[DataMember]
		public DriveInfo DriveSpace;

		public override Task<ICloudConnection> ConnectAsync() => ConnectToCloud();

		protected abstract Task<ICloudConnection> ConnectToCloud();
	}

	public interface ICloud {
		string Kind { get; }
		Task<BasicOptions> CreateOptionsAsync();
		string GetHumanReadableKind(ILocalizer localizer);
	}

	public interface ILocalizer {
		string Localize(string text);
	}

	/// <summary>
	/// The host's settings of one account, edited by its PrefsEditor.
	/// </summary>
	public interface IPreferences {
		BasicOptions Options { get; }
		void SaveChanges();
	}

	public interface IRedirectAuthenticatorUI {
		/// <summary>
		/// Shows the page and returns once isRedirect accepts a navigation or the user closes it.
		/// </summary>
		void Navigate(Uri authorizeUri, Func<Uri, bool> isRedirect);
	}
}
