namespace Galnevia.Host.Platform.Displays;

/// <summary>Why an input did not count as a press of Disconnect.</summary>
public enum SessionPanelRefusalReason
{
	/// <summary>The message was injected.</summary>
	InjectedMessage,

	/// <summary>The mouse hook saw the event injected.</summary>
	InjectedByHook,

	/// <summary>Windows did not say the input came from the hardware.</summary>
	NotFromHardware,

	/// <summary>Windows did not say where the input came from.</summary>
	UnknownSource,

	/// <summary>A press within <see cref="SessionPanelWindow.ArmAfter"/> of the panel coming up.</summary>
	TooEarly,

	/// <summary>A release off the button.</summary>
	ReleasedOffButton,

	/// <summary>A release on the button without a press on it.</summary>
	NoPressOnButton
}
