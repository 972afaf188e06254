/*
 * Records a pending upload as its local copy, drive path and remote name, and keeps a serializable
 * list of them whose text form joins the entries with " ; ".
 */
using System.Collections.Generic;
using System.Linq;

namespace Meltara.CloudMounter.Mounter
{
	[System.Runtime.Serialization.DataContract()]
	public sealed class Upload
	{
		[System.Runtime.Serialization.DataMember()]
		public string local;
		
		[System.Runtime.Serialization.DataMember()]
		public readonly string path;
		
		[System.Runtime.Serialization.DataMember()]
		public readonly string remote;

		internal Upload(string local, string path, string remote)
		{
			this.local = local;
			this.path  = path;
			this.remote = remote;
		}
		
		/// <summary>
		/// Example: path "\a.txt", remote "r" and local "c" give "\a.txt[r]:c".
		/// </summary>
		public override string ToString() => $"{path}[{remote}]:{local}";
	}

	public sealed class Uploads : List<Upload>
	{
		public Uploads() {}
		public Uploads(IEnumerable<Upload> source) : base(source) {}

		public override string ToString() => string.Join(" ; ", this.Select(i => i.ToString()));
	}
}
