/*
 * Result objects returned by the Firebase services. Each holds a success flag and a message that
 * stays empty when none is given. The generic form adds an Output value, which the storage service
 * leaves as default(T) on failure.
 */
namespace Prirarix.Runtime.FirebaseCore
{
    public class OperationResult
    {
        public bool IsSuccess { get; private set; }
        public string Message { get; private set; } = string.Empty;

        public OperationResult(bool success)
        {
            IsSuccess = success;
        }
        
        public OperationResult(bool success, string message)
        {
            IsSuccess = success;
            Message = message;
        }
    }

    public class OperationResultWithOutput<T> : OperationResult
    {
        public T Output { get; private set; }

        public OperationResultWithOutput(bool isSuccess, T output) : base(isSuccess)
        {
            Output = output;
        }
        
        public OperationResultWithOutput(bool isSuccess, string message, T output) : base(isSuccess, message)
        {
            Output = output;
        }
    }
}
