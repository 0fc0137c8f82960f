/*
 * Five states are listed; Waiting comes first, so an unset value reads Waiting.
 */
namespace Galnevia.Client.UI;

/// <summary>
/// How far a step has come, as it is shown.
/// </summary>
internal enum StepShown
{
    Waiting,
    Running,
    Done,
    Skipped,
    Failed
}
