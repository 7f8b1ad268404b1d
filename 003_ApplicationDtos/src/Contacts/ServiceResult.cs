/*
 * A generic service answer: either success carrying a value, or failure carrying the error messages
 * to show the user. Instances are made only through Success and Fail.
 */
namespace Application.Contacts;

/// <summary>A service answer: the value on success, or the errors to show the user.</summary>
public sealed class ServiceResult<T>
{
    public bool Ok { get; private init; }
    public T? Value { get; private init; }
    public IReadOnlyList<string> Errors { get; private init; } = Array.Empty<string>();

    public static ServiceResult<T> Success(T value) => new() { Ok = true, Value = value };
    public static ServiceResult<T> Fail(params string[] errors) => new() { Errors = errors };
}
