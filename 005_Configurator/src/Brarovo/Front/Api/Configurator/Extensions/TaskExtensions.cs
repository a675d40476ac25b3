using System;
using System.Threading.Tasks;
using Trace = System.Diagnostics.Trace;

namespace Brarovo.Front.Api.Configurator.Extensions
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// The returned task ends when <paramref name="task"/> ends and never faults nor cancels: each
        /// exception of a faulted task goes to the action <paramref name="handler"/> picks for it (traced
        /// when there is none); a cancelled task ends quietly.
        /// </summary>
        public static Task WithExceptionsHandler(this Task task, Func<Exception, Action> handler = null)
        {
            return task.ContinueWith(t =>
            {
                if (!t.IsFaulted)
                    return;

                foreach (var e in t.Exception.Flatten().InnerExceptions)
                    try
                    {
                        (handler?.Invoke(e) ?? (() => Trace.TraceError($"Background task failed: {e}")))();
                    }
                    catch (Exception handlerError)
                    {
                        Trace.TraceError($"Exception handler failed: {handlerError}");
                    }
            }, TaskScheduler.Default);
        }
    }
}
