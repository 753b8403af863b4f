/*
 * A hotkey is valid with modifier flags 0 to 7 plus a key code for A–Z or F6–F10.
 */
namespace RiftInput.Core;

public readonly record struct HotkeyBinding(uint Modifiers, uint Key)
{
    public bool IsValid => Modifiers <= 7 && Key is >= 0x41 and <= 0x5A or >= 0x75 and <= 0x79;
    public bool IsBareLetter => Modifiers == 0 && Key is >= 0x41 and <= 0x5A;
    /// <summary>
    /// Bare letters fire only in a match while letters are not paused, and need a ready preview
    /// when confirmation is on.
    /// </summary>
    public bool EnabledInContext(bool assistantOrGame, bool inMatch, bool pauseLetters,
        bool confirmation, bool previewReady) =>
        IsValid && assistantOrGame && (!IsBareLetter || inMatch && !pauseLetters && (!confirmation || previewReady));
}
