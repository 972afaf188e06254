using System;

namespace Meltara.CloudMounter.Cloud {
	/// <summary>
	/// A file or folder of a cloud. The shown name is LocalName (the cloud's own name until set)
	/// with UniqueSuffix put before its extension.
	/// </summary>
	public abstract class Entry : IComparable<Entry> {
		/// <summary>
		/// A name split into stem and extension, such as "a" and ".txt".
		/// </summary>
		public sealed class Name {
			public readonly string stem;
			public readonly string ext;

			public Name(string stem, string ext) {
				this.stem = stem;
				this.ext = ext;
			}

			public static Name Split(string name) {
				var ext = System.IO.Path.GetExtension(name);
				return new Name(name.Substring(0, name.Length - ext.Length), ext);
			}

			public override string ToString() => stem + ext;
		}

		public readonly string Id;
		public readonly Name OriginalName;
		private Name localName;
		public string UniqueSuffix;
		public DateTime? Created;
		public DateTime? Modified;

		protected Entry(string id, Name name) {
			Id = id;
			OriginalName = name;
		}

		public Name LocalName {
			get => localName ?? OriginalName;
			set => localName = value;
		}

		public string GetName() => LocalName.stem + UniqueSuffix + LocalName.ext;

		public virtual long GetFileSize() => 0;

		public virtual bool IsReadOnly() => false;

		public int CompareTo(Entry other) {
			var result = string.CompareOrdinal(OriginalName.ToString(), other.OriginalName.ToString());
			return result != 0 ? result : string.CompareOrdinal(Id, other.Id);
		}

		public override string ToString() => $"{GetName()}[{Id}]";
	}

	public class File : Entry {
		private long size;

		public File(string id, string name, long size) : this(id, Name.Split(name), size) { }

		public File(string id, Name name, long size) : base(id, name) {
			this.size = size;
		}

		public override long GetFileSize() => size;

		public virtual void SetFileSize(long size) {
			this.size = size;
		}
	}

	public class Directory : Entry {
		public Directory(string id, string name) : base(id, Name.Split(name)) { }
	}

	/// <summary>
	/// A folder that someone else shares; it cannot be changed.
	/// </summary>
	public class SharedDirectory : Directory {
		public SharedDirectory(string id, string name) : base(id, name) { }

		public override bool IsReadOnly() => true;
	}
}
