using System.Windows.Controls;

namespace Meltara.CloudMounter.Cloud {
	/// <summary>
	/// Base of the editors of a cloud's options; the host sets Options before showing it.
	/// </summary>
	public class PrefsEditor : UserControl {
		protected readonly IPreferences preferences;

		public PrefsEditor(IPreferences preferences) {
			this.preferences = preferences;
		}

		public BasicOptions Options { get; set; }
	}
}
