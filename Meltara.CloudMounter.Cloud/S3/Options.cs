using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Meltara.CloudMounter.Cloud.Wasabi;

namespace Meltara.CloudMounter.Cloud.S3 {
	/// <summary>
	/// An S3 account. Bucket "/" or none shows every bucket as a top folder; a bucket name roots
	/// the drive in that bucket.
	/// </summary>
	[DataContract(Name = KIND)]
	public class Options : CloudOptions {
		public const string KIND = "s3";

		/// <summary>
		/// When set, the service URL of every S3 and Wasabi connection (a server on this machine),
		/// reached path-style; read when a client is made.
		/// </summary>
		public const string SERVICE_URL = "MELTARA_S3_SERVICE_URL";

		private sealed class CloudImpl : ICloud {
			public string Kind => KIND;

			public Task<BasicOptions> CreateOptionsAsync() => Task.FromResult<BasicOptions>(new Options());

			public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Amazon S3");
		}

		public static readonly ICloud CLOUD = new CloudImpl();

		private string accessKey;

		/// <summary>
		/// The access key also names the account.
		/// </summary>
		[DataMember(Name = "accessKey")]
		public string AccessKey {
			get => accessKey;
			set => Id = User = accessKey = value;
		}
		[DataMember(Name = "secretKey")]
		public string SecretKey;
		[DataMember(Name = "bucket")]
		public string Bucket;
		[DataMember(Name = "buckets")]
		public List<string> Buckets;

		public override ICloud GetCloud() => CLOUD;

		public override bool IsConfigured => !string.IsNullOrEmpty(AccessKey) && !string.IsNullOrEmpty(SecretKey);

		public override Cloud.PrefsEditor CreatePrefsEditor(IPreferences preferences) => new PrefsEditor(preferences);

		/// <summary>
		/// Null for the SDK's own address of the region.
		/// </summary>
		protected virtual string GetServiceUrl() => null;

		internal AmazonS3Client CreateClient() {
			var url = Environment.GetEnvironmentVariable(SERVICE_URL);
			var config = new AmazonS3Config { ForcePathStyle = !string.IsNullOrEmpty(url) };
			url = config.ForcePathStyle ? url : GetServiceUrl();
			if(url == null) {
				config.RegionEndpoint = RegionEndpoint.USEast1;
			} else {
				config.ServiceURL = url;
				config.AuthenticationRegion = "us-east-1";
			}
			return new AmazonS3Client(AccessKey, SecretKey, config);
		}

		/// <summary>
		/// Fills Buckets with the account's buckets.
		/// </summary>
		public void Update() {
			using(var client = CreateClient())
				Buckets = client.ListBucketsAsync().GetAwaiter().GetResult().Buckets.Select(b => b.BucketName).ToList();
		}

		protected override Task<ICloudConnection> ConnectToCloud()
			=> Task.FromResult<ICloudConnection>(new Connection(this, CreateClient(), Bucket.IsValidS3BucketName() ? Bucket : null));
	}
}
