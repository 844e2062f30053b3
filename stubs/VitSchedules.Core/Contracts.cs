// Replacement for VitSchedules.Core (the maker's other product, not available): Contracts and Infra, the
// success-or-failure value the pane host returns to the engine and the engine's own localizer.
namespace VitSchedules.Core.Contracts
{
    /// <summary>"No value": the payload of a Result that only says done or failed.</summary>
    public readonly struct Unit
    {
        public static Unit Value => default;
    }

    /// <summary>An immutable success-or-failure value.</summary>
    public sealed class Result<T>
    {
        private Result(bool ok, T value, string errorCode, string message, string detail)
        {
            Ok = ok;
            Value = value;
            ErrorCode = errorCode;
            Message = message;
            Detail = detail;
        }

        public bool Ok { get; }
        public T Value { get; }
        public string ErrorCode { get; }
        /// <summary>A user-facing sentence.</summary>
        public string Message { get; }
        /// <summary>A diagnostic token (an exception type name or a short code), or null.</summary>
        public string Detail { get; }

        public static Result<T> Success(T value) => new Result<T>(true, value, null, null, null);

        public static Result<T> Failure(string errorCode, string message, string detail = null) =>
            new Result<T>(false, default(T), errorCode, message ?? "", detail);
    }

    public static class Result
    {
        public static Result<Unit> Success() => Result<Unit>.Success(Unit.Value);

        public static Result<Unit> Failure(string errorCode, string message, string detail = null) =>
            Result<Unit>.Failure(errorCode, message, detail);
    }
}

namespace VitSchedules.Core.Infra
{
    /// <summary>
    /// The engine's localizer. Its string tables are part of the engine, which is not available, so
    /// every key reads as itself.
    /// </summary>
    public static class L
    {
        public static string T(string key) => key ?? "";
    }
}
