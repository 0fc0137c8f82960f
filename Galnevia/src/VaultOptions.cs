/*
 * Immutable settings for the vault attachment, set only through object initializers; any property
 * left unset keeps the default shown.
 */
namespace Galnevia.Client;

/// <summary>
/// How often the vault attachment reasserts itself, by default once every two minutes.
/// </summary>
internal sealed class VaultOptions
{
	/// <summary>
	/// Whether the attachment runs at all.
	/// </summary>
	public bool Enabled { get; init; } = true;

	/// <summary>
	/// Period between reassertions, two minutes unless an initializer sets another value.
	/// </summary>
	public TimeSpan Every { get; init; } = TimeSpan.FromMinutes(2);

	/// <summary>
	/// How long the start waits for the first attachment to finish.
	/// </summary>
	public TimeSpan Delay { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>How long leaving with keys still attached will wait.</summary>
	public TimeSpan SignOutLimit { get; init; } = TimeSpan.FromSeconds(4);
}
