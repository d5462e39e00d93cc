namespace PriroNor.Domain.Abstractions;

/// <summary>The outcome of an operation: success, or a user-facing error with an optional code.</summary>
public class Result
{
    protected Result(bool isSuccess, string? error, string? errorCode)
    {
        IsSuccess = isSuccess;
        Error = error;
        ErrorCode = errorCode;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    public string? Error { get; }

    public string? ErrorCode { get; }

    public static Result Success() => new(true, null, null);

    public static Result Failure(string error, string? errorCode = null) => new(false, error, errorCode);
}

/// <summary>The outcome of an operation that yields a value on success.</summary>
public sealed class Result<T> : Result
{
    private Result(bool isSuccess, T value, string? error, string? errorCode)
        : base(isSuccess, error, errorCode)
    {
        Value = value;
    }

    public T Value { get; }

    public static Result<T> Success(T value) => new(true, value, null, null);

    public new static Result<T> Failure(string error, string? errorCode = null) => new(false, default!, error, errorCode);
}
