/*
 * Guard notices carry a warning flag and text; options default to one-second self-checks and 500
 * ms echo timeouts.
 */
using Galnevia.Protocol;

namespace Galnevia.Host.Platform.Input;

public readonly record struct InputGuardNotice(bool Warning, string Text);

public sealed record InputGuardOptions
{
    public TimeSpan SelfCheckInterval { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan EchoTimeout { get; init; } = TimeSpan.FromMilliseconds(500);
}
