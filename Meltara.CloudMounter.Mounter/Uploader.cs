using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Meltara.CloudMounter.Cloud;
using log4net;

namespace Meltara.CloudMounter.Mounter{
    class Uploader : IDisposable{
        readonly ICloudConnection cloud;
        readonly ILog logger;
        /// <summary>
        /// Keyed by file, so one file has at most one pending upload; every access except Dispose
        /// takes a lock on this dictionary.
        /// </summary>
        Dictionary<File, PendingUpload> pending = new Dictionary<File, PendingUpload>();

        public Uploader(ICloudConnection cloud){
            this.cloud = cloud;
            this.logger = cloud.GetLogger();
        }

        public void StartUpload(string path, File file){
            logger.Info($"Started upload of file at path {path} as {file.Meta}");
            PendingUpload upload;
            lock(pending){
                // A repeat upload of the same file reuses its entry.
                if(!pending.TryGetValue(file, out upload)){
                    pending.Add(file, upload = new PendingUpload(path));
                }
            }
            // Cancelled, waited for and started outside the lock, because Cancel waits on the task
            // and the task itself locks the dictionary when it finishes; an entry that the finished
            // task removed meanwhile is put back.
            upload.Cancel();
            lock(pending){ pending[file] = upload; }
            upload.Start(token => UploadFile(upload, file, token));
        }

        public void CancelAll(){
            List<PendingUpload> uploads;
            lock(pending){
                uploads = new List<PendingUpload>(pending.Values);
            }
            // Waited for outside the lock, which a finishing task takes.
            foreach(var item in uploads){
                item.Cancel();
            }
        }

        async Task UploadFile(PendingUpload upload, File file, CancellationToken cancellationToken){
            await file.UploadAsync(cloud, cancellationToken)
                      .ConfigureAwait(false);
            // A cancelled run leaves its entry alone, so a newer run of the same file keeps it.
            if(cancellationToken.IsCancellationRequested){ return; }
            lock(pending){
                pending.Remove(file);
                upload.Dispose();
            }
            logger.Info($"Sucessfuly uploaded file at path {upload.path} as {file.Meta}");
        }

        public Uploads Serialize() => new Uploads(GetUploads());

        public void Restart(){
            lock(pending){
                foreach(var kv in pending){
                    kv.Value.Start(token => UploadFile(kv.Value, kv.Key, token));
                }
            }
        }

        public void Dispose(){
            foreach(var item in pending.Values){
                item.Dispose();
            }
        }

        IEnumerable<Upload> GetUploads(){
            lock(pending){
                foreach(var kv in pending){
                    var file = kv.Key;
                    var upload = kv.Value;
                    // Fake entries are left out of the saved list.
                    if(file.Meta.IsFake) continue;
                    yield return new Upload(file.LocalPath, upload.path, file.Meta.Id);
                }
            }
        }

        class PendingUpload : IDisposable{
            public readonly string path;
            CancellationTokenSource canceler;
            Task task;

            public PendingUpload(string path){ this.path = path; }

            public void Start(Func<CancellationToken, Task> upload){
                canceler = new CancellationTokenSource();
                var cancellationToken = canceler.Token;
                task = Task.Run(() => upload(cancellationToken), cancellationToken);
            }

            /// <summary>
            /// True only when the task ran to completion, not when it faulted or was cancelled.
            /// </summary>
            public bool IsCompletedSuccessfully() => task?.Status == TaskStatus.RanToCompletion;

            public void Cancel(){
                this.canceler?.Cancel();
                try{
                    this.task?.Wait();
                } catch(AggregateException ex){
                    // Only cancellation is swallowed; any other upload error is rethrown from
                    // Cancel.
                    ex.Handle(e => e is OperationCanceledException);
                }
                Clear();
            }

            public void Dispose() => Clear();

            void Clear(){
                canceler?.Dispose();
                canceler = null;
                task = null;
            }
        }
    }
}
