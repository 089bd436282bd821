// Stand-in for the Windows Runtime's Windows.Foundation async types and the
// System.Runtime.InteropServices.WindowsRuntime / System.WindowsRuntimeSystemExtensions helpers
// that LANRAVEL.Core calls. The operations are cold: they run when AsTask or await starts them.
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> StartAsync(CancellationToken cancellationToken);
    }

    public interface IAsyncActionWithProgress<TProgress>
    {
        Task StartAsync(CancellationToken cancellationToken, System.IProgress<TProgress> progress);
    }

    /// <summary>
    /// Each StartAsync call runs the body again, so awaiting one operation twice runs its work
    /// twice. A Windows Runtime operation, by contrast, starts once when it is created.
    /// </summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly System.Func<CancellationToken, Task<TResult>> body;

        public AsyncOperation(System.Func<CancellationToken, Task<TResult>> body) => this.body = body;

        public Task<TResult> StartAsync(CancellationToken cancellationToken) => body(cancellationToken);
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncActionWithProgress<TProgress> Run<TProgress>(Func<CancellationToken, IProgress<TProgress>, Task> taskProvider)
            => new AsyncActionWithProgress<TProgress>(taskProvider);

        private sealed class AsyncActionWithProgress<TProgress> : IAsyncActionWithProgress<TProgress>
        {
            private readonly Func<CancellationToken, IProgress<TProgress>, Task> body;

            public AsyncActionWithProgress(Func<CancellationToken, IProgress<TProgress>, Task> body) => this.body = body;

            public Task StartAsync(CancellationToken cancellationToken, IProgress<TProgress> progress) => body(cancellationToken, progress);
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
            => source.StartAsync(cancellationToken);

        public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source, CancellationToken cancellationToken, IProgress<TProgress> progress)
            => source.StartAsync(cancellationToken, progress);

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
            => source.StartAsync(CancellationToken.None).GetAwaiter();
    }
}
