namespace Galnevia.Client.Input;

/// <summary>What a key press means on the wire.</summary>
/// <remarks>
/// The protocol sends keys by scan code, not by character, so that the guest gives the key whatever meaning it has on its own layout.
///
/// The virtual key code does not travel. It appears here so that shortcuts can be recognised before the key is sent.
/// </remarks>
public readonly record struct KeyTransition(ushort ScanCode, bool Extended, bool Up, int VirtualKey = 0)
{
	/// <summary>The identifier of the key, combining scan code and extension.</summary>
	public int Id => ScanCode | (Extended ? 256 : 0);
}
