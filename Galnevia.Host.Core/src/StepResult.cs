namespace Galnevia.Host.Core;

using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol;

/// <summary>
/// The untyped outcome, for steps with no value of their own.
/// </summary>
/// <param name="Status">What happened.</param>
/// <param name="Error">The reason, for <c>Failed</c>.</param>
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces",
    Justification = "Reads as the steps use it (StepResult<T>, .Value); there is no .NET type it collides with.")]
public readonly record struct StepResult(StepStatus Status, string? Error = null)
{
    /// <summary>The step completed.</summary>
    public static StepResult Success { get; } = new(StepStatus.Succeeded);

    /// <summary>Whether the step completed.</summary>
    public bool Succeeded => Status == StepStatus.Succeeded;

    /// <summary>A failed outcome with its reason.</summary>
    /// <param name="error">Why.</param>
    public static StepResult Failure(string error) => new(StepStatus.Failed, error);

    /// <summary>A timed-out outcome.</summary>
    /// <param name="error">Why, if stated.</param>
    public static StepResult Timeout(string? error = null) => new(StepStatus.TimedOut, error);

    /// <summary>A success carrying its value.</summary>
    /// <typeparam name="T">Its type.</typeparam>
    /// <param name="value">What it produced.</param>
    public static StepResult<T> From<T>(T value) => new(StepStatus.Succeeded, value, null);
}

/// <summary>
/// Outcome of one preparation step carrying a value.
/// </summary>
/// <typeparam name="T">The value's type.</typeparam>
public readonly record struct StepResult<T>(StepStatus Status, T? Value, string? Error)
{
    /// <summary>Whether the step completed.</summary>
    public bool Succeeded => Status == StepStatus.Succeeded;

    /// <summary>A failed outcome with its reason.</summary>
    /// <param name="error">Why.</param>
    public static StepResult<T> Failure(string error) => new(StepStatus.Failed, default, error);

    /// <summary>A timed-out outcome.</summary>
    /// <param name="error">Why, if stated.</param>
    public static StepResult<T> Timeout(string? error = null) => new(StepStatus.TimedOut, default, error);

    /// <summary>
    /// The outcome reduced to its status, for steps that produce nothing of their own.
    /// </summary>
    public StepResult WithoutValue() => new(Status, Error);
}
