using System;
using Clap.Core;

namespace Clap.Overlay.Scratch;

/// <summary>A key press after the shell's key table: the virtual-key code, the modifier keys and whether it is
/// an auto-repeat.</summary>
public readonly record struct PadKey(
    uint Vk, bool Shift = false, bool Ctrl = false, bool Alt = false, bool Repeat = false);

/// <summary>A crop in use — the resize box the shell draws, in canvas units. `Full` is the whole area when the crop
/// was created; `Draft` is what it applies on release. `Id` is the id of the item it crops; `Original` is that item
/// as it was; `Drag` is the drag in flight — the band under the pointer when the button went down, the pointer at
/// the down, and the draft at the down.</summary>
public sealed class ScratchCrop(Guid id, ScratchItem original, CGRect full, CGRect draft)
{
    /// <summary>The item it crops.</summary>
    public Guid Id { get; } = id;
    /// <summary>The original item.</summary>
    public ScratchItem Original { get; } = original;
    /// <summary>The whole area (canvas units) when it was created.</summary>
    public CGRect Full { get; } = full;
    /// <summary>The resize box (canvas units), applied on release.</summary>
    public CGRect Draft { get; set; } = draft;
    /// <summary>The drag in flight — the band, the pointer at the down, the draft at the down.</summary>
    public (ScratchHandle? Handle, CGPoint Point, CGRect Start)? Drag { get; set; }
}

/// <summary>The Windows virtual-key codes the host key table reads.</summary>
public static class Vk
{
    /// <summary>`Back`.</summary>
    public const uint Back = 0x08;
    /// <summary>`Tab`.</summary>
    public const uint Tab = 0x09;
    /// <summary>`Enter`.</summary>
    public const uint Enter = 0x0D;
    /// <summary>`Shift`.</summary>
    public const uint Shift = 0x10;
    /// <summary>`Ctrl`.</summary>
    public const uint Control = 0x11;
    /// <summary>`Menu` (Alt).</summary>
    public const uint Menu = 0x12;
    /// <summary>`Escape`.</summary>
    public const uint Escape = 0x1B;
    /// <summary>`Space`.</summary>
    public const uint Space = 0x20;
    /// <summary>`PageUp`.</summary>
    public const uint PageUp = 0x21;
    /// <summary>`PageDown`.</summary>
    public const uint PageDown = 0x22;
    /// <summary>`End`.</summary>
    public const uint End = 0x23;
    /// <summary>`Home`.</summary>
    public const uint Home = 0x24;
    /// <summary>`Left`.</summary>
    public const uint Left = 0x25;
    /// <summary>`Up`.</summary>
    public const uint Up = 0x26;
    /// <summary>`Right`.</summary>
    public const uint Right = 0x27;
    /// <summary>`Down`.</summary>
    public const uint Down = 0x28;
    /// <summary>`Delete`.</summary>
    public const uint Delete = 0x2E;
    /// <summary>`0` (main row).</summary>
    public const uint D0 = 0x30;
    /// <summary>`1` (main row).</summary>
    public const uint D1 = 0x31;
    /// <summary>`2` (main row).</summary>
    public const uint D2 = 0x32;
    /// <summary>`A`.</summary>
    public const uint A = 0x41;
    /// <summary>`C`.</summary>
    public const uint C = 0x43;
    /// <summary>`D`.</summary>
    public const uint D = 0x44;
    /// <summary>`G`.</summary>
    public const uint G = 0x47;
    /// <summary>`L`.</summary>
    public const uint L = 0x4C;
    /// <summary>`S`.</summary>
    public const uint S = 0x53;
    /// <summary>`V`.</summary>
    public const uint V = 0x56;
    /// <summary>`W`.</summary>
    public const uint W = 0x57;
    /// <summary>`X`.</summary>
    public const uint X = 0x58;
    /// <summary>`Y`.</summary>
    public const uint Y = 0x59;
    /// <summary>`Z`.</summary>
    public const uint Z = 0x5A;
    /// <summary>NumPad `+`.</summary>
    public const uint Add = 0x6B;
    /// <summary>NumPad <c>-</c>.</summary>
    public const uint Subtract = 0x6D;
    /// <summary>`=`.</summary>
    public const uint OemPlus = 0xBB;
    /// <summary>`-`.</summary>
    public const uint OemMinus = 0xBD;
    /// <summary>`[`.</summary>
    public const uint OemOpenBracket = 0xDB;
    /// <summary>`]`.</summary>
    public const uint OemCloseBracket = 0xDD;

    /// <summary>`Apps`.</summary>
    public const uint Apps = 0x5D;

    /// <summary>F10.</summary>
    public const uint F10 = 0x79;

    /// <summary>The ASCII letter key <paramref name="c"/> (the VK table's <c>'A'</c>-<c>'Z'</c> codes), for
    /// automation that presses letters by name.</summary>
    public static uint Letter(char c) => char.ToUpperInvariant(c);
}
