using System.Windows.Controls;

namespace Meltara.CloudMounter.Cloud {
	/// <summary>
	/// Base of the editors of a cloud's options; it edits the options that the preferences hold.
	/// </summary>
	public class PrefsEditor : UserControl {
		protected readonly IPreferences preferences;

		public PrefsEditor(IPreferences preferences) {
			this.preferences = preferences;
		}

		public BasicOptions Options => preferences.Options;
	}
}
