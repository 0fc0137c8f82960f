/*
 * Carries the reason an update could not be applied, next to the usual message and inner
 * exception, so code that catches it can tell a PolicyBlocked restart from any other failure by
 * reading Problem.
 */
using System;

namespace Galnevia.Client.Updates;

/// <summary>
/// Applying an update did not result in a replaced executable.
///
/// What the exception adds for the tray and a dialog is the <see cref="Problem"/>:
/// whether the cause was a <see cref="UpdateProblem.PolicyBlocked"/>
/// restart (the operating system said no - explain it) or an arbitrary failure.
/// </summary>
internal sealed class UpdateNotAppliedException : Exception
{
    /// <summary>Creates the exception with the specified problem reason.</summary>
    public UpdateNotAppliedException(
        UpdateProblem problem,
        string message,
        Exception? inner = null)
        : base(message, inner)
    {
        // Problem is set once here and cannot change afterwards.
        Problem = problem;
    }

    /// <summary>The reason the update was not applied.</summary>
    public UpdateProblem Problem { get; }
}
