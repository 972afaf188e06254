/*
 * Sign-in failure, cancellation and a sign-in as another user are separate exception types with
 * fixed messages, so callers can catch each apart.
 */
using System;

namespace Meltara.CloudMounter.Cloud.Error {
	/// <summary>
	/// Sign-in errors; options names the account they concern.
	/// </summary>
	public static class Auth {
		public class Failed : Exception {
			/// <summary>
			/// No constructor sets it; whoever throws assigns it.
			/// </summary>
			public BasicOptions options;

			public Failed() : base("Authentication failed") { }
		}

		public class Cancelled : Exception {
			public BasicOptions options;

			public Cancelled() : base("Authentication cancelled") { }
		}

		public class UserMismatch : Exception {
			public BasicOptions options;

			public UserMismatch() : base("Signed in as another user") { }
		}
	}
}
