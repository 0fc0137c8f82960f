namespace Galnevia.Client.Shell;

/// <summary>
/// Where signing in stands, what the host answered to the latest try,
/// and the words to show for it.
/// </summary>
internal sealed record SignInState(SignInStage Stage, SignInProblem Problem = SignInProblem.None, string Text = "");
