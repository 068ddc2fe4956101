namespace DraveVan.PhoneTile;

/// <summary>
/// The tile's fixed glyph inventory. Anything outside this list is a
/// rendering bug, not a style gap.
/// </summary>
internal static class PhoneUiGlyphs
{
    // The one terminal success marker.
    public const string Success = "[OK]";
    // The separator inside one text line.
    public const string Separator = " - ";
    // Three ASCII periods.
    public const string Ellipsis = "...";
    // Pagination words, used only as real controls.
    public const string Next = "Next";
    public const string Back = "Back";
    public const string Up = "Up";
    // Recipe composition symbols. Chain joins consecutive steps with a
    // space on both sides of the '>'.
    public const string Chain = " > ";
    public const string Chevron = ">";
    /// <summary>
    /// Upvote and Up share the same text, so they cannot be told apart by string alone.
    /// </summary>
    public const string Upvote = "Up";
}
