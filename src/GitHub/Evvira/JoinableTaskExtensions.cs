using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace GitHub.Evvira
{
    internal static class JoinableTaskExtensions
    {
        /// <summary>
        /// Lets a task run on unobserved; a fault is reported under entityName, while a
        /// cancellation is expected and dropped.
        /// </summary>
        public static void FileAndForgetForEvvira(this JoinableTask joinableTask, string entityName, string description = null)
        {
            _ = joinableTask.Task.ContinueWith(
                t =>
                {
                    var exception = t.Exception.InnerException ?? t.Exception;
                    if (exception is not OperationCanceledException)
                    {
                        Diagnostics.Reporting.ReportError(description == null ? entityName : entityName + ": " + description, exception);
                    }
                },
                default,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
    }
}
