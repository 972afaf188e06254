/*
 * Serializable settings for the local-folder backend, whose only data member is the chosen path.
 * Id and User are both set to the folder's last path component. Connecting wraps the options in a
 * Connection without touching the disk. The nested CloudImpl creates options by showing a folder
 * picker.
 */
using Meltara.CloudMounter.Cloud.Error;
using System;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud.Local
{
	[DataContract(Name = KIND)]
	public sealed class Options : BasicOptions
	{
		public const string KIND = "local";
		public static readonly ICloud CLOUD = new CloudImpl();

		[DataMember(Name = "path")]
		public readonly string   LocalPath;


		public override ICloud          GetCloud() => CLOUD;
		public override Task<ICloudConnection>     ConnectAsync() => Task.FromResult((ICloudConnection) new Connection(this));

		
		internal Options(string localPath) {
			this.LocalPath = localPath;
			// For example, "C:\Data\Cloud" gives "Cloud" for both Id and User.
			this.Id = this.User = System.IO.Path.GetFileName(this.LocalPath);
		}

		public override int      THREADS => 1;


		public override Cloud.PrefsEditor CreatePrefsEditor(IPreferences preferences) => new PrefsEditor(preferences);


		public override bool    IsConfigured => !String.IsNullOrEmpty(this.LocalPath);

		#region CloudImpl

		sealed class CloudImpl : ICloud
		{
			public string Kind => KIND;

			public Task<BasicOptions> CreateOptionsAsync() => Task.FromResult(this.CreateOptions());

			/// <summary>
			/// Shows a modal dialog on the calling thread, even though it is exposed as a Task. Any
			/// result other than OK throws Auth.Cancelled.
			/// </summary>
			private BasicOptions CreateOptions() {
				using(var dlg = new FolderBrowserDialog() { ShowNewFolderButton = true })
				if(dlg.ShowDialog() == DialogResult.OK)
					return new Options(dlg.SelectedPath);
				throw new Error.Auth.Cancelled();
			}

			public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Local folder");

		}

		#endregion
	}
}
