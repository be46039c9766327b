// Stands in for the Windows Runtime (Windows.Foundation async types and their Task bridge):
// each async operation here is a plain Task.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction { }
    public interface IAsyncOperation<TResult> { }
    public interface IAsyncOperationWithProgress<TResult, TProgress> { }
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    class AsyncInfo : IAsyncAction
    {
        internal Task Task;
        internal AsyncInfo(Task task) { Task = task; }

        /// <summary>
        /// Runs the blocking work on a thread of its own: like the Windows Runtime's, these
        /// operations never wait for the caller's thread pool, which Begin/End callers fill.
        /// </summary>
        internal static AsyncInfo Run(Action work)
        {
            return new AsyncInfo(Task.Factory.StartNew(work, TaskCreationOptions.LongRunning));
        }
    }

    class AsyncInfo<TResult, TProgress> : AsyncInfo, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal AsyncInfo(Task<TResult> task) : base(task) { }

        internal static AsyncInfo<TResult, TProgress> Run(Func<TResult> work)
        {
            return new AsyncInfo<TResult, TProgress>(Task.Factory.StartNew(work, TaskCreationOptions.LongRunning));
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source)
        {
            return ((AsyncInfo)source).Task;
        }

        /// <summary>
        /// A cancelled token ends the returned task with TaskCanceledException.
        /// </summary>
        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken)
        {
            return Task.WhenAny(source.AsTask(), Task.Delay(Timeout.Infinite, cancellationToken)).Unwrap();
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return (Task<TResult>)((AsyncInfo)source).Task;
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return (Task<TResult>)((AsyncInfo)source).Task;
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
