// Stand-in for UnityEngine.ResourceManagement's AsyncOperationHandle (not the real engine): an already-finished load.
namespace UnityEngine.ResourceManagement.AsyncOperations;

public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

public struct AsyncOperationHandle<TObject>
{
    public AsyncOperationHandle(TObject result, bool succeeded)
    {
        Result = result;
        Status = succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
    }

    public TObject Result { get; }
    public AsyncOperationStatus Status { get; }

    /// <summary>
    /// Returns Result at once, since the handle is always finished, while in Addressables this
    /// blocks until the load completes.
    /// </summary>
    public TObject WaitForCompletion() => Result;
}
