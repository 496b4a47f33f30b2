namespace BankStatementsExtractor;

/// <summary>Labels a source span's place in its PDF for evidence links.</summary>
public static class PdfLocator
{
    public static (string Value, string? Error) Normalize(SourceSpan source) =>
        source.Page >= 1 ? ($"p. {source.Page}", null) : ("", "The source has no page number.");
}
