/*
 * Errors wrapping a cloud failure: access denied, or a network error from an HttpRequestException
 * kept as InnerException.
 */
using System;
using System.Net.Http;

namespace Meltara.CloudMounter.Cloud.Error {
	public class AccessDenied : Exception {
		public AccessDenied(Exception inner) : base("Access denied", inner) { }
	}

	public class Network : Exception {
		public Network(HttpRequestException inner) : base("Network error", inner) { }
	}
}
