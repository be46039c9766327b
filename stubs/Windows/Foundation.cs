// Stands in for the Windows Runtime (Windows.Foundation async types and their Task bridge):
// each async operation here is a plain Task.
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
    }

    class AsyncInfo<TResult, TProgress> : AsyncInfo, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal AsyncInfo(Task<TResult> task) : base(task) { }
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
