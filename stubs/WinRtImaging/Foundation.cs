// Stands in for the WinRT Windows.Foundation types (IAsyncOperation, IAsyncAction, Size) and the
// AsTask extensions of System.WindowsRuntimeSystemExtensions: an operation here is a running Task.
namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        internal Task<TResult> Task { get; }
    }

    public interface IAsyncAction
    {
        internal Task Task { get; }
    }

    internal sealed class Operation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        Task<TResult> IAsyncOperation<TResult>.Task => task;

        public static Operation<TResult> Run(Func<TResult> work) => new(System.Threading.Tasks.Task.Run(work));
    }

    internal sealed class AsyncAction(Task task) : IAsyncAction
    {
        Task IAsyncAction.Task => task;
    }

    public readonly record struct Size(double Width, double Height);
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) =>
            Abandonable(source.Task).WaitAsync(cancellationToken);

        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken) =>
            Abandonable(source.Task).WaitAsync(cancellationToken);

        /// <summary>A cancelled wait leaves the work running, as WinRT does; its late failure is observed here.</summary>
        private static T Abandonable<T>(T task) where T : Task
        {
            task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }
    }
}
