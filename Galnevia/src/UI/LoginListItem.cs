/*
 * One entry of the login drop-down: what picking it asks for, and the login when it is one.
 */
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>An entry of <see cref="LoginList"/>; <see cref="Login"/> is set for <see cref="LoginListAction.Login"/> only.</summary>
internal sealed record LoginListItem(LoginListAction Action, WindowsLogin? Login);
