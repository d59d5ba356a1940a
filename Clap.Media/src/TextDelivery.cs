namespace Clap.Media;

using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// What to hand the people who read rather than look: the recognised text's <see cref="Copy"/> for the clipboard and its
/// <see cref="Title"/> and <see cref="Detail"/> for the message that says it arrived.
/// </summary>
/// <param name="Copy">
/// The text for the clipboard, or null when there is nothing to take - a screen with no text, or one we could not read,
/// where the words shown are ALL there is.
/// </param>
/// <param name="Title">The headline: What got copied, or that there was nothing to copy.</param>
/// <param name="Detail">A second line for the notification's banner; null when there is nothing worth saying.</param>
public sealed record TextDelivery(string? Copy, string Title, string? Detail)
{
    /// <summary>What the notification says when the screen could not be read: nothing was found, which is not the same thing.</summary>
    public const string CouldNotRead = "Couldn’t read the screen";

    /// <summary>Delivery for a successful read: the text in full for the clipboard, its size on the label.</summary>
    public static TextDelivery For(string text)
    {
        // Whitespace at either end is dropped first, so a screen of only spaces and newlines
        // counts as no text and leaves the clipboard untouched.
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return new(null, "No text found", null);
        }

        // Lines are counted on '\n' alone, so "a\r\nb" counts as two lines. Interior blank lines
        // count too: "a\n\nb" gives 3.
        int lines = trimmed.Split('\n').Length;
        // The preview joins lines with spaces so the banner shows one line; any '\r' stays in
        // place.
        string preview = trimmed.Replace("\n", " ", StringComparison.Ordinal);
        return new(trimmed, $"Copied {lines} line{(lines == 1 ? "" : "s")} of text", preview);
    }
}
