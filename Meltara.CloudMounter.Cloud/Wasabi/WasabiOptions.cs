/*
 * Registers Wasabi as a cloud kind that reuses the S3 options and changes only the service
 * endpoint. CloudImpl is the factory and display-name source, exposed through CLOUD and GetCloud.
 * A string extension also tests bucket names.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Meltara.CloudMounter.Cloud.S3;

namespace Meltara.CloudMounter.Cloud.Wasabi {
	[DataContract(Name = "wasabi")]
	public sealed class WasabiOptions : Options {
		/// <summary>
		/// The new keyword hides the base KIND and CLOUD, so references through this type get
		/// Wasabi's values, and the GetCloud override covers instance calls.
		/// </summary>
		public new const string KIND = "wasabi";

		private sealed class CloudImpl : ICloud {
			public string Kind {
				get {
					return KIND;
				}
			}

			public Task<BasicOptions> CreateOptionsAsync() {
				return Task.FromResult<BasicOptions>(new WasabiOptions());
			}

			public string GetHumanReadableKind(ILocalizer localizer) {
				return localizer.Localize("Wasabi");
			}
		}

		public static new readonly ICloud CLOUD = new CloudImpl();

		public override ICloud GetCloud() {
			return CLOUD;
		}

		protected override string GetServiceUrl() {
			return "https://s3.wasabisys.com";
		}
	}

    public static class String_IsValidS3BucketName {
        public static bool IsValidS3BucketName(this string @this) {
            // "/" is the root placeholder, not a bucket. "  " gives false and "data" gives true.
            return String.IsNullOrWhiteSpace(@this) == false && @this != "/";
        }
    }
}
