namespace Lorvalor.Protocol;

/// <summary>
/// What the keyboard panel sends for each key: a Set-1 scan code, an extended flag, and
/// a direction. A make and a break, so a held key stays held remotely and OS repeat does
/// the rest.
/// </summary>
public readonly record struct KeyAction(ushort Scan, bool Extended, bool Down)
{
	/// <summary>
	/// An extended scan code 0x48 pressed prints as "E0 48↓", and its release ends in ↑.
	/// </summary>
	public override string ToString() => $"{(Extended ? "E0 " : "")}{Scan:X2}{(Down ? "↓" : "↑")}";
}
