/*
 * Preferences page for a local folder. LocalPath casts the base Options, which must be the local
 * Options type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Cloud.Local
{
	public partial class PrefsEditor: Cloud.PrefsEditor
	{
		public PrefsEditor(IPreferences preferences) : base(preferences) {
			this.InitializeComponent();
		}

		public string LocalPath {
			get { return ((Options) this.Options).LocalPath; }
		}
	}
}
