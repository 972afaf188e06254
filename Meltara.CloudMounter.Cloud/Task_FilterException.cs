/*
 * Lets a caller turn a task's fault into its own error type, and copies streams with cancellation
 * through the usual 81920-byte copy buffer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud {
	public static class Task_FilterException {
		/// <summary>
		/// On a fault, check may throw its own error for it; else the fault stands as it is.
		/// </summary>
		public static async Task FilterException(this Task task, Action<Exception> check) {
			try {
				await task.ConfigureAwait(false);
			} catch(Exception e) {
				check(e);
				// A bare throw rethrows the caught exception with its original stack trace.
				throw;
			}
		}

		public static async Task<T> FilterException<T>(this Task<T> task, Action<Exception> check) {
			try {
				return await task.ConfigureAwait(false);
			} catch(Exception e) {
				check(e);
				throw;
			}
		}
	}

	public static class Stream_CopyToAsync {
		public static Task CopyToAsync(this Stream source, Stream destination, CancellationToken cancellationToken)
			=> source.CopyToAsync(destination, 81920, cancellationToken);

		public static async Task CopyToAsync(this Task<Stream> source, Stream destination, CancellationToken cancellationToken) {
			// The stream the task yields is disposed once copied, also when the copy fails or is
			// cancelled.
			using(var stream = await source.ConfigureAwait(false))
				await stream.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
		}
	}
}
