/*
 * Immutable records carrying workpaper and template previews, the dates, flags and two identifiers
 * for a rollforward request, and evidence that ties a label to a document source.
 */
namespace BankStatementsExtractor;

public sealed record WorkpaperPreview(WorkpaperSnapshot Snapshot, WorkpaperChange[] Changes);

public sealed record TemplateCell(int Row, int Column, string Address, string Text);
public sealed record TemplateSheet(string Name, TemplateCell[] Cells);
public sealed record TemplatePreview(TemplateSheet[] Sheets, WorkpaperRange[] Ranges);

public sealed record RollforwardRequest(
    Guid Previous,
    Guid Current,
    DateOnly PriorClose,
    DateOnly Start,
    DateOnly End,
    bool SameAccountConfirmed,
    bool UseTradeDate);

/// <summary>
/// ExceptionIndex is null whenever a caller omits it.
/// </summary>
public sealed record PositionEvidence(
    Guid DocumentId,
    string Label,
    SourceSpan Source,
    int? ExceptionIndex = null);
