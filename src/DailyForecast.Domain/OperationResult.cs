namespace DailyForecast.Shared;

/// <summary>
/// Outcome of an application-service call: the value on success, a message and errors on failure.
/// </summary>
public sealed class OperationResult<T>
{
    public bool Succeeded { get; private init; }
    public T? Value { get; private init; }
    public string Message { get; private init; } = string.Empty;
    public IReadOnlyList<string> Errors { get; private init; } = [];

    public static OperationResult<T> Ok(T value) => new() { Succeeded = true, Value = value };

    public static OperationResult<T> Fail(string message) => Fail(message, [message]);

    public static OperationResult<T> Fail(string message, IReadOnlyList<string> errors) => new() { Message = message, Errors = errors };
}
