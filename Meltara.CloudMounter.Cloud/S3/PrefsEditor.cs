/*
 * A WPF panel for editing S3 preferences. The access key and the bucket go straight through to the
 * S3 Options object behind the base editor's Options. The secret key is copied from the password
 * box and saved on every change. The bucket list is fetched with Options.Update, either from the
 * button or the first time the drop-down opens. A fetch runs only when both keys are present, and
 * if it fails the error is logged and the list is left unchanged.
 */
using System;
using log4net;
using System.Windows;
using System.Windows.Controls;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Cloud.S3 {
	public partial class PrefsEditor: Cloud.PrefsEditor {
		public PrefsEditor(IPreferences preferences): base(preferences) {
			InitializeComponent();
			// PasswordBox.Password is not a bindable dependency property, so the stored secret is
			// copied in by hand once InitializeComponent has created the box.
			SecretKeyBox.Password = S3Options.SecretKey;
		}

		private void Button_GetBuckets(object sender, RoutedEventArgs e) {
			if(string.IsNullOrEmpty(AccessKey) || string.IsNullOrEmpty(SecretKeyBox.Password)) {
				return;
			}

			try {
				S3Options.Update();
			} catch(Exception exc) {
				LogManager.GetLogger("").Warn("Failed to update buckets list", exc);
				return;
			}

			// "/" is always the first entry, so the list is never empty even when the account has
			// no buckets. The bucket is read before Items.Clear, which can write back through the binding.
			string current = S3Options.Bucket;
			Buckets.Items.Clear();
			Buckets.Items.Add("/");

			foreach(string bucket in S3Options.Buckets) {
				Buckets.Items.Add(bucket);
			}

			// A null bucket selects the "/" root entry.
			Buckets.SelectedItem = current ?? "/";
		}

		public string AccessKey {
			get {
				return S3Options.AccessKey;
			}
			set {
				S3Options.AccessKey = value;
			}
		}

		public string SelectedBucket {
			get {
				// The stored bucket falls back to "/" when it is null, or when a fetched list
				// exists but lacks it. For example, "logs" with Buckets ["a","b"] gives "/".
				// Before any fetch, Buckets is null and the stored name passes through.
				if(S3Options.Bucket == null) {
					return "/";
				}

				if(S3Options.Buckets != null) {
					if (!S3Options.Buckets.Contains(S3Options.Bucket)) {
						return "/";
					}
				}

				return S3Options.Bucket;
			}
			set {
				S3Options.Bucket = value;
			}
		}

		private Options S3Options {
			get {
				// The cast throws if the base options are not S3 Options.
				return (Options)base.Options;
			}
		}

		private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) {
			S3Options.SecretKey = SecretKeyBox.Password;
			// Every keystroke is persisted, not only the final value.
			preferences.SaveChanges();
		}

		private void ComboBox_DropDownOpened(object sender, EventArgs e) {
			if(string.IsNullOrEmpty(AccessKey)) {
				return;
			}

			if(string.IsNullOrEmpty(SecretKeyBox.Password)) {
				return;
			}

			// More than the "/" entry means the list was already filled, so the fetch runs once.
			// An account with no buckets fetches again on each opening.
			if(Buckets.Items.Count > 1) {
				return;
			}


			try {
				S3Options.Update();
			} catch(Exception exc) {
				LogManager.GetLogger("").Warn("Failed to update buckets list", exc);
				return;
			}

			string current = S3Options.Bucket;
			Buckets.Items.Clear();
			Buckets.Items.Add("/");

			foreach(string bucket in S3Options.Buckets) {
				Buckets.Items.Add(bucket);
			}

			Buckets.SelectedItem = current;
		}
	}
}
