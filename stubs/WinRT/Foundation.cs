// Stand-in for the WinRT types of Windows.Foundation that WwanInfo calls (the contracts package is not
// served off Windows): an asynchronous operation with its status and results.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        TResult GetResults();
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> _task;

        public AsyncOperation(Task<TResult> task)
        {
            _task = task;
        }

        public AsyncStatus Status =>
            _task.IsCanceled ? AsyncStatus.Canceled :
            _task.IsFaulted ? AsyncStatus.Error :
            _task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        public TResult GetResults() => _task.Result;
    }
}
