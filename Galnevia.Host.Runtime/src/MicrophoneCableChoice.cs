/*
 * Names the virtual audio cable a redirected microphone uses; JSON reads and writes it through
 * MicrophoneCableChoiceConverter.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Host.Runtime;

/// <summary>Which virtual audio cable a redirected microphone uses.</summary>
[JsonConverter(typeof(MicrophoneCableChoiceConverter))]
public enum MicrophoneCableChoice
{
    Auto = 0,
    Galnevia = 1,
    VbCable = 2,
    Steam = 3,
}
