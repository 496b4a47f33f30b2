/*
 * Fills a firm's Excel template with schedules built from an engagement and records every
 * generated and formula cell, so that later refreshes can find edits and carry reviewer approvals
 * forward. Schedules builds the row data. Resolve binds each schedule to a workbook-level BSE_
 * named range, using either its header row or a hidden column-map sheet. PrepareWorkbook writes
 * values into those ranges and stamps each cell. WriteFilledAsync adds review and evidence sheets
 * and saves. For a refresh, the previous snapshot is required: PreviewRefresh computes a
 * fingerprint and RefreshAsync aborts unless a fresh run gives the same one. SaveTemplateAsync and
 * ReadTemplate set up and inspect the range bindings that the filling step depends on.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace BankStatementsExtractor;

/// <summary>Links completed work to reusable named ranges in a firm workbook.</summary>
public static class FirmWorkpaper
{
    /// <summary>
    /// One cell of schedule output with its optional source statement and evidence span. Amount
    /// marks money so that filling can apply the amount number format to cells that still use
    /// General.
    /// </summary>
    private sealed record Value(XLCellValue Cell, Statement? Document = null, SourceSpan? Evidence = null, bool Amount = false);
    /// <summary>
    /// Name is the defined name a template binds, such as BSE_Statements. Each row array is indexed
    /// by position in Columns. Status is the text shown on the review sheet.
    /// </summary>
    private sealed record Schedule(string Name, string[] Columns, Value[][] Rows, string Status);
    /// <summary>
    /// Columns has one entry per column of Range, from left to right, holding an index into
    /// Schedule.Columns, or -1 for a heading that was not recognised; filling skips -1 columns
    /// entirely.
    /// </summary>
    private sealed record RangePlan(Schedule Schedule, IXLRange Range, int[] Columns, WorkpaperRange Definition);
    /// <summary>
    /// Holds the results of PrepareWorkbook after it has already changed the in-memory workbook, so
    /// the caller can add sheets and save without recomputing.
    /// </summary>
    private sealed record PreparedBook(
        WorkpaperSnapshot Snapshot,
        PacketInspection Packet,
        Schedule[] Schedules,
        List<RangePlan> Plans,
        List<Workpaper.EvidenceReference> References);
    /// <summary>
    /// A sheet with this name is treated as the column map only when A1 holds exactly the marker
    /// below; a user sheet with the same name is never read or deleted.
    /// </summary>
    private const string ColumnMapSheet = "BSE Column Map";
    private const string ColumnMapMarker = "Bank Statements Extractor column mappings v1";

    /// <summary>Copies the template and fills its schedule named ranges.</summary>
    public static Task<WorkpaperSnapshot> FillAsync(
        string template, string destination, Engagement engagement,
        CancellationToken cancellation = default) =>
        WriteFilledAsync(template, destination, engagement, null, null, cancellation);

    /// <summary>
    /// Shared by the first fill (prior and forecast null) and by refresh. The forecast fingerprint
    /// from a preview must equal the one computed now, so the saved file is exactly what the user
    /// previewed.
    /// </summary>
    private static async Task<WorkpaperSnapshot> WriteFilledAsync(
        string template, string destination, Engagement engagement,
        WorkpaperSnapshot? prior, string? forecast, CancellationToken cancellation)
    {
        // Rejects a destination that resolves to the same full path as the template, because the
        // template is read while the destination is written.
        DifferentFiles(template, destination);
        // Assigned inside the write callback so that the snapshot, with its file name, can be
        // returned after the write completes.
        WorkpaperSnapshot? result = null;
        await EngagementStore.WriteLocalAsync(destination, async stream =>
        {
            using XLWorkbook book = new(template);
            PreparedBook prepared = PrepareWorkbook(book, engagement, prior, cancellation);
            // Only the destination's file name is kept, not its directory; PrepareWorkbook leaves
            // FileName empty.
            result = prepared.Snapshot with { FileName = Path.GetFileName(destination) };
            // This check runs after PrepareWorkbook has changed the in-memory book but before any
            // sheet is added or anything is saved.
            if (forecast is not null && prepared.Snapshot.Fingerprint != forecast)
            {
                throw new InvalidDataException("The workbook or statement data changed since preview. Run the preview again.");
            }

            // AvailableName already picked a free sheet name. The first heading, Schedule, is the
            // A1 text PrepareWorkbook checks before deleting an older review sheet on refresh.
            IXLWorksheet review = book.AddWorksheet(result.ReviewSheet);
            Workpaper.Prepare(review, ["Schedule", "Rows", "Review status"], [29, 12, 75]);
            review.Cell(2, 1).Value = "Engagement";
            // Row 2 summarises the whole engagement: the count of packet decisions that still
            // require attention.
            review.Cell(2, 2).Value = prepared.Packet.Decisions.Count(item => item.RequiresAttention);
            review.Cell(2, 3).Value = engagement.SignedOff
                ? $"Reviewed by {engagement.Review.Reviewer}. Count shows open findings."
                : "Reviewer sign-off is pending or needs renewal. Count shows open findings.";
            // After the summary come one row per bound schedule, then unbound schedules that have
            // data, then one row per worksheet holding tracked cells.
            int row = 3;
            foreach (RangePlan plan in prepared.Plans)
            {
                review.Cell(row, 1).Value = plan.Schedule.Name;
                review.Cell(row, 2).Value = plan.Schedule.Rows.Length;
                review.Cell(row++, 3).Value = plan.Schedule.Status;
            }

            // Schedules with rows but no range in this template are listed so their data is
            // visibly not exported. Empty unbound schedules are skipped.
            foreach (Schedule schedule in prepared.Schedules.Where(item =>
                prepared.Plans.All(plan => plan.Schedule != item) && item.Rows.Length > 0))
            {
                review.Cell(row, 1).Value = schedule.Name;
                review.Cell(row, 2).Value = schedule.Rows.Length;
                review.Cell(row++, 3).Value = "No destination range in this template.";
            }

            // Cells include formula cells on any sheet, so sheets that only hold formulas are
            // listed too. ApproveScope keeps at most one approval per sheet name, which
            // SingleOrDefault relies on.
            foreach (string sheetName in result.Cells.Select(cell => cell.Sheet).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                WorkpaperApproval? approval = result.Approvals.SingleOrDefault(item => item.Sheet == sheetName);
                review.Cell(row, 1).Value = sheetName;
                review.Cell(row++, 3).Value = approval is null
                    ? "Worksheet outputs need review."
                    : $"Reviewed by {approval.Reviewer}.";
            }

            // The evidence sheet is added only when references exist, matching the snapshot's
            // EvidenceSheet, which is null in that case.
            if (prepared.References.Count > 0)
            {
                await Workpaper.WriteEvidenceAsync(
                    book.AddWorksheet(result.EvidenceSheet), prepared.References,
                    true, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            // Formulas are evaluated on save only when no tracked formula was flagged for
            // calculation review. A flagged formula is volatile, returned an error or failed to
            // evaluate, and its result is left for Excel.
            book.SaveAs(stream, new SaveOptions
            {
                ValidatePackage = true,
                EvaluateFormulasBeforeSaving = !result.Cells.Any(cell => cell.CalculationNeedsReview)
            });
        }, cancellation);
        return result!;
    }

    /// <summary>Creates a starter output workbook with a named range for each schedule.</summary>
    public static Task StarterAsync(string path, CancellationToken cancellation = default) =>
        EngagementStore.WriteLocalAsync(path, stream =>
        {
            using XLWorkbook book = new();
            // An empty engagement and packet give every schedule with no rows, which is enough to
            // lay out one sheet per schedule.
            foreach (Schedule schedule in Schedules(new Engagement(), new(Array.Empty<PacketStatement>(), Array.Empty<PacketDecision>())))
            {
                // Dropping the first four characters removes the BSE_ prefix, so BSE_Statements
                // becomes a sheet named Statements.
                IXLWorksheet sheet = book.AddWorksheet(schedule.Name[4..]);
                Workpaper.Prepare(sheet, schedule.Columns, [.. schedule.Columns.Select(column =>
                    column is "Description" or "Finding" or "Detail" ? 54 : 24)]);
                // The range covers the header plus 1000 data rows. PrepareWorkbook rejects a
                // schedule with more rows than this, because RowCount minus the header must cover
                // all rows.
                book.DefinedNames.Add(schedule.Name, sheet.Range(1, 1, 1001, schedule.Columns.Length));
            }
            book.SaveAs(stream);
            return Task.CompletedTask;
        }, cancellation);

    /// <summary>
    /// Appends a counter until no sheet matches, ignoring case: if BSE Review and BSE Review 2
    /// exist, the result is BSE Review 3.
    /// </summary>
    private static string AvailableName(XLWorkbook workbook, string name)
    {
        string candidate = name;
        int suffix = 2;
        while (workbook.Worksheets.Any(sheet => sheet.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = name + " " + suffix++;
        }
        return candidate;
    }

    /// <summary>
    /// Builds the six schedules in a fixed order. Callers that pass an empty engagement use only
    /// the names and columns. Omitted statements are left out of the statement and transaction
    /// rows, but the id lookup covers all statements, so decisions and journals can still name an
    /// omitted file. ToDictionary throws on a duplicate document id.
    /// </summary>
    private static Schedule[] Schedules(Engagement engagement, PacketInspection packet)
    {
        PacketStatement[] statements = [.. packet.Statements.Where(item => !item.Omitted)];
        var lookup = packet.Statements.ToDictionary(item => item.Document.Id, item => item.Document);
        BankMovement[] cash = EngagementMovements.Read(statements);
        // Counted once and reused in the status text of Transactions and Decisions.
        int open = packet.Decisions.Count(item => item.RequiresAttention);
        var ledger = engagement.Ledgers.SelectMany(item =>
            LedgerTieOut.Compare(item, cash, packet.Statements).Select(result => (item, result))).ToArray();
        PayoutResult[] payouts = CashWorkpaper.Payouts(engagement, packet.Statements);
        JournalDraft[] postings = CashWorkpaper.CurrentJournals(engagement, packet.Statements);
        // Groups rule matches by transaction. A transaction gets the rule's category only when
        // exactly one rule matched and its absolute amount is within tolerance of the expected
        // value; otherwise it gets Review. Example: amount -120, expected 100, tolerance 25 gives
        // |120 - 100| = 20 ≤ 25, so the category is used. Transactions with no match get an empty
        // string, which filling writes as blank.
        var categories = CashWorkpaper.RuleMatches(engagement, packet.Statements).GroupBy(item => item.Item2.Entry)
            .ToDictionary(group => group.Key, group => group.Count() == 1 &&
                Math.Abs(Math.Abs(group.First().Item2.Amount) - group.First().Item1.Expected) <= group.First().Item1.Tolerance
                ? group.First().Item1.Category : "Review");
        return
        [
            new("BSE_Statements",
                ["Account", "Period", "Source file", "Opening", "Credits", "Debits", "Closing", "Variance", "Status"],
                [
                    .. statements.Select(item => (Value[])
                    [
                        new(item.Account, item.Document, item.Metadata.AccountSource),
                        new(item.Period, item.Document, item.Metadata.PeriodSource),
                        new(item.Name),
                        Money(item.Document.OpeningValue, item.Document,
                            item.Document.OpeningOverrideSource ?? item.Document.Opening?.Source),
                        Money(item.Review.Credits), Money(item.Review.Debits),
                        Money(item.Document.ClosingValue, item.Document,
                            item.Document.ClosingOverrideSource ?? item.Document.Closing?.Source),
                        Money(item.Review.Variance), new(item.Status)
                    ])
                ],
                $"{statements.Count(row => row.Review.Issues.Count > 0)} statement(s) with balance or extraction findings."),
            new("BSE_Transactions",
                ["Account", "Date", "Description", "Credit", "Debit", "Balance", "Source file", "Suggested category"],
                [
                    .. statements.SelectMany(item => item.Document.Transactions.Where(row => !row.Excluded)
                        .Select(row => (Value[])
                        [
                            new(item.Account),
                            new(row.Date, item.Document, row.Evidence.GetValueOrDefault(Field.Date)),
                            new(row.Description, item.Document, row.Evidence.GetValueOrDefault(Field.Description)),
                            Money(row.Credit, item.Document, row.Evidence.GetValueOrDefault(Field.Credit)),
                            Money(row.Debit, item.Document, row.Evidence.GetValueOrDefault(Field.Debit)),
                            Money(row.Balance, item.Document, row.Evidence.GetValueOrDefault(Field.Balance)),
                            new(item.Name),
                            new(categories.GetValueOrDefault(row, ""))
                        ]))
                ],
                $"Snapshot of included entries. {open} engagement finding(s) open."),
            new("BSE_Decisions", ["Status", "Finding", "Detail", "Source file"],
                [
                    .. packet.Decisions.Select(item => (Value[])
                    [
                        new(item.RequiresAttention ? "Open" : "Excluded"), new(item.Title),
                        new(item.Detail, item.DocumentId is { } id ? lookup.GetValueOrDefault(id) : null, item.Evidence),
                        new(item.DocumentId is { } file ? lookup.GetValueOrDefault(file)?.Name ?? "" : "")
                    ])
                ], $"{open} finding(s) open."),
            new("BSE_Ledger",
                ["Account", "Status", "Bank amount", "Ledger amount", "CSV lines", "Ledger file"],
                [
                    .. ledger.Select(pair => (Value[])
                    [
                        new(pair.Item1.Account), new(pair.Item2.Status),
                        Money(pair.Item2.Bank.FirstOrDefault()?.Amount,
                            pair.Item2.Bank.FirstOrDefault()?.Statement.Document,
                            pair.Item2.Bank.FirstOrDefault()?.Source),
                        Money(pair.Item2.Books.Length == 1 ? pair.Item2.Books[0].Amount : null),
                        new(string.Join(", ", pair.Item2.Books.Select(row => row.Line))), new(pair.Item1.FileName)
                    ])
                ], engagement.Ledgers.Count == 0 ? "No ledger imported."
                    : $"{ledger.Count(pair => pair.Item2.Open)} ledger finding(s) open."),
            new("BSE_Payouts",
                ["Payout", "Date", "Gross", "Refunds", "Fees", "Net", "Bank deposit", "Status", "Processor file", "CSV lines"],
                [
                    .. payouts.Select(row => (Value[])
                    [
                        new(row.Id), new(row.Date.ToDateTime(TimeOnly.MinValue)),
                        Money(row.Sales), Money(row.Refunds), Money(row.Fees), Money(row.Net),
                        Money(row.Confirmed?.Amount, row.Confirmed?.Statement.Document, row.Confirmed?.Source),
                        new(row.Status), new(row.Report.FileName),
                        new(string.Join(", ", row.Rows.Select(item => item.Line)))
                    ])
                ], "Bank deposit links to the original amount."),
            new("BSE_Journals",
                ["Journal", "Date", "Account", "Debit", "Credit", "Memo", "Reviewer", "CSV lines"],
                [
                    .. postings.Where(row => row.Reviewer is not null).SelectMany(row =>
                        row.Lines.Select(line => (Value[])
                        [
                            new(row.Id.ToString("N")), new(row.Date.ToDateTime(TimeOnly.MinValue)),
                            new(line.Account), Money(line.Debit, lookup.GetValueOrDefault(row.Bank.Document), row.Bank.Source),
                            Money(line.Credit, lookup.GetValueOrDefault(row.Bank.Document), row.Bank.Source),
                            new(line.Memo), new(row.Reviewer), new(string.Join(", ", line.ProcessorLines))
                        ]))
                ], "Current reviewer-approved entries.")
        ];
    }

    /// <summary>
    /// Null becomes a blank cell rather than zero. The decimal is converted to double because Excel
    /// stores numbers as doubles.
    /// </summary>
    private static Value Money(decimal? amount, Statement? document = null, SourceSpan? evidence = null) => new(amount is null
        ? Blank.Value : (double)amount.Value, document, evidence, Amount: true);

    /// <summary>Shows what would change in an already filled firm workpaper.</summary>
    public static WorkpaperPreview PreviewRefresh(
        string source, Engagement engagement, WorkpaperSnapshot previous,
        CancellationToken cancellation = default)
    {
        using XLWorkbook book = new(source);
        // Runs the full preparation on an in-memory copy that is never saved. Because the previous
        // snapshot is passed, the same edit and range checks as a refresh apply, and the same
        // errors are thrown.
        WorkpaperSnapshot current = PrepareWorkbook(book, engagement, previous, cancellation).Snapshot;
        return new(current, Compare(previous, current));
    }

    /// <summary>Replaces the previewed generated cells without touching outside data.</summary>
    public static Task<WorkpaperSnapshot> RefreshAsync(
        string source, string destination, Engagement engagement,
        WorkpaperSnapshot previous, WorkpaperPreview preview,
        CancellationToken cancellation = default) =>
        WriteFilledAsync(source, destination, engagement, previous, preview.Snapshot.Fingerprint, cancellation);

    /// <summary>Records a reviewer's approval for the current contents of one worksheet scope.</summary>
    public static void ApproveScope(Engagement engagement, string sheet, string reviewer, string note)
    {
        // Approval applies to the stored snapshot, so a workpaper must have been filled first.
        WorkpaperSnapshot snapshot = engagement.CashWorkpaperSnapshot ??
            throw new InvalidDataException("Fill a firm workpaper first.");
        reviewer = reviewer.Trim();
        // The preparer must be set, and the reviewer must be non-blank and differ from the
        // preparer, ignoring case. A note is required, and the sheet name must exactly match a
        // sheet with tracked cells.
        if (engagement.Preparer.Length == 0 || reviewer.Length == 0 ||
            reviewer.Equals(engagement.Preparer, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(note) || !snapshot.Cells.Any(row => row.Sheet == sheet))
        {
            throw new InvalidDataException("Choose a worksheet, name a reviewer distinct from the preparer, and include a review note.");
        }

        // Scope(sheet) captures the sheet's current contents, so PrepareWorkbook keeps this
        // approval only while that fingerprint is unchanged.
        WorkpaperApproval approval = new(sheet, snapshot.Scope(sheet), reviewer, DateTimeOffset.UtcNow, note.Trim());
        engagement.Record(Guid.Empty, reviewer, "Approve workpaper schedule", sheet, null,
            snapshot.FileName, note, null, null);
        // Replaces any earlier approval for the same sheet and drops that sheet's pending changes,
        // since the reviewer has now accepted them.
        engagement.CashWorkpaperSnapshot = snapshot with
        {
            Approvals = [.. snapshot.Approvals.Where(item => item.Sheet != sheet), approval],
            PendingChanges = snapshot.PendingChanges?.Where(item => item.Cell.Sheet != sheet).ToArray()
        };
    }

    /// <summary>Gets the schedule names a template must bind to.</summary>
    public static string[] ScheduleNames() => Schedules(
        new(), new(Array.Empty<PacketStatement>(), Array.Empty<PacketDecision>()))
        .Select(row => row.Name).ToArray();

    /// <summary>
    /// The name must match a schedule exactly, including case, or Single throws.
    /// </summary>
    public static string[] ScheduleColumns(string name) => Schedules(
        new(), new(Array.Empty<PacketStatement>(), Array.Empty<PacketDecision>()))
        .Single(row => row.Name == name).Columns;

    /// <summary>Reads a preview of each worksheet and the schedule named ranges it binds.</summary>
    public static TemplatePreview ReadTemplate(string source)
    {
        using XLWorkbook book = new(source);
        // Previews at most 10 columns by 12 rows from the top-left of each sheet's used range; an
        // empty sheet previews A1:J12. Formula cells are shown as their formula with a leading
        // equals sign.
        TemplateSheet[] sheets = [.. book.Worksheets.Select(sheet =>
        {
            IXLRange? used = sheet.RangeUsed();
            IXLAddress first = used?.FirstCell().Address ?? sheet.Cell(1, 1).Address;
            int columns = Math.Min(10, used?.ColumnCount() ?? 10);
            int rows = Math.Min(12, used?.RowCount() ?? 12);
            var cells = sheet.Range(first.RowNumber, first.ColumnNumber, first.RowNumber + rows - 1,
                first.ColumnNumber + columns - 1).Cells()
                .Select(cell => new TemplateCell(cell.Address.RowNumber, cell.Address.ColumnNumber, cell.Address.ToString()!,
                    cell.HasFormula ? "=" + cell.FormulaA1 : Format(cell.Value)));
            return new TemplateSheet(sheet.Name, [.. cells]);
        })];
        // Unbound schedules are skipped, while a bound name that is invalid or has unrecognised
        // headings makes Resolve throw.
        WorkpaperRange[] ranges = [.. Schedules(new(), new(Array.Empty<PacketStatement>(), Array.Empty<PacketDecision>()))
            .Select(schedule => Resolve(book, schedule)).OfType<RangePlan>().Select(plan => plan.Definition)];
        return new(sheets, ranges);
    }

    /// <summary>Binds or clears schedule named ranges inside a workpaper copy.</summary>
    public static Task SaveTemplateAsync(
        string source, string destination, IReadOnlyList<WorkpaperRange> mappings,
        IReadOnlySet<string> clearInputs, CancellationToken cancellation = default)
    {
        DifferentFiles(source, destination);
        if (mappings.Count == 0)
        {
            throw new InvalidDataException("Map at least one schedule.");
        }

        return EngagementStore.WriteLocalAsync(destination, stream =>
        {
            using XLWorkbook book = new(source);
            var schedules = Schedules(new(), new(Array.Empty<PacketStatement>(), Array.Empty<PacketDecision>()))
                .ToDictionary(row => row.Name, StringComparer.OrdinalIgnoreCase);
            // Every existing schedule name is removed, ignoring case, so schedules missing from
            // mappings end up unbound. ToArray avoids changing the collection while enumerating
            // it.
            foreach (string name in book.DefinedNames.Where(item => schedules.ContainsKey(item.Name)).Select(item => item.Name).ToArray())
            {
                book.DefinedNames.Delete(name);
            }
            // An old map is deleted only when its marker matches. A user's sheet with this name
            // stays and triggers the error below if a new map is needed.
            if (book.TryGetWorksheet(ColumnMapSheet, out IXLWorksheet? existing) &&
                existing.Cell("A1").GetString() == ColumnMapMarker)
            {
                existing.Delete();
            }

            // One map row per schedule with fields: column A holds the name, B the field count and
            // C onward one field per range column. Resolve requires B to equal the range's column
            // count. VeryHidden keeps the sheet out of Excel's Unhide list.
            if (mappings.Any(map => map.Fields is not null))
            {
                if (book.TryGetWorksheet(ColumnMapSheet, out _))
                {
                    throw new InvalidDataException($"The workbook already contains a worksheet called {ColumnMapSheet}.");
                }

                IXLWorksheet map = book.AddWorksheet(ColumnMapSheet);
                map.Cell("A1").Value = ColumnMapMarker;
                int mapRow = 2;
                foreach (WorkpaperRange range in mappings.Where(item => item.Fields is not null))
                {
                    string[] fields = range.Fields!;
                    map.Cell(mapRow, 1).Value = range.Schedule;
                    map.Cell(mapRow, 2).Value = fields.Length;
                    for (int index = 0; index < fields.Length; index++)
                    {
                        map.Cell(mapRow, index + 3).Value = fields[index];
                    }
                    mapRow++;
                }
                map.Visibility = XLWorksheetVisibility.VeryHidden;
            }

            // Tracks data cells across all mappings by sheet position and address, so ranges that
            // overlap on the same sheet are rejected.
            var used = new HashSet<(int Sheet, int Row, int Column)>();
            foreach (WorkpaperRange mapping in mappings)
            {
                cancellation.ThrowIfCancellationRequested();
                // The address must not carry its own sheet prefix, because the sheet always comes
                // from mapping.Sheet.
                if (!schedules.TryGetValue(mapping.Schedule, out Schedule? schedule) ||
                    mapping.Address.Contains('!'))
                {
                    throw new InvalidDataException("Choose a known schedule and an address on the selected worksheet.");
                }

                IXLWorksheet sheet = book.Worksheet(mapping.Sheet);
                IXLRange range = sheet.Range(mapping.Address);
                // Requires a header and at least one data row. The product is taken in long so
                // very large selections cannot overflow int before the 150,000-cell limit is
                // applied.
                if (range.RowCount() < 2 || (long)range.RowCount() * range.ColumnCount() > 150000)
                {
                    throw new InvalidDataException("Select a header and data rows in a range of at most 150,000 cells.");
                }

                // The name is added first so that Resolve reads it back together with the map
                // written above. Resolve cannot return null for a name that now exists; it throws
                // instead.
                book.DefinedNames.Add(mapping.Schedule, range);
                RangePlan plan = Resolve(book, schedule)!;
                // Only columns that map to a schedule field are checked and cleared; other columns
                // in the range keep their data.
                foreach (int columnIndex in Enumerable.Range(0, plan.Columns.Length).Where(index => plan.Columns[index] >= 0))
                {
                    // Data rows start at 2, below the header row.
                    for (int row = 2; row <= range.RowCount(); row++)
                    {
                        IXLCell cell = range.Cell(row, columnIndex + 1);
                        if (!used.Add((sheet.Position, cell.Address.RowNumber, cell.Address.ColumnNumber)) || cell.IsMerged() || cell.HasFormula)
                        {
                            throw new InvalidDataException($"{sheet.Name}!{cell.Address} is merged, mapped twice, or contains a formula.");
                        }
                        if (!cell.IsEmpty())
                        {
                            if (!clearInputs.Contains(mapping.Schedule))
                            {
                                throw new InvalidDataException($"{sheet.Name}!{cell.Address} contains data. Select clearing for that schedule or change the range.");
                            }
                            // Clearing removes contents and hyperlinks but keeps formatting, so
                            // the template's number formats survive.
                            if (cell.HasHyperlink)
                            {
                                cell.SetHyperlink(null);
                            }
                            cell.Clear(XLClearOptions.Contents);
                        }
                    }
                }
            }

            cancellation.ThrowIfCancellationRequested();
            book.SaveAs(stream, new SaveOptions { ValidatePackage = true });
            return Task.CompletedTask;
        }, cancellation);
    }

    /// <summary>
    /// Changes the book in place. On refresh it clears earlier generated cells and old review and
    /// evidence sheets. It then writes all schedule values and records every generated and formula
    /// cell, with stamps and hashes, into a new snapshot.
    /// </summary>
    private static PreparedBook PrepareWorkbook(XLWorkbook book, Engagement engagement, WorkpaperSnapshot? prior, CancellationToken cancellation)
    {
        PacketInspection packet = PacketIntake.Inspect(engagement);
        Schedule[] schedules = Schedules(engagement, packet);
        // Schedules without a named range are skipped, but at least one must be bound.
        List<RangePlan> plans = [.. schedules.Select(schedule => Resolve(book, schedule)).OfType<RangePlan>()];
        if (plans.Count == 0)
        {
            throw new InvalidDataException("Add at least one supported workbook-level BSE_ named range.");
        }
        WorkpaperRange[] definitions = [.. plans.Select(plan => plan.Definition)];

        var references = new List<Workpaper.EvidenceReference>();
        var cells = new List<WorkpaperCell>();
        var occupied = new HashSet<(string Sheet, string Address)>();
        if (prior is not null)
        {
            // The definitions include the address, headings and map labels, so moving a range or
            // renaming a heading blocks a refresh.
            if (CashWorkpaper.Hash(definitions) != CashWorkpaper.Hash(prior.Ranges))
            {
                throw new InvalidDataException("The workbook's mapped ranges or headings differ from the previous export.");
            }
            // Clear only cells this workbook put there. Anything still matching has not been edited.
            foreach (WorkpaperCell old in prior.Cells.Where(cell => !cell.Formula))
            {
                // Previous formula cells are skipped above because the workbook owns them. A
                // generated cell that now holds a formula, or whose stamp differs, counts as
                // edited, and the whole refresh stops before more cells are cleared.
                IXLCell cell = book.Worksheet(old.Sheet).Cell(old.Address);
                if (cell.HasFormula || CellValueStamp(cell.Value) != old.Value)
                {
                    throw new InvalidDataException($"{old.Sheet}!{old.Address} was edited. Preserve that edit in a separate copy before refreshing.");
                }
                if (cell.HasHyperlink)
                {
                    cell.SetHyperlink(null);
                }
                cell.Clear(XLClearOptions.Contents);
            }
            // An old review or evidence sheet is deleted only when A1 holds the heading written at
            // fill time. Otherwise the sheet stays and AvailableName picks a new name.
            if (book.TryGetWorksheet(prior.ReviewSheet, out IXLWorksheet? oldReview) &&
                oldReview.Cell("A1").GetString() == "Schedule")
            {
                oldReview.Delete();
            }
            if (prior.EvidenceSheet is not null && book.TryGetWorksheet(prior.EvidenceSheet, out IXLWorksheet? oldEvidence) &&
                oldEvidence.Cell("A1").GetString() == "Workpaper cell")
            {
                oldEvidence.Delete();
            }
        }

        foreach ((Schedule schedule, IXLRange range, int[] columns, WorkpaperRange map) in plans)
        {
            cancellation.ThrowIfCancellationRequested();
            // RowCount includes the header, so a range of 1001 rows holds at most 1000 schedule
            // rows.
            if (range.RowCount() - 1 < schedule.Rows.Length)
            {
                throw new InvalidDataException($"{schedule.Name} needs {schedule.Rows.Length} blank data rows plus its header.");
            }

            for (int row = 0; row < schedule.Rows.Length; row++)
            {
                for (int column = 0; column < columns.Length; column++)
                {
                    if (columns[column] < 0)
                    {
                        continue;
                    }
                    // Data rows start one below the header; cell indexes are 1-based.
                    IXLCell cell = range.Cell(row + 2, column + 1);
                    var address = (cell.Worksheet.Name, cell.Address.ToString()!);
                    // On refresh, cells from the previous export were just cleared, so they pass.
                    // Any other value, formula or merge in a target cell stops the fill.
                    if (!occupied.Add(address) || cell.HasFormula || !cell.IsEmpty() || cell.IsMerged())
                    {
                        throw new InvalidDataException($"{cell.Worksheet.Name}!{cell.Address} is occupied, merged, or mapped twice.");
                    }
                    Value value = schedule.Rows[row][columns[column]];
                    // Empty text is written as blank so the stamp read back below is Blank: rather
                    // than Text: with nothing after it.
                    cell.Value = value.Cell.Type == XLDataType.Text && value.Cell.GetText().Length == 0
                        ? Blank.Value : value.Cell;
                    // Format id 0 is General, so formats the template set are kept and only
                    // General cells get the amount format.
                    if (cell.Style.NumberFormat.NumberFormatId == 0 && value.Amount)
                    {
                        cell.Style.NumberFormat.Format = Workpaper.AmountFormat;
                    }
                    // A date gets a format only when the cell has General and no custom format
                    // string.
                    if (value.Cell.Type == XLDataType.DateTime && cell.Style.NumberFormat.NumberFormatId == 0 &&
                        cell.Style.NumberFormat.Format.Length == 0)
                    {
                        cell.Style.DateFormat.Format = "yyyy-mm-dd";
                    }
                    // Evidence rows are created only for spans with a positive-size box, since
                    // only those point at a visible region.
                    if (value is not null && value.Document is not null && value.Evidence is not null &&
                        value.Evidence.Box is { Width: > 0, Height: > 0 })
                    {
                        references.Add(new(cell, schedule.Columns[columns[column]],
                            value.Document, value.Evidence));
                    }
                    // The stamp is read back from the cell after assignment, so it uses the same
                    // form the edit check compares on the next refresh. The hash also covers the
                    // document id and evidence, so the same value from a different source gives a
                    // different hash.
                    string stamp = CellValueStamp(cell.Value);
                    cells.Add(new(cell.Worksheet.Name, address.Item2, schedule.Name, stamp,
                        CashWorkpaper.Hash(new { stable = stamp, Document = value.Document?.Id, value.Evidence }),
                        false, value.Document?.Id, value.Evidence, false));
                }
            }
        }

        // A hash of all generated cells, mixed into a formula's hash only when its result cannot
        // be trusted, so such a formula's hash changes whenever the exported data change.
        string inputs = CashWorkpaper.Hash(cells);
        foreach (IXLWorksheet sheet in book.Worksheets)
        {
            // Every formula on every sheet is tracked, not just formulas inside the mapped ranges.
            foreach (IXLCell cell in sheet.CellsUsed(XLCellsUsedOptions.Contents).Where(cell => cell.HasFormula))
            {
                cancellation.ThrowIfCancellationRequested();
                string formula = cell.FormulaA1;
                // Volatile functions give a different result on each calculation, so these
                // formulas keep the placeholder stamp and are never evaluated here.
                bool needsRefresh = VolatileFormula(formula);
                string stamp = "Formula:Check in Excel";
                if (!needsRefresh)
                {
                    try
                    {
                        // Invalidation makes ClosedXML recalculate with the values just written.
                        // An error result or an evaluation exception, such as an unsupported
                        // function, marks the formula for checking in Excel. Out-of-memory and
                        // cancellation still propagate.
                        cell.InvalidateFormula();
                        XLCellValue value = cell.Value;
                        needsRefresh = value.Type == XLDataType.Error;
                        if (!needsRefresh)
                        {
                            stamp = CellValueStamp(value);
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                    {
                        needsRefresh = true;
                    }
                }
                cells.Add(new(sheet.Name, cell.Address.ToString()!, "Excel formula", stamp,
                    CashWorkpaper.Hash(new { formula, result = stamp, Inputs = needsRefresh ? inputs : null }),
                    true, null, null, needsRefresh));
            }
        }

        // FileName is left empty for the caller to fill, and Approvals starts empty. Addresses
        // sort ordinally within each sheet, so A10 comes before A2.
        var snapshot = new WorkpaperSnapshot(
            "", AvailableName(book, "BSE Review"),
            references.Count == 0 ? null : AvailableName(book, "BSE Evidence"),
            definitions, [.. cells.OrderBy(row => row.Sheet, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Address, StringComparer.Ordinal)], []);
        if (prior is not null)
        {
            // Pending changes build up across refreshes until approval. Each cell keeps its
            // earliest Before, and is dropped when it returns to that stamp. Example: A2 goes from
            // Number:10 to 12, giving a pending (10, 12); the next refresh restores 10, so Before
            // equals After and the entry is removed.
            var pendingByCell = (prior.PendingChanges ?? [])
                .ToDictionary(item => (item.Cell.Sheet, item.Cell.Address));
            foreach (WorkpaperChange change in Compare(prior, snapshot))
            {
                var key = (change.Cell.Sheet, change.Cell.Address);
                WorkpaperCell? before = pendingByCell.TryGetValue(key, out WorkpaperChange? accumulated)
                    ? accumulated.Before : change.Before;
                if (before?.Stamp == change.After?.Stamp)
                {
                    pendingByCell.Remove(key);
                }
                else
                {
                    pendingByCell[key] = new(before, change.After);
                }
            }
            // An approval survives only while its sheet's scope fingerprint still equals the one
            // stored when it was approved.
            snapshot = snapshot with
            {
                Approvals = [.. prior.Approvals.Where(item => snapshot.Scope(item.Sheet) == item.Fingerprint)],
                PendingChanges = [.. pendingByCell.Values]
            };
        }
        return new(snapshot, packet, schedules, plans, references);
    }

    /// <summary>
    /// Reports cells that are new or whose stamp changed, then cells that disappeared, with After
    /// null. Only stamps are compared, so a change in evidence alone is not listed.
    /// </summary>
    private static WorkpaperChange[] Compare(WorkpaperSnapshot previous, WorkpaperSnapshot snapshot)
    {
        var prior = previous.Cells.ToDictionary(cell => (cell.Sheet, cell.Address));
        var now = snapshot.Cells.ToDictionary(cell => (cell.Sheet, cell.Address));
        return [
            .. now.Where(item => !prior.TryGetValue(item.Key, out WorkpaperCell? old) ||
                old.Stamp != item.Value.Stamp).Select(item =>
                new WorkpaperChange(prior.GetValueOrDefault(item.Key), item.Value)),
            .. prior.Where(item => !now.ContainsKey(item.Key)).Select(item => new WorkpaperChange(item.Value, null))
        ];
    }

    /// <summary>
    /// A case-insensitive substring match, so any formula that contains one of these calls anywhere
    /// is treated as volatile.
    /// </summary>
    private static bool VolatileFormula(string formula) => new[]
    {
        "NOW(", "TODAY(", "RAND(", "RANDBETWEEN(", "RANDARRAY("
    }.Any(name => formula.Contains(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null when the schedule's name is missing, ignoring case, and throws when it is
    /// invalid or covers several areas. Headings come from the first row. A marked map row, when
    /// present, replaces them as labels. Example: headings Date, Notes and Credit for
    /// BSE_Transactions map to 1, -1 and 3.
    /// </summary>
    private static RangePlan? Resolve(XLWorkbook book, Schedule schedule)
    {
        IXLDefinedName? name = book.DefinedNames.FirstOrDefault(item =>
            item.Name.Equals(schedule.Name, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return null;
        }
        IXLRange[] ranges = [.. name.Ranges];
        if (!name.IsValid || ranges.Length != 1)
        {
            throw new InvalidDataException($"{schedule.Name} must refer to one rectangular range.");
        }

        IXLRange range = ranges[0];
        string[] headings = [.. range.Row(1).Cells().Select(cell => cell.GetString().Trim())];
        string[]? labels = null;
        if (book.TryGetWorksheet(ColumnMapSheet, out IXLWorksheet? map) && map.Cell("A1").GetString() == ColumnMapMarker &&
            map.RowsUsed().Skip(1).SingleOrDefault(item => item.Cell(1).GetString().Equals(
                schedule.Name, StringComparison.OrdinalIgnoreCase)) is { } row)
        {
            // The stored count must equal the range's column count, so a range resized after
            // mapping is rejected rather than misaligned.
            if (!row.Cell(2).TryGetValue(out int count) || count != headings.Length)
            {
                throw new InvalidDataException($"{schedule.Name} needs one field assignment per mapped column.");
            }
            labels = [.. Enumerable.Range(3, count).Select(index => row.Cell(index).GetString().Trim())];
        }
        string[] visible = labels ?? headings;
        int[] columns = visible.Select(label => Array.FindIndex(schedule.Columns, column =>
                column.Equals(label, StringComparison.OrdinalIgnoreCase))).ToArray();
        // At least one column must be recognised, and no field may be used twice. With map labels,
        // a non-blank label must be recognised and only blank labels skip a column. Unknown
        // headings without a map are simply skipped.
        if (columns.All(index => index < 0) || columns.Where(index => index >= 0).Distinct().Count() !=
                columns.Count(index => index >= 0) ||
            (labels is not null && visible.Where((label, index) => label.Length > 0 && columns[index] < 0).Any()))
        {
            throw new InvalidDataException($"{schedule.Name} needs recognized, unique column headings.");
        }

        // The address has no sheet prefix. The definition keeps headings and labels so the range
        // hash on refresh detects heading changes.
        string address = $"{range.RangeAddress.FirstAddress}:{range.RangeAddress.LastAddress}";
        return new(schedule, range, columns, new(schedule.Name, range.Worksheet.Name, address, headings, labels));
    }

    private static void DifferentFiles(string source, string destination)
    {
        // Paths compare case-insensitively on Windows, where the file system usually ignores case.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(destination), comparison))
        {
            throw new InvalidDataException("Choose a separate output file to keep the source workbook intact.");
        }
    }

    /// <summary>
    /// Produces stamps such as Number:1234.5, Text:abc or Blank:. The invariant culture keeps
    /// stamps the same across machine locales.
    /// </summary>
    private static string CellValueStamp(XLCellValue value) => $"{value.Type}:{Format(value)}";

    private static string Format(XLCellValue value) => value.IsBlank ? ""
        : value.ToString(CultureInfo.InvariantCulture);

    public static string DisplayValue(WorkpaperCell? cell)
    {
        // Drops everything up to the first colon, so Text:a:b shows as a:b and Formula:Check in
        // Excel shows as Check in Excel. A null cell shows a dash and an empty value shows the
        // word blank.
        string? text = cell?.Value[(cell.Value.IndexOf(':') + 1)..];
        return text is null ? "—" : text.Length == 0 ? "blank" : text;
    }
}
