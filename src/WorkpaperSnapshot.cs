namespace BankStatementsExtractor;

using System;
using System.Linq;

/// <summary>
/// Where a schedule is written in the working paper: its sheet, its address, the headings
/// shown to the reader and, optionally, the fields that fill its columns.
/// </summary>
public sealed record WorkpaperRange(
    string Schedule,
    string Sheet,
    string Address,
    string[] Headings,
    string[]? Fields = null);

/// <summary>One schedule value in the working paper, as it exists at a moment in time.</summary>
public sealed record WorkpaperCell(
    string Sheet,
    string Address,
    string Schedule,
    string? Value,
    string Stamp,
    bool Formula,
    Guid? DocumentId = null,
    SourceSpan? Evidence = null,
    bool CalculationNeedsReview = false);

/// <summary>A reviewer's recorded sign-off on one sheet, as of <see cref="Time"/> with their <see cref="Note"/>.</summary>
public sealed record WorkpaperApproval(
    string Sheet,
    string Fingerprint,
    string Reviewer,
    DateTimeOffset Time,
    string Note);

/// <summary>Everything a statement contributes to the paper.</summary>
public sealed record WorkpaperSnapshot(
    string FileName,
    string ReviewSheet,
    string EvidenceSheet,
    WorkpaperRange[] Ranges,
    WorkpaperCell[] Cells,
    WorkpaperApproval[] Approvals,
    WorkpaperChange[]? PendingChanges = null)
{
    /// <summary>A fingerprint of the snapshot's ranges and cells.</summary>
    public string Fingerprint => CashWorkpaper.Hash(new { Ranges, Cells });

    /// <summary>A fingerprint of only what was asked for, so unrelated sheets do not invalidate a sheet's review.</summary>
    public string Scope(string sheet) => CashWorkpaper.Hash(Cells.Where(cell => cell.Sheet == sheet).ToArray());
}

/// <summary>One cell's contents before and after a rewrite; either side is <c>null</c> where the cell does not exist.</summary>
public sealed record WorkpaperChange(WorkpaperCell? Before, WorkpaperCell? After)
{
    /// <summary>
    /// The cell this change is about: its new contents when it still exists after the rewrite,
    /// otherwise its last contents before removal, so a deleted cell still gives its sheet and
    /// address. At least one side must be set; the null-forgiving operator only silences the
    /// compiler.
    /// </summary>
    public WorkpaperCell Cell => After ?? Before!;
}
