/*
 * A kept Windows login as the lists show it: the login and the names of the PCs that sign in with
 * it, already sorted by whoever builds it.
 */
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>One login of the store with the PCs that use it.</summary>
internal sealed record LoginShown(WindowsLogin Login, IReadOnlyList<string> UsedBy);
