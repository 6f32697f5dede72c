namespace Lorvalor.Protocol;

public enum Rejection { PinRequired, WrongPin, VersionMismatch, PhoneOutdated, PermissionsMissing }

public enum ScrollPhase { Began, Changed, Ended, Momentum, MomentumEnded }
public enum MouseButton { Left, Right }

/// OS-level modifiers as the platform exposes them.
[Flags]
public enum Modifiers : byte {
    None     = 0,
    Shift    = 1 << 0,
    Control  = 1 << 1,
    Option   = 1 << 2,
    Command  = 1 << 3,
    Function = 1 << 4,
    Meta     = 1 << 5,
    Native   = 1 << 6,
}

/// Windows modifier bits — the pairing agent's own set, distinct from the above.
[Flags]
public enum PcModifiers : byte {
    None  = 0,
    Shift = 1 << 0,
    Ctrl  = 1 << 1,
    Alt   = 1 << 2,
    Win   = 1 << 3,
}
