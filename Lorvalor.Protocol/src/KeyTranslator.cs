namespace Lorvalor.Protocol;

/// <summary>
/// Translates Mac key events from a client into PC Set-1 scan codes and works
/// out which modifier keys each one needs.
///
/// A client reports each key as a Mac virtual-key code (see <see cref="Kvk" />),
/// which this table turns into a scan code. When
/// <see cref="RewriteMacShortcuts" /> is on, common Mac shortcuts are rewritten
/// into their PC equivalents.
/// </summary>
public sealed class KeyTranslator
{
    /// <summary>The virtual-key identifiers client platforms send.</summary>
    public static class Kvk
    {
        public const ushort A = 0;
        public const ushort H = 4;
        public const ushort Q = 12;
        public const ushort M = 46;
        public const ushort LeftBracket = 33;
        public const ushort RightBracket = 30;
        public const ushort Return = 36;
        public const ushort Tab = 48;
        public const ushort Space = 49;
        public const ushort Delete = 51;
        public const ushort Escape = 53;
        public const ushort ForwardDelete = 117;
        public const ushort Home = 115;
        public const ushort End = 119;
        public const ushort PageUp = 116;
        public const ushort PageDown = 121;
        public const ushort Left = 123;
        public const ushort Right = 124;
        public const ushort Down = 125;
        public const ushort Up = 126;
    }

    // PC Set-1 scan codes used by the rewrites; the extended flag travels
    // separately.

    private const ushort ScanShift = 0x002A;
    private const ushort ScanCtrl = 0x001D;
    private const ushort ScanAlt = 0x0038;
    private const ushort ScanWin = 0x005B;

    private const ushort ScanF4 = 0x003E;
    private const ushort ScanTab = 0x000F;
    private const ushort ScanBackspace = 0x000E;
    private const ushort ScanDelete = 0x0053;
    private const ushort ScanHome = 0x0047;
    private const ushort ScanEnd = 0x004F;
    private const ushort ScanLeft = 0x004B;
    private const ushort ScanRight = 0x004D;
    private const ushort ScanUp = 0x0048;
    private const ushort ScanDown = 0x0050;

    // PC Set-1 scan codes, indexed by client platform layout
    // (kVK_* virtual-key codes on mac).
    private static readonly Dictionary<ushort, (ushort Scan, bool Extended)> ScanCodes = new()
    {
        [0x00] = (0x001E, false), // A
        [0x01] = (0x001F, false), // S
        [0x02] = (0x0020, false), // D
        [0x03] = (0x0021, false), // F
        [0x04] = (0x0023, false), // H
        [0x05] = (0x0022, false), // G
        [0x06] = (0x002C, false), // Z
        [0x07] = (0x002D, false), // X
        [0x08] = (0x002E, false), // C
        [0x09] = (0x002F, false), // V
        [0x0A] = (0x0056, false), // ISO extra
        [0x0B] = (0x0030, false), // B
        [0x0C] = (0x0010, false), // Q
        [0x0D] = (0x0011, false), // W
        [0x0E] = (0x0012, false), // E
        [0x0F] = (0x0013, false), // R
        [0x10] = (0x0015, false), // Y
        [0x11] = (0x0014, false), // T
        [0x12] = (0x0002, false), // 1
        [0x13] = (0x0003, false), // 2
        [0x14] = (0x0004, false), // 3
        [0x15] = (0x0005, false), // 4
        [0x16] = (0x0007, false), // 6
        [0x17] = (0x0006, false), // 5
        [0x18] = (0x000D, false), // =
        [0x19] = (0x000A, false), // 9
        [0x1A] = (0x0008, false), // 7
        [0x1B] = (0x000C, false), // -
        [0x1C] = (0x0009, false), // 8
        [0x1D] = (0x000B, false), // 0
        [0x1E] = (0x001B, false), // ]
        [0x1F] = (0x0018, false), // O
        [0x20] = (0x0016, false), // U
        [0x21] = (0x001A, false), // [
        [0x22] = (0x0017, false), // I
        [0x23] = (0x0019, false), // P
        [0x24] = (0x001C, false), // Return
        [0x25] = (0x0026, false), // L
        [0x26] = (0x0024, false), // J
        [0x27] = (0x0028, false), // '
        [0x28] = (0x0025, false), // K
        [0x29] = (0x0027, false), // ;
        [0x2A] = (0x002B, false), // |
        [0x2B] = (0x0033, false), // ,
        [0x2C] = (0x0035, false), // /
        [0x2D] = (0x0031, false), // N
        [0x2E] = (0x0032, false), // M
        [0x2F] = (0x0034, false), // .
        [0x30] = (0x000F, false), // Tab
        [0x31] = (0x0039, false), // Space
        [0x32] = (0x0029, false), // `
        [0x33] = (0x000E, false), // Backspace
        [0x35] = (0x0001, false), // Escape
        [0x39] = (0x003A, false), // Caps
        [0x37] = (0x005B, true), // Command
        [0x7A] = (0x003B, false),
        [0x78] = (0x003C, false),
        [0x63] = (0x003D, false),
        [0x76] = (0x003E, false),
        [0x60] = (0x003F, false),
        [0x61] = (0x0040, false),
        [0x62] = (0x0041, false),
        [0x64] = (0x0042, false),
        [0x65] = (0x0043, false),
        [0x6D] = (0x0044, false), // F10
        [0x67] = (0x0057, false),
        [0x6F] = (0x0058, false),
        [0x75] = (0x0053, true), // Forward delete
        [0x73] = (0x0047, true), // Home
        [0x77] = (0x004F, true), // End
        [0x74] = (0x0049, true), // Page Up
        [0x79] = (0x0051, true), // Page Down
        [0x7B] = (0x004B, true), // Left
        [0x7C] = (0x004D, true), // Right
        [0x7D] = (0x0050, true), // Down
        [0x7E] = (0x0048, true), // Up
    };

    // Each modifier as the receiving machine sees it once held.
    private static readonly (PcModifiers Mask, ushort Scan, bool Extended)[] ModifierKeys =
    [
        (PcModifiers.Ctrl, ScanCtrl, false),
        (PcModifiers.Alt, ScanAlt, false),
        (PcModifiers.Shift, ScanShift, false),
        (PcModifiers.Win, ScanWin, true),
    ];

    /// <summary>
    /// When true, common Mac shortcuts are translated into their PC
    /// equivalents. The rewrite is skipped for presses flagged
    /// <see cref="Modifiers.Native" />.
    /// </summary>
    public bool RewriteMacShortcuts { get; set; } = true;

    // Scan codes that actually went down, so each up is matched with the one
    // that was sent.
    private readonly Dictionary<ushort, (ushort Scan, bool Extended)> _down = new();
    /// <summary>
    /// The modifiers the emitted actions leave held on the receiving machine. Only SyncModifiers
    /// changes it, and after any key-up it is None.
    /// </summary>
    private PcModifiers _held = PcModifiers.None;

    /// <summary>Scan code for a virtual-key identifier, for diagnostics.</summary>
    public static bool TryScanCode(ushort kvk, out (ushort Scan, bool Extended) scan) =>
        ScanCodes.TryGetValue(kvk, out scan);

    /// <summary>
    /// Translate a key event into the actions that reproduce it, including any
    /// modifier changes.
    ///
    /// <paramref name="down" /> and <paramref name="modifiers" /> both describe
    /// the state of the keyboard after this event.
    /// </summary>
    public List<KeyAction> Translate(ushort kvk, bool down, Modifiers modifiers)
    {
        List<KeyAction> actions = [];

        if (down)
        {
            // An unmapped key yields no actions and no _down entry, so its later up sends no
            // key-up for it either.
            if (!Resolve(kvk, modifiers, out var target, out var wanted))
            {
                return actions;
            }

            // Modifiers are brought to the wanted set before the key goes down, so the receiving
            // machine sees the whole chord when the key arrives.
            SyncModifiers(wanted, actions);

            // A zero scan (Command-Space) means the chord is the modifiers alone.
            if (target.Scan != 0)
            {
                actions.Add(new KeyAction(target.Scan, target.Extended, true));
                // Keyed by the client key, not the scan, so the up releases what this down sent
                // even if the modifiers changed meanwhile. For example Command-Left sends Home,
                // and its up releases Home rather than Left.
                _down[kvk] = target;
            }
            else
            {
                // Recorded with scan zero so the up is matched here and sends no key. Without it
                // the fallback would release Space, which never went down.
                _down[kvk] = (0, false);
            }
        }
        else
        {
            // Removing the entry means a second up for the same key sends nothing from here.
            if (_down.Remove(kvk, out var scan))
            {
                if (scan.Scan != 0)
                {
                    actions.Add(new KeyAction(scan.Scan, scan.Extended, false));
                }
            }
            else if (ScanCodes.TryGetValue(kvk, out var fallback))
            {
                // Key-down was never seen (e.g. modifier key). Release it directly.
                actions.Add(new KeyAction(fallback.Scan, fallback.Extended, false));
            }

            // When a key goes up with a modifier in play, or while this
            // translator still holds modifiers, release the held modifiers.
            if (
                (modifiers & ~Modifiers.Native) != Modifiers.None
                || _held != PcModifiers.None
            )
            {
                // After this no modifier stays held between keys, so the next down presses exactly
                // the set it wants again. For example each Option-Left sends Ctrl down and Left
                // down, and each up sends Left up and then Ctrl up.
                SyncModifiers(PcModifiers.None, actions);
            }
        }

        return actions;
    }

    /// <summary>
    /// Let go of every key that is still down, and clear the modifiers.
    /// </summary>
    public List<KeyAction> ReleaseAll()
    {
        List<KeyAction> actions = [];

        // Entries with scan zero are modifier-only chords and have no key to release.
        foreach (var (_, (Scan, Extended)) in _down)
        {
            if (Scan != 0)
            {
                actions.Add(new KeyAction(Scan, Extended, false));
            }
        }

        _down.Clear();
        // Keys go up before the modifiers, the same order Translate uses on a key-up.
        SyncModifiers(PcModifiers.None, actions);
        return actions;
    }

    /// <summary>
    /// The modifiers that follow a key when nothing else is specified.
    ///
    /// Control and Command both map to PC Control, Meta to the Windows key
    /// and Option to Alt.
    /// </summary>
    public static PcModifiers DefaultModifiers(Modifiers m)
    {
        // Command with Shift gives Ctrl|Shift. Control with Command gives a single Ctrl. Native
        // maps to nothing.
        var result = PcModifiers.None;
        if (m.HasFlag(Modifiers.Meta))
            result |= PcModifiers.Win;
        if (m.HasFlag(Modifiers.Shift))
            result |= PcModifiers.Shift;
        if (m.HasFlag(Modifiers.Control) || m.HasFlag(Modifiers.Command))
            result |= PcModifiers.Ctrl;
        if (m.HasFlag(Modifiers.Option))
            result |= PcModifiers.Alt;
        return result;
    }

    private bool Resolve(
        ushort kvk,
        Modifiers modifiers,
        out (ushort Scan, bool Extended) target,
        out PcModifiers wanted
    )
    {
        // Shift, Meta and Native are masked out, so they neither block nor trigger a match here.
        var shortcut = modifiers & (Modifiers.Control | Modifiers.Option | Modifiers.Command);

        // Control-Option-Forward Delete becomes Ctrl+Shift+Escape.
        if (kvk == Kvk.ForwardDelete && shortcut == (Modifiers.Control | Modifiers.Option))
        {
            // 0x0001 is the Escape scan in ScanCodes.
            target = (0x0001, false);
            wanted = PcModifiers.Shift | PcModifiers.Ctrl;
            return true;
        }

        // A native press is forwarded as it was typed, without rewriting.
        var nativePress = modifiers.HasFlag(Modifiers.Native);
        if (RewriteMacShortcuts && !nativePress && Rewrite(kvk, modifiers, out target, out wanted))
        {
            return true;
        }

        // Falls back to the table. An unknown key returns false with target left at default.
        wanted = DefaultModifiers(modifiers);
        return ScanCodes.TryGetValue(kvk, out target);
    }

    private static bool Rewrite(
        ushort kvk,
        Modifiers m,
        out (ushort Scan, bool Extended) target,
        out PcModifiers wanted
    )
    {
        // Shift is carried only by the cases that OR it into wanted (arrow navigation,
        // Command-Tab), and the rest drop it. Meta is neither tested nor carried, so Win is held
        // on a rewritten press only when the case asks for it.
        var shift = m.HasFlag(Modifiers.Shift) ? PcModifiers.Shift : PcModifiers.None;
        var shortcut = m & (Modifiers.Control | Modifiers.Option | Modifiers.Command);

        // Only chords of a single Option, Control or Command (with or without
        // Shift) are rewritten; everything else takes the default mapping.
        switch (shortcut)
        {
            case Modifiers.Option:
                switch (kvk)
                {
                    // Word-wise movement as PC Ctrl+Left/Right, with Shift kept to extend the
                    // selection.
                    case Kvk.Left:
                        target = (ScanLeft, true);
                        wanted = shift | PcModifiers.Ctrl;
                        return true;
                    case Kvk.Right:
                        target = (ScanRight, true);
                        wanted = shift | PcModifiers.Ctrl;
                        return true;
                    case Kvk.Delete:
                        // Mac Option-Delete deletes a word backwards, as PC
                        // Control+Backspace does.
                        target = (ScanBackspace, false);
                        wanted = PcModifiers.Ctrl;
                        return true;
                }

                break;

            case Modifiers.Control:
                switch (kvk)
                {
                    // Shift is dropped here: Control-Left sends Ctrl+Win+Left whether or not Shift
                    // is held.
                    case Kvk.Left:
                        target = (ScanLeft, true);
                        wanted = PcModifiers.Ctrl | PcModifiers.Win;
                        return true;
                    case Kvk.Right:
                        target = (ScanRight, true);
                        wanted = PcModifiers.Ctrl | PcModifiers.Win;
                        return true;
                    case Kvk.Down:
                    // Up and Down both give the same Win+Tab.
                    case Kvk.Up:
                        target = (ScanTab, false);
                        wanted = PcModifiers.Win;
                        return true;
                }

                break;

            case Modifiers.Command:
                switch (kvk)
                {
                    // Mac shortcuts that a Mac host reads as Command but that
                    // mean something else on a PC.
                    case Kvk.Q:
                        target = (ScanF4, false);
                        wanted = PcModifiers.Alt;
                        return true;
                    case Kvk.Tab:
                        // Shift is kept, so Command-Shift-Tab becomes Alt+Shift+Tab.
                        target = (ScanTab, false);
                        wanted = PcModifiers.Alt | shift;
                        return true;
                    case Kvk.Space:
                        // No key: only Win goes down. Translate records a zero scan, and Win is
                        // released at the key-up with the other held modifiers.
                        target = (0, false);
                        wanted = PcModifiers.Win;
                        return true;

                    // Mac line and document navigation.
                    case Kvk.Left:
                        // Line navigation keeps Shift so the selection extends. Up and Down add
                        // Ctrl to reach the document start and end.
                        target = (ScanHome, true);
                        wanted = shift;
                        return true;
                    case Kvk.Right:
                        target = (ScanEnd, true);
                        wanted = shift;
                        return true;
                    case Kvk.Up:
                        target = (ScanHome, true);
                        wanted = PcModifiers.Ctrl | shift;
                        return true;
                    case Kvk.Down:
                        target = (ScanEnd, true);
                        wanted = PcModifiers.Ctrl | shift;
                        return true;
                    case Kvk.Delete:
                        // Extended Delete is the forward-delete key. Shift is dropped.
                        target = (ScanDelete, true);
                        wanted = PcModifiers.None;
                        return true;
                    case Kvk.LeftBracket:
                        target = (ScanLeft, true);
                        wanted = PcModifiers.Alt;
                        return true;
                    case Kvk.RightBracket:
                        target = (ScanRight, true);
                        wanted = PcModifiers.Alt;
                        return true;
                    case Kvk.H:
                    case Kvk.M:
                        // Hide and Minimize both minimise the window.
                        target = (ScanDown, true);
                        wanted = PcModifiers.Win;
                        return true;
                }

                break;
        }

        // No rewrite: both outs are cleared and Resolve falls through to the table.
        target = default;
        wanted = PcModifiers.None;
        return false;
    }

    private void SyncModifiers(PcModifiers wanted, List<KeyAction> actions)
    {
        // Releases run first, in ModifierKeys order, and then presses, so an outgoing and an
        // incoming modifier are never down together. Example: held Ctrl|Shift and wanted Alt|Shift
        // gives Ctrl up, then Alt down, and Shift is left alone.
        foreach (var (mask, scan, extended) in ModifierKeys)
        {
            if (_held.HasFlag(mask) && !wanted.HasFlag(mask))
            {
                actions.Add(new KeyAction(scan, extended, false));
            }
        }

        foreach (var (mask, scan, extended) in ModifierKeys)
        {
            if (!_held.HasFlag(mask) && wanted.HasFlag(mask))
            {
                actions.Add(new KeyAction(scan, extended, true));
            }
        }

        // Set from wanted, not from what was sent, so this matches the receiving machine only if
        // every returned action is delivered.
        _held = wanted;
    }
}
