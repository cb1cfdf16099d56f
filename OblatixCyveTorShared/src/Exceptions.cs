namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The thing asked for does not exist (answered 404).
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// The request cannot be carried out as asked (answered 400).
/// </summary>
public class OperationValidationException(string message, string? taskKeyForTaskTypeAlreadyRunning = null) : Exception(message)
{
    public string? TaskKeyForTaskTypeAlreadyRunning { get; } = taskKeyForTaskTypeAlreadyRunning;
}
