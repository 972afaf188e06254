/*
 * Runs a background task that connects to the cloud, retrying after Auth.Failed until cancelled,
 * then mounts through Operations and reports the result to onComplete, with HttpRequestException
 * wrapped in Network. Each connection's DriveImpl lives in impl until the mount ends, or until
 * Dispose unmounts the letter and saves pending uploads. IsMounted and onMount follow DriveImpl's
 * completion sources under a lock on this instance.
 */
using log4net;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using DokanNet;
using FileAccess = DokanNet.FileAccess;

using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Cloud.Error;
using Meltara.CloudMounter.Dokan;

namespace Meltara.CloudMounter.Mounter
{
    public sealed class MountedDrive : IMountedDrive, IDisposable
    {
        private readonly Options options;
        private readonly Task task;

        private readonly CancellationTokenSource canceller = new CancellationTokenSource();
        private DriveImpl impl;
        private readonly Action<bool> onMount;

        public MountedDrive(bool write_protected, Options options, Action<bool> onMount, Action<Exception> onComplete)
        {
            this.options = options;
            this.onMount = onMount;

            // If the token is cancelled before the delegate starts, Task.Run cancels the task and
            // onComplete is never called.
            task = Task.Run(async () => {
                try {
                    // When cancellation ends the loop, onComplete still receives null.
                    while(!canceller.IsCancellationRequested)
                    {
                        try
                        {
                            var cloud = await options.CloudOptions.ConnectAsync().ConfigureAwait(false);

                            connected(cloud);
                            break;
                        }
                        catch (Auth.Failed) { }
                    }

                    onComplete?.Invoke(null);
                }
                catch (HttpRequestException ex) {
                    onComplete?.Invoke(new Network(ex));
                }
                catch (Exception ex)
                {
                    onComplete?.Invoke(ex);
                }
            }, canceller.Token);

            void connected(ICloudConnection cloud)
            {
                try
                {
                    var mounted = new TaskCompletionSource<DriveImpl>();
                    var unmounted = new TaskCompletionSource<bool>();
                    // The unmount continuation is attached only after the mount continuation runs,
                    // so OnMount(false) can never come before OnMount(true); ExecuteSynchronously
                    // runs both on the completing thread.
                    mounted.Task.ContinueWith(_ => { OnMount(true); unmounted.Task.ContinueWith(__ => OnMount(false), TaskContinuationOptions.ExecuteSynchronously); }, TaskContinuationOptions.ExecuteSynchronously);
                    impl = new DriveImpl(cloud, mounted, unmounted, options.Uploads);
                    var operations = new Operations(options, impl, LogManager.GetLogger("dokan"));

                    operations.Mount(write_protected, options.CloudOptions);
                    if (operations.Exception != null)
                        throw operations.Exception;
                }
                finally
                {
                    // Runs even when the mount throws, so impl is disposed and nulled on every
                    // exit.
                    ClearImpl();
                }
            }
        }


        public void Dispose()
        {
            canceller.Cancel();

            lock (this)
            {
                if (impl != null)
                {
                    DokanNet.Dokan.Unmount(options.Letter[0]);
                    // Pending uploads are stored back into options, which a later DriveImpl
                    // receives through options.Uploads.
                    options.Uploads = impl.StopUploads();
                }

                // ClearImpl locks this again; Monitor locks are reentrant, so this does not
                // deadlock.
                ClearImpl();
            }
        }

        private void ClearImpl()
        {
            lock (this)
            {
                impl?.Dispose();
                impl = null;
            }
        }

        public void Unmount() => Dispose();

        public Task Task => task;

        /// <summary>
        /// Null whenever no DriveImpl is live, whether before connecting or after ClearImpl.
        /// </summary>
        public Crypto.IFolderAPI CryptoApi => impl;

        public bool IsMounted { get; private set; }
        private void OnMount(bool mounted)
        {
            lock(this)
            {
                IsMounted = mounted;
                onMount?.Invoke(mounted);
            }
        }
    }
}
