/*
 * Represents an operation outcome as a value. The generic record struct carries either a result or
 * error texts, plus a status code. The plain one carries only a flag and a message. Instances
 * built through the static Success and Error factories get every property set together, so
 * IsSuccess agrees with which fields are filled.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalteVan.Communicator.BusinessLogic.Models
{
    public record struct ActionResult<T>
    {
#pragma warning disable CS8775 // Member must have a non-null value when exiting in some condition.
        public bool IsSuccess { get; init; }
        
        public int StatusCode { get; init; }
        [MemberNotNullWhen(true, nameof(Result))]
        [MemberNotNullWhen(false, nameof(FullMessage), nameof(ShortMessage))]
        [MaybeNull]
        public T Result { get; init; }
        [MemberNotNullWhen(false, nameof(Result))]
        [MemberNotNullWhen(true, nameof(ShortMessage))]
        public string? FullMessage { get; init; }
        [MemberNotNullWhen(false, nameof(Result))]
        [MemberNotNullWhen(true, nameof(FullMessage))]
        public string? ShortMessage { get; init; }

        /// <summary>
        /// Leaves both messages null; StatusCode is 0 unless passed.
        /// </summary>
        public static ActionResult<T> Success(T result, int statusCode = 0)
            => new()
            {
                IsSuccess = true,
                Result = result,
                FullMessage = null,
                ShortMessage = null,
                StatusCode = statusCode
            };

        /// <summary>
        /// One text fills both messages, so Error("timeout") gives FullMessage and ShortMessage
        /// both "timeout"; Result becomes default, which is null for reference types.
        /// </summary>
        public static ActionResult<T> Error(string error, int statusCode = 0)
            => new()
            {
                IsSuccess = false,
                Result = default,
                FullMessage = error,
                ShortMessage = error,
                StatusCode = statusCode
            };

        /// <summary>
        /// Keeps a detailed text apart from a brief one.
        /// </summary>
        public static ActionResult<T> Error(string fullError, string shortError, int statusCode = 0)
            => new()
            {
                IsSuccess = false,
                Result = default,
                FullMessage = fullError,
                ShortMessage = shortError,
                StatusCode = statusCode
            };
    }

    /// <summary>
    /// Has no result or status code; Message is null on success and holds the error text on
    /// failure.
    /// </summary>
    public record struct ActionResult
    {
        public bool IsSuccess { get; init; }
        public string? Message { get; init; }
        
        public static ActionResult Success()
            => new() { IsSuccess = true, Message = null };

        public static ActionResult Error(string error)
            => new() { IsSuccess = false, Message = error };
    }

#pragma warning restore CS8775
}
