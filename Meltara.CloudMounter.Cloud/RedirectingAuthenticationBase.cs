using System;

namespace Meltara.CloudMounter.Cloud {
	/// <summary>
	/// A sign-in in a browser page that ends by navigating to the redirect URI, from which TryParse
	/// takes the result.
	/// </summary>
	public abstract class RedirectingAuthenticationBase<T> {
		protected abstract Uri AuthorizingUri { get; }

		protected abstract string RedirectUriString { get; }

		/// <summary>
		/// False rejects the redirect, and the page stays open.
		/// </summary>
		protected abstract bool TryParse(Uri redirectUri, out T value);

		/// <summary>
		/// What TryParse takes from the first redirect it accepts; default when the page is closed
		/// without one.
		/// </summary>
		public T Run(IRedirectAuthenticatorUI ui) {
			var result = default(T);
			var redirect = new Uri(RedirectUriString).GetLeftPart(UriPartial.Path);
			ui.Navigate(AuthorizingUri, uri => uri.GetLeftPart(UriPartial.Path) == redirect && TryParse(uri, out result));
			return result;
		}
	}
}
