/*
 * Holds the page-relative geometry and the records that tie extracted text back to its page. Words
 * carry boxes, spans add a page number, text and confidence, and review issues may point at a span
 * and a transaction. FromEdges and Around clamp edges into the unit page.
 */
namespace BankStatementsExtractor;

/// <summary>
/// Geometry is always normalised inside one page. <c>Y</c> starts at the top.
/// </summary>
public readonly record struct Region(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterY => Y + Height / 2;

    public static Region FromEdges(double left, double top, double right, double bottom)
    {
        // Left and top are clamped first so right and bottom are clamped against them. For
        // example, left 0.3 and right 0.1 give width 0, never a negative width.
        left = Math.Clamp(left, 0, 1);
        top = Math.Clamp(top, 0, 1);
        return new(left, top,
            Math.Clamp(right, left, 1) - left,
            Math.Clamp(bottom, top, 1) - top);
    }

    public static Region Around(IEnumerable<Region> boxes)
    {
        // The input is materialised once so the four passes don't re-enumerate it; an empty input
        // makes Min throw.
        var values = boxes.ToArray();
        return FromEdges(values.Min(x => x.X), values.Min(x => x.Y),
            values.Max(x => x.Right), values.Max(x => x.Bottom));
    }
}

/// <summary>The smallest thing extraction can point at: one word from one page.</summary>
public sealed record SourceWord(string Text, Region Box, double? Confidence = null,
    Region? LayoutBox = null)
{
    internal Region ReadingBox => LayoutBox ?? Box;
}

public sealed record SourceSpan(int Page, Region Box, string Text, double? Confidence);

public sealed record SourcePage(int Number, string Method, IReadOnlyList<SourceWord> Words,
    string? Problem = null, double PdfWidth = 0, double PdfHeight = 0);

public sealed record ReviewIssue(string Code, string Message,
    SourceSpan? Source = null, Transaction? Transaction = null)
{
    public string Location => Source is null ? "Statement" : $"Page {Source.Page}";
}
