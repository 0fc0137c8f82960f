namespace Galnevia.Client.UI;

/// <summary>What a question is put to the user with, and which way counts as yes.</summary>
/// <remarks>
/// The two are set together or not at all, so the answer read back always matches the
/// buttons shown.
/// </remarks>
internal readonly record struct QuestionBox(
    MessageBoxButtons Buttons, MessageBoxDefaultButton Default, DialogResult Yes)
{
    /// <summary>A prompt that only exists because somebody just asked for something.</summary>
    public static QuestionBox AfterAClick { get; } =
        new(MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2, DialogResult.Yes);

    /// <summary>A question for its own sake - there is no Yes and No, only OK or Cancel.</summary>
    public static QuestionBox Unprompted { get; } =
        new(MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button2, DialogResult.OK);
}
