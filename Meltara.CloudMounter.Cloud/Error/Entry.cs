/*
 * Errors about one cloud entry; each keeps the entry so a handler can see which one was refused.
 */
using System;

namespace Meltara.CloudMounter.Cloud.Error {
	public static class Entry {
		public class MoveNotAllowed : Exception {
			public readonly Cloud.Entry entry;

			public MoveNotAllowed(Cloud.Entry entry) : base($"{entry} can't be moved while it uploads") {
				this.entry = entry;
			}
		}

		public class IsReadonly : Exception {
			public readonly Cloud.Entry entry;

			/// <summary>
			/// method names the failing operation and leads the message.
			/// </summary>
			public IsReadonly(Cloud.Entry entry, string method) : base($"{method}: {entry} is read-only") {
				this.entry = entry;
			}
		}
	}
}
