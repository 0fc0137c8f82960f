/*
 * Turns setup messages into single JSON lines and back, for the elevated setup process and the
 * GUI. Progress and Outcome build a SetupMessage from a SetupProgress or SetupResult, and Write
 * serializes it. On the other end, Read parses a line, then ToProgress or ToResult rebuild the
 * typed value. Each reading stage returns null instead of throwing on input it cannot use, so the
 * caller can simply drop that line. Write and Read share one set of options, so field names match
 * in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// The setup protocol: newline-delimited JSON over the private elevation pipe. Deliberately sparse. There is no
/// desired-state field, no file bytes or persisted summary content, no configuration value of any kind -- the wire
/// carries resolved references and outcomes only. That also removes any way for the unprivileged GUI to hand the
/// elevated side a value to place somewhere host-visible.
/// </summary>
/// <remarks>
/// <para>
/// Like <see cref="Supervision.SupervisionMessage"/> this codec is cross-platform: the wire format is unit-tested on
/// Linux even though the pipe only exists on Windows.
/// </para>
/// </remarks>
public sealed record SetupMessage
{
    // On the wire these are terse discriminators, because the outer envelope's T is already L/E and a setup message has
    // no protocol version to protect -- both ends build from one tree, so a mismatch is a bug, not a negotiation.
    [JsonPropertyName("t")]
    public string Type { get; init; } = string.Empty;

    public string? Step { get; init; }

    public string? State { get; init; }

    public string? Detail { get; init; }

    public string? Code { get; init; }

    /// <summary>
    /// Carries the SetupExit as its integer value; ToResult rejects a number that no SetupExit
    /// member has.
    /// </summary>
    public int? Exit { get; init; }

    public string? DeviceId { get; init; }

    public string? ReplacedDeviceId { get; init; }

    /// <summary>
    /// Prints only Type, Step, State and Exit, so Detail, Code and the device ids never appear in
    /// this text.
    /// </summary>
    public override string ToString() => $"{nameof(SetupMessage)} {{ Type = {Type}, Step = {Step}, State = {State}, Exit = {Exit} }}";
}

/// <summary>
/// JSON encode/decode for the setup protocol. Preserves <see cref="SetupProgress.Detail"/> so the GUI shows wire failures
/// rather than silently wedging.
/// </summary>
public static class SetupProtocol
{
    /// <summary>
    /// These are the values for SetupMessage.Type, and only Step and Result are accepted by
    /// ToProgress and ToResult. A trailing question mark marks the request form of start and code.
    /// </summary>
    public const string Step = "step";
    public const string Log = "log";
    public const string StartRequest = "start?";
    public const string Start = "start";
    public const string Stop = "stop";
    public const string CodeRequest = "code?";
    public const string Code = "code";
    public const string Result = "result";

    /// <summary>
    /// This limit counts string characters, so Read parses a line of 8192 characters and drops one
    /// of 8193 before parsing.
    /// </summary>
    public const int MaxLineLength = 8 * 1024;

    /// <summary>
    /// The Web defaults give camelCase names such as deviceId and match names case-insensitively on
    /// read. Nulls are left out when writing, so a progress line carries only t, step, state and
    /// any detail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Encode a message as one wire line, without the trailing newline.
    /// </summary>
    public static string Write(SetupMessage message) => JsonSerializer.Serialize(message, Json);

    /// <summary>
    /// Builds a <see cref="SetupMessage.Step"/> message from a <see cref="SetupProgress"/>.
    /// </summary>
    public static SetupMessage Progress(SetupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        return new SetupMessage
        {
            Type = Step,
            Step = progress.Step.ToString(),
            State = progress.State.ToString(),
            Detail = progress.Detail,
        };
    }

    /// <summary>
    /// Builds a result message from a <see cref="SetupResult"/>. <see cref="SetupResult.Detail"/> and all optional fields are
    /// preserved so the GUI can learn the exit and provisioning outcome.
    /// </summary>
    public static SetupMessage Outcome(SetupResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return new SetupMessage
        {
            Type = Result,
            Exit = (int)result.Exit,
            Detail = result.Detail,
            DeviceId = result.DeviceId,
            ReplacedDeviceId = result.ReplacedDeviceId
        };
    }

    /// <summary>Decode one line, or null when it is not a setup message -- the pipe is not ours alone, so junk is skipped.</summary>
    public static SetupMessage? Read(string line)
    {
        if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLineLength)
        {
            return null;
        }

        try
        {
            SetupMessage? message = JsonSerializer.Deserialize<SetupMessage>(line, Json);
            // A literal null line deserializes to null, and a line without t leaves Type empty;
            // both count as not a setup message.
            return string.IsNullOrEmpty(message?.Type) ? null : message;
        }
        catch (JsonException)
        {
            // Malformed JSON or a field of the wrong type throws JsonException here, and the
            // caller gets null instead of the exception.
            return null;
        }
    }

    /// <summary>
    /// Rebuild the progress on the GUI side of the pipe. Null for a message that is not progress, or whose step or state
    /// is unknown to this build -- a newer elevated service must not wedge an older GUI on an enum it cannot name.
    /// </summary>
    public static SetupProgress? ToProgress(SetupMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // This Enum.TryParse overload is case-sensitive and fails on a null field, so a step
        // message that lacks step or state is dropped just like one that names an unknown member.
        if (message.Type != Step
            || !Enum.TryParse(message.Step, out SetupStep step)
            || !Enum.TryParse(message.State, out SetupStepState state))
        {
            return null;
        }

        return new SetupProgress(step, state, message.Detail);
    }

    /// <summary>
    /// Rebuild the outcome. Type is the discriminator. Null for a message that names no exit, or for a code this build
    /// does not know.
    /// </summary>
    public static SetupResult? ToResult(SetupMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // For example, an exit of 99 that no SetupExit member has yields null, as does a result
        // with no exit at all.
        if (message.Type != Result
            || message.Exit is not { } exit
            || !Enum.IsDefined(typeof(SetupExit), exit))
        {
            return null;
        }

        return new SetupResult((SetupExit)exit, message.Detail, message.DeviceId, message.ReplacedDeviceId);
    }
}
