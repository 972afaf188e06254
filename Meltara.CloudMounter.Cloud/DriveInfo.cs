using System.Runtime.Serialization;

namespace Meltara.CloudMounter.Cloud {
	/// <summary>
	/// Space of a drive in bytes; a figure the cloud does not report is null.
	/// </summary>
	[DataContract]
	public sealed class DriveInfo {
		[DataMember(Name = "used")]
		public readonly long? Used;
		[DataMember(Name = "free")]
		public readonly long? Free;
		[DataMember(Name = "total")]
		public readonly long? Total;

		public DriveInfo(long? used, long? free, long? total) {
			Used = used;
			Free = free;
			Total = total;
		}
	}
}
