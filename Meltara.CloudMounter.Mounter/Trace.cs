/*
 * Trace gathers one Dokan call's flags, path, parameters and result. Tracer logs it and returns
 * its status, so an operation can log and return in a single step.
 */
using DokanNet;
using log4net;
using log4net.Core;
using System;
using System.Runtime.CompilerServices;

namespace Meltara.CloudMounter.Mounter
{
    internal struct Result
    {
        /// <summary>
        /// Default value: status zero, which is success, and no exception.
        /// </summary>
        public static readonly Result Success;

        public NtStatus Status;
        public Exception Exception;

        public bool IsSuccess
        {
            // A success status with an exception attached still counts as failure.
            get { return Status == DokanResult.Success && Exception == null; }
        }
    }

    internal class Trace
    {
        public readonly DokanFileInfo info;

        public readonly string method;

        public string path;

        public string parameters;

        public Result result;

        public Level level;

        public Trace(DokanFileInfo info, NtStatus status, [CallerMemberName] string method = "") : this(info, method)
        {
            result = new Result() { Status = status };
        }

        public Trace(DokanFileInfo info, [CallerMemberName] string method = "")
        {
            this.info = info;
            this.method = method;
            this.level = Level.Trace;
        }

        public override string ToString()
        {
            // Example: a file opened for synchronous I/O with nothing else set gives ".F..S."
            // followed by the context's identity hash as eight hex digits and the process id
            // padded to five characters. The write-to-end flag adds two characters, " W", so the
            // width changes.
            var context =
                (info.DeleteOnClose ? "X" : ".") +
                (info.IsDirectory ? "D" : "F") +
                (info.NoCache ? "c" : ".") +
                (info.PagingIo ? "P" : ".") +
                (info.SynchronousIo ? "S" : ".") +
                (info.WriteToEndOfFile ? " W" : ".") +
                RuntimeHelpers.GetHashCode(info.Context).ToString("x8") +
                info.ProcessId.ToString().PadLeft(5);
            var param = parameters == null ? "" : " " + parameters;
            // A "!" after the status marks a failed call.
            var error = result.Status == DokanResult.Success ? "" : "!";
            return $"{context} {method.PadRight(20)} {path}{param} -> {result.Status}{error}";
        }
    }

    internal class Tracer
    {
        public readonly ILog logger;

        public Tracer(ILog logger)
        {
            this.logger = logger;
        }

        public NtStatus Add(Trace trace)
        {
            var str = trace.ToString();

            // Calls that carry an exception always log at Warn, whatever level the trace holds.
            if(trace.result.Exception != null)
                logger.Warn(str, trace.result.Exception);
            else
                logger.Logger.Log(null, trace.level, str, null);

            return trace.result.Status;
        }
    }
}
