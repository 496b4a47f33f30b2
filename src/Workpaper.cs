/*
 * Builds an Excel reconciliation workpaper from an extracted statement and saves it to disk.
 * SaveAsync fills the Reconciliation, Transactions and Exceptions sheets, and optionally Review
 * history and brokerage sheets, with values and live formulas. As it goes, each helper appends
 * (cell, label, source span) entries to one shared references list. WriteEvidenceAsync runs last,
 * turns every entry into a row on Source evidence with a cropped page image, and cross-links it
 * with the originating cell. The workbook is written to a temporary file beside the target and
 * then moved into place.
 */
using ClosedXML.Excel;
using SkiaSharp;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;

namespace BankStatementsExtractor;

/// <summary>Workpaper generator: live formulas, cropped source evidence, and linked cells.</summary>
public static class Workpaper
{
    private static readonly XLColor Ink = XLColor.FromHtml("#211B32");
    private static readonly XLColor Accent = XLColor.FromHtml("#5C43BC");
    private static readonly XLColor Mist = XLColor.FromHtml("#F4F0FD");
    /// <summary>
    /// Three-section number format: positives with thousands separators, negatives red in
    /// parentheses, zero as 0.00.
    /// </summary>
    internal const string AmountFormat = "#,##0.00;[Red](#,##0.00);0.00";

    /// <summary>
    /// Sheets are created first so cross-sheet formulas and hyperlinks have targets. Evidence is
    /// written only after every other sheet has added its references.
    /// </summary>
    public static async Task SaveAsync(string path, Statement statement, CancellationToken cancellation = default, Engagement? engagement = null)
    {
        var check = Reconciler.Check(statement);
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Reconciliation");
        var transactions = workbook.AddWorksheet("Transactions");
        var issues = workbook.AddWorksheet("Exceptions");
        var evidence = workbook.AddWorksheet("Source evidence");
        var references = new List<(IXLCell Cell, string Label, SourceSpan Span)>();
        var transactionCount = statement.Transactions.Count;
        // Floors the range end at row 2, so an empty statement still yields valid ranges such as
        // I2:I2 instead of I2:I1.
        var lastRange = Math.Max(2, transactionCount + 1);
        var brokerage = statement.Brokerage;
        var activityLabel = brokerage == null ? "" : " cash";
        // Prepended as the first OR argument in balance formulas. That forces every calculated
        // balance to blank when the brokerage cash ledger is incomplete.
        var incompleteCashLedger = brokerage?.CashLedgerIncomplete == true ? "TRUE," : "";
        // Credit card balances grow with charges (Debits, column E) and shrink with payments
        // (Credits, column D). The counted and offsetting columns and the B8/B9 signs are swapped
        // for them.
        var countedColumn = statement.IsCreditCard ? "E" : "D";
        var offsettingColumn = statement.IsCreditCard ? "D" : "E";
        var balanceFormula = statement.IsCreditCard ? "+B9-B8" : "+B8-B9";

        Prepare(sheet, ["Item", "Amount / value", "Basis"], [34, 35, 79]);
        sheet.Cell("A2").Value = "Statement"; sheet.Cell("B2").Value = statement.Name;
        sheet.Cell("A3").Value = "Status at export"; sheet.Cell("B3").Value = check.Status; sheet.Cell("C3").Value = $"{check.Issues.Count} open exception(s) at export. See Exceptions.";
        sheet.Cell("A4").Value = "Source SHA-256";
        sheet.Range("B4:C4").Merge().Value = Convert.ToHexString(SHA256.HashData(statement.SourceBytes)).ToLowerInvariant();
        sheet.Cell("A5").Value = "Source pages"; sheet.Cell("B5").Value = statement.Pages.Count;
        sheet.Cell("C5").Value = string.Join(", ", statement.Pages.Select(page => page.Method).Distinct());

        Control(sheet, 7, "Opening" + activityLabel + " balance", statement.Opening, statement.OpeningOverride, references, statement.OpeningOverrideSource);
        // SUMIF totals only rows whose Decision column reads "Use", so excluded rows drop out of
        // the credits and debits totals.
        Metric(sheet, 8, "Extracted credits", $"SUMIF(Transactions!I2:I{lastRange},\"Use\",Transactions!D2:D{lastRange})", "Included transaction rows");
        Metric(sheet, 9, "Extracted debits", $"SUMIF(Transactions!I2:I{lastRange},\"Use\",Transactions!E2:E{lastRange})", "Included transaction rows");
        // Blank when the opening balance is missing, the ledger is incomplete, or any used row is
        // flagged "Missing amount" or "Review import". Otherwise, for a bank statement with
        // opening 1000, credits 200 and debits 50, the result is ROUND(1000+200-50,2) = 1150.
        Metric(sheet, 10, "Calculated closing" + activityLabel + " balance", $"IF(OR({incompleteCashLedger}COUNT(B7)=0,COUNTIF(Transactions!J2:J{lastRange},\"Missing amount\")+COUNTIF(Transactions!J2:J{lastRange},\"Review import\")>0),\"\",ROUND(B7{balanceFormula},2))", statement.IsCreditCard ? "Previous balance + charges − payments and credits" : incompleteCashLedger.Length == 0 ? "Opening balance + credits − debits" : "Review the brokerage account or activity layout before reconciling.");
        Control(sheet, 11, "Reported closing" + activityLabel + " balance", statement.Closing, statement.ClosingOverride, references, statement.ClosingOverrideSource);
        // COUNT(B10:B11)=2 requires both balances to be numeric, so a blank calculated balance
        // leaves the variance blank rather than treating it as zero.
        Metric(sheet, 12, "Closing variance", "IF(COUNT(B10:B11)=2,ROUND(B10-B11,2),\"\")", "Calculated balance less reported balance");
        Control(sheet, 14, "Printed total credits", statement.PrintedCredits, null, references);
        Metric(sheet, 15, "Credits variance", "IF(COUNT(B14)=1,ROUND(B8-B14,2),\"\")", "Extracted credits less printed credits");
        Control(sheet, 16, "Printed total debits", statement.PrintedDebits, null, references);
        Metric(sheet, 17, "Debits variance", "IF(COUNT(B16)=1,ROUND(B9-B16,2),\"\")", "Extracted debits less printed debits");
        sheet.Range("B7:B17").Style.NumberFormat.Format = AmountFormat;
        if (brokerage != null)
        {
            var row = 19;
            // Brokerage account values start at row 19, below the variance block, ordered by
            // field.
            foreach (var value in brokerage.AccountValues.Values.OrderBy(value => value.Field))
            {
                sheet.Cell(row, 1).Value = value.Label;
                sheet.Cell(row, 3).Value = "Reported investment value";
                WriteBrokerageValue(sheet.Cell(row++, 2), value, references);
            }
        }
        // Highlights a variance cell in red bold only when it holds a non-zero number; blanks and
        // zero stay plain.
        foreach (var address in new[] { "B12", "B15", "B17" })
            sheet.Cell(address).AddConditionalFormat().WhenIsTrue($"AND(ISNUMBER({address}),{address}<>0)").Font.SetFontColor(XLColor.FromHtml("#8E3025")).Font.SetBold();

        Prepare(transactions, ["Entry", "Date", "Description", "Credits", "Debits", "Printed" + activityLabel + " balance", "Expected balance", "Variance", "Decision", "Amount check", "Page", "Source row", "Import note", "Carry"], [10, 15, 46, 16, 16, 18, 18, 16, 14, 20, 10, 22, 65, 15]);
        // Column N holds the running carry used by the next row's expected balance; it is hidden
        // because it is only a helper.
        transactions.Column(14).Hide();
        transactions.Range($"D2:H{lastRange}").Style.NumberFormat.Format = AmountFormat;
        foreach (var row in statement.Transactions)
        {
            cancellation.ThrowIfCancellationRequested();
            // Sheet row is the entry number plus one for the header, so entry 1 lands on row 2.
            // The Exceptions links rely on the same mapping.
            var r = row.Number + 1;
            var dateCell = transactions.Cell(r, 2);
            transactions.Cell(r, 1).Value = row.Number;
            // Dates matching an accepted format become real Excel dates; anything else stays as
            // the extracted text.
            if (ExplicitDate(row.Date, out var parsedDate))
            {
                dateCell.Value = parsedDate;
                dateCell.Style.DateFormat.Format = "mm/dd/yyyy";
            }
            else dateCell.Value = row.Date;
            transactions.Cell(r, 3).Value = row.Description; Number(transactions.Cell(r, 4), row.Credit); Number(transactions.Cell(r, 5), row.Debit); Number(transactions.Cell(r, 6), row.Balance);
            // The first row carries from the opening balance on Reconciliation; later rows read
            // the previous row's hidden carry in column N.
            var carry = r == 2 ? "Reconciliation!B7" : $"N{r - 1}";
            // Expected balance is the carry plus counted minus offsetting amount. It is blank for
            // excluded rows, rows with an amount-check flag, or when there is no numeric carry.
            // Carry 100 with a credit of 20 on a bank statement gives 120.
            transactions.Cell(r, 7).FormulaA1 = $"IF(OR({incompleteCashLedger}I{r}<>\"Use\",J{r}<>\"\",COUNT({carry})=0),\"\",ROUND({carry}+SUM({countedColumn}{r})-SUM({offsettingColumn}{r}),2))";
            // Variance is expected less printed, so expected 120 against a printed 118 shows 2.
            transactions.Cell(r, 8).FormulaA1 = $"IF(COUNT(F{r}:G{r})=2,ROUND(G{r}-F{r},2),\"\")";
            transactions.Cell(r, 9).Value = row.Excluded ? "Excluded" : "Use";
            // Flags a used row with no credit or debit, or whose import note starts with "Review:"
            // (set below when extraction notes were not reviewed).
            transactions.Cell(r, 10).FormulaA1 = $"IF(I{r}<>\"Use\",\"\",IF(COUNT(D{r}:E{r})=0,\"Missing amount\",IF(LEFT(M{r},7)=\"Review:\",\"Review import\",\"\")))";
            transactions.Cell(r, 11).Value = row.Source.Page;
            transactions.Cell(r, 12).Value = "View source row";
            // Note priority: unreviewed extraction notes first, then edited/checked status, then
            // pending settlement.
            if (row.ExtractionNotes.Count > 0 && !row.SourceReviewed) transactions.Cell(r, 13).Value = "Review: " + string.Join(" ", row.ExtractionNotes.Distinct());
            else if (row.Edited || row.SourceReviewed) transactions.Cell(r, 13).Value = row.Edited ? "Edited during review" : "Checked against source";
            else if (row.Brokerage?.PendingSettlement == true) transactions.Cell(r, 13).Value = "Pending settlement";
            // Carry rule: excluded rows pass the previous carry through unchanged. Used rows carry
            // the printed balance if present, else the expected balance. A printed balance
            // therefore restarts the chain, so one bad row does not skew every later row.
            transactions.Cell(r, 14).FormulaA1 = $"IF(I{r}<>\"Use\",IF(COUNT({carry})=1,{carry},\"\"),IF(COUNT(F{r})=1,F{r},IF(COUNT(G{r})=1,G{r},\"\")))";
            foreach (var (field, source) in row.Evidence)
                references.Add((transactions.Cell(r, (int)field + 2), field.ToString(), source));
            references.Add((transactions.Cell(r, 12), "Transaction row", row.Source));
        }
        if (transactionCount > 0)
        {
            transactions.Range($"A1:M{lastRange}").SetAutoFilter();
            transactions.Range($"H2:H{lastRange}").AddConditionalFormat().WhenIsTrue("AND(ISNUMBER(H2),H2<>0)").Font.SetFontColor(XLColor.FromHtml("#8E3025")).Font.SetBold();
        }

        Prepare(issues, ["Check", "Finding at export", "Entry", "Page", "Evidence"], [24, 78, 10, 10, 23]);
        for (var i = 0; i < check.Issues.Count; i++)
        {
            var issue = check.Issues[i]; var row = i + 2;
            // Messages longer than 75 characters get a taller wrapped row.
            issues.Cell(row, 1).Value = issue.Code; issues.Cell(row, 2).Value = issue.Message; issues.Cell(row, 2).Style.Alignment.WrapText = true; issues.Row(row).Height = issue.Message.Length > 75 ? 32 : 20;
            if (issue.Transaction != null) { var entry = issues.Cell(row, 3); entry.Value = issue.Transaction.Number; Link(entry, transactions.Cell(issue.Transaction.Number + 1, 1)); }
            // Spans with zero or negative box width have no croppable region, so they get a page
            // number but no evidence link.
            if (issue.Source != null) { issues.Cell(row, 4).Value = issue.Source.Page; if (issue.Source.Box.Width > 0) { var evidenceCell = issues.Cell(row, 5); evidenceCell.Value = "View evidence"; references.Add((evidenceCell, issue.Code, issue.Source)); } }
        }
        if (check.Issues.Count == 0) issues.Cell("B2").Value = "No exceptions at export.";
        else issues.Range($"A1:E{check.Issues.Count + 1}").SetAutoFilter();
        if (engagement != null)
        {
            sheet.Cell("A6").Value = "Engagement review";
            // The Review! dereference depends on SignedOff implying a recorded review. Otherwise
            // the text distinguishes no review from one needing renewal.
            sheet.Cell("B6").Value = engagement.SignedOff ? "Reviewed by " + engagement.Review!.Reviewer : engagement.Review == null ? "Awaiting sign-off" : "Review needs renewal";
            sheet.Cell("C6").Value = engagement.Name;
            WriteHistory(workbook.AddWorksheet("Review history"), statement, engagement, references);
        }
        if (brokerage != null)
        {
            // Only transactions that carry brokerage details appear, keyed by their entry number.
            // Holdings below are numbered from 1 by position.
            WriteBrokerageSheet(workbook.AddWorksheet("Brokerage activity"), statement.Transactions.Where(row => row.Brokerage != null).Select(row => (row.Number, row.Brokerage!)), [BrokerageField.Date, BrokerageField.SettlementDate, BrokerageField.Activity, BrokerageField.Symbol, BrokerageField.Description, BrokerageField.Quantity, BrokerageField.UnitPrice, BrokerageField.Fees, BrokerageField.CostBasis, BrokerageField.GainLoss, BrokerageField.NetAmount, BrokerageField.Credit, BrokerageField.Debit, BrokerageField.CashBalance], references, cancellation, true);
            WriteBrokerageSheet(workbook.AddWorksheet("Holdings"), brokerage.Holdings.Select((row, index) => (index + 1, row)), [BrokerageField.Symbol, BrokerageField.Description, BrokerageField.Quantity, BrokerageField.UnitPrice, BrokerageField.MarketValue, BrokerageField.CostBasis, BrokerageField.GainLoss], references, cancellation, false);
        }
        await WriteEvidenceAsync(evidence, references.Select(item => new EvidenceReference(item.Cell, item.Label, statement, item.Span)), false, cancellation);
        // The dot-prefixed temporary file sits in the target's own directory, so the final move is
        // a rename on the same volume and readers never see a half-written workbook.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, $".{Guid.NewGuid():N}.xlsx");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Evaluating formulas before saving stores computed values in the file, so viewers
            // that do not recalculate still show results.
            workbook.SaveAs(temporaryPath, new SaveOptions { EvaluateFormulasBeforeSaving = true, ValidatePackage = true });
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// One evidence row request: the cell to link, its label, the statement whose page is rendered,
    /// and the source region.
    /// </summary>
    internal sealed record EvidenceReference(IXLCell Cell, string Label, Statement Document, SourceSpan Span);

    /// <summary>Writes an evidence sheet and embeds one cropped PNG for each cell's linked source region.</summary>
    internal static async Task WriteEvidenceAsync(IXLWorksheet evidence, IEnumerable<EvidenceReference> references, bool packet, CancellationToken cancellation, IReadOnlyDictionary<Guid, string>? fileIds = null, bool styleLinkedCells = true)
    {
        // In packet mode the last column names the statement file; otherwise it links to the
        // original document when one exists.
        Prepare(evidence, ["Workpaper cell", "Field", "Page", "Source text", "Bounding box (page fraction)", "Source crop", packet ? "Statement file" : "Original file"], [25, 27, 10, 44, 45, 49, packet ? 36 : 24]);
        var evidenceRow = 1;
        // Grouping by document and page renders and decodes each source page once, however many
        // references point at it.
        foreach (var group in references.GroupBy(x => (x.Document, x.Span.Page)))
        {
            cancellation.ThrowIfCancellationRequested();
            var (statement, number) = group.Key;
            using var page = SKBitmap.Decode(await DocumentReader.RenderPageAsync(statement, number, cancellation)) ?? throw new InvalidDataException($"Cannot decode source page {number}.");
            foreach (var item in group)
            {
                cancellation.ThrowIfCancellationRequested();
                // Pre-increment makes the first evidence row 2, and a counter still at 1
                // afterwards means nothing was written.
                var r = ++evidenceRow; var span = item.Span;
                var link = evidence.Cell(r, 1); link.Value = $"{item.Cell.Worksheet.Name} {item.Cell.Address}"; Link(link, item.Cell);
                // Links run both ways. With styleLinkedCells off, the target cell gets a hyperlink
                // but its font color and underline are restored so its appearance is unchanged.
                if (styleLinkedCells) Link(item.Cell, link);
                else
                {
                    var targetFont = item.Cell.Style.Font;
                    var targetColor = targetFont.FontColor; var targetUnderline = targetFont.Underline;
                    item.Cell.SetHyperlink(new XLHyperlink(link));
                    targetFont.FontColor = targetColor; targetFont.Underline = targetUnderline;
                }
                evidence.Cell(r, 2).Value = item.Label; evidence.Cell(r, 3).Value = span.Page; evidence.Cell(r, 4).Value = span.Text; evidence.Cell(r, 4).Style.Alignment.WrapText = true; evidence.Cell(r, 5).Value = FormattableString.Invariant($"{span.Box.X:0.000000}, {span.Box.Y:0.000000}, {span.Box.Width:0.000000}, {span.Box.Height:0.000000}");
                evidence.Row(r).Height = 34;
                using var crop = Crop(page, span.Box);
                // Fits the crop into roughly 305×38 pixels without enlarging beyond 3×. A 610×40
                // crop gives min(3, 0.5, 0.95) = 0.5, so it is drawn at 305×20.
                var scale = Math.Min(3d, Math.Min(305d / crop.Width, 38d / crop.Height));
                using var data = crop.Encode(SKEncodedImageFormat.Png, 100);
                using var stream = data.AsStream();
                // Picture names use the row number, keeping them unique within the sheet; sizes
                // are floored at 1 pixel.
                evidence.AddPicture(stream, "Evidence_" + r).MoveTo(evidence.Cell(r, 6), 4, 3).WithSize(Math.Max(1, (int)(crop.Width * scale)), Math.Max(1, (int)(crop.Height * scale)));
                if (packet)
                {
                    // When a file identifier is known for this statement it prefixes the name,
                    // separated by a middle dot.
                    evidence.Cell(r, 7).Value = fileIds != null && fileIds.TryGetValue(statement.Id, out var fileId) ? fileId + " · " + statement.Name : statement.Name;
                }
                else if (OriginalLink(statement, span) is { } original)
                {
                    var source = evidence.Cell(r, 7);
                    source.Value = statement.Extension == ".pdf" ? "Open original page" : "Open original scan";
                    source.SetHyperlink(new XLHyperlink(original));
                    source.Style.Font.FontColor = Accent;
                }
            }
        }
        if (evidenceRow == 1) evidence.Cell("D2").Value = "No source fields were captured.";
    }

    private static void WriteHistory(IXLWorksheet sheet, Statement statement, Engagement engagement,
                                     List<(IXLCell Cell, string Label, SourceSpan Span)> references)
    {
        Prepare(sheet, ["Timestamp (UTC)", "Reviewer or editor", "Action", "Field", "Before", "After", "Reason",
                        "Original source", "Updated source"], [25, 24, 18, 38, 24, 24, 55, 19, 19]);
        var index = 2;
        // Entries with an empty document id apply to the whole engagement, so they appear in every
        // statement's history.
        foreach (var entry in engagement.History.Where(item => item.DocumentId == statement.Id || item.DocumentId == Guid.Empty))
        {
            sheet.Cell(index, 1).Value = entry.Time.UtcDateTime;
            sheet.Cell(index, 1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
            sheet.Cell(index, 2).Value = entry.Actor; sheet.Cell(index, 3).Value = entry.Action; sheet.Cell(index, 4).Value = entry.Field;
            if (entry.Before != null) sheet.Cell(index, 5).Value = entry.Before;
            if (entry.After != null) sheet.Cell(index, 6).Value = entry.After;
            sheet.Cell(index, 7).Value = entry.Reason; sheet.Cell(index, 7).Style.Alignment.WrapText = true; sheet.Row(index).Height = 32;
            // The local function reads the current index, so it must be called before index is
            // incremented for the next entry.
            void evidenceLink(int column, SourceSpan? source)
            {
                if (source == null || source.Box.Width <= 0) return;
                var cell = sheet.Cell(index, column); cell.Value = "View evidence";
                references.Add((cell, column == 8 ? "Original review evidence" : "Updated review evidence", source));
            }
            evidenceLink(8, entry.OriginalEvidence); evidenceLink(9, entry.UpdatedEvidence);
            index++;
        }
        if (index == 2) sheet.Cell("G2").Value = "No changes recorded.";
        else sheet.Range(1, 1, index - 1, 9).SetAutoFilter();
    }

    private static void WriteBrokerageSheet(IXLWorksheet sheet, IEnumerable<(int Entry, BrokerageRecord Record)> rows, BrokerageField[] columns, List<(IXLCell Cell, string Label, SourceSpan Span)> references, CancellationToken cancellation, bool includeSettlement = false)
    {
        var records = rows.ToArray();
        // Only fields present in at least one record become columns, kept in the caller's order.
        var available = records.SelectMany(row => row.Record.Values.Keys).ToHashSet();
        var actual = columns.Where(available.Contains).ToArray();
        // Each header label comes from the first record that has that field; First cannot fail
        // because the field was found in some record. Description and Activity get wider columns,
        // and the settlement column is added only on request.
        Prepare(sheet, [.. new[] { "Entry" }, .. actual.Select(field => records.Select(row => row.Record.Values.GetValueOrDefault(field)).OfType<BrokerageValue>().First().Label), "Page", "Source row", .. includeSettlement ? ["Settlement"] : Array.Empty<string>()], [10, .. actual.Select(field => field == BrokerageField.Description ? 43 : field == BrokerageField.Activity ? 26 : 18), 10, 18, .. includeSettlement ? [16] : Array.Empty<int>()]);
        var row = 2;
        foreach (var (entry, record) in records)
        {
            cancellation.ThrowIfCancellationRequested();
            sheet.Cell(row, 1).Value = entry;
            for (var column = 0; column < actual.Length; column++)
                if (record.Values.TryGetValue(actual[column], out var value)) WriteBrokerageValue(sheet.Cell(row, column + 2), value, references);
            sheet.Cell(row, actual.Length + 2).Value = record.Source.Page;
            var link = sheet.Cell(row, actual.Length + 3);
            link.Value = "View source row";
            references.Add((link, "Brokerage row", record.Source));
            if (record.PendingSettlement) sheet.Cell(row, actual.Length + 4).Value = "Pending";
            row++;
        }
        if (row == 2) sheet.Cell("B2").Value = "No rows captured.";
        else sheet.Range(1, 1, row - 1, actual.Length + 3 + (includeSettlement ? 1 : 0)).SetAutoFilter();
    }

    internal static void WriteBrokerageValue(IXLCell cell, BrokerageValue value, List<(IXLCell Cell, string Label, SourceSpan Span)> references)
    {
        BrokerageCell(cell, value);
        references.Add((cell, value.Label, value.Source));
    }

    internal static void BrokerageCell(IXLCell cell, BrokerageValue value)
    {
        if (value.Number is { } number)
        {
            // Excel stores numbers as doubles with about 15 significant digits. Longer values go
            // in as text to keep every digit, e.g. 12345678901234.56 has 16 digits after stripping
            // the point.
            var canonical = number.ToString("0.########", CultureInfo.InvariantCulture);
            if (canonical.Replace(".", "").TrimStart('-', '0').Length > 15) cell.Value = canonical;
            else
            {
                Number(cell, number);
                // A reported precision of 3 gives "#,##0.000" and 0 gives "#,##0"; without a
                // positive or zero precision the amount format is used.
                cell.Style.NumberFormat.Format = value.ReportedPrecision is > 0 and var precision ? "#,##0." + new string('0', precision) : value.ReportedPrecision == 0 ? "#,##0" : AmountFormat;
            }
            return;
        }
        if ((value.Field == BrokerageField.Date || value.Field == BrokerageField.SettlementDate)
            && ExplicitDate(value.DisplayValue, out var date))
        {
            cell.Value = date; cell.Style.DateFormat.Format = "mm/dd/yyyy";
        }
        else cell.Value = value.DisplayValue;
    }

    private static Uri? OriginalLink(Statement statement, SourceSpan span)
    {
        // No link is produced when the original path is unset or the file is gone.
        if (statement.OriginalPath is null || !File.Exists(statement.OriginalPath)) return null;
        // A file URI cannot carry a query string; normal anchors are the portable way to request a page.
        var baseUri = new Uri(Path.GetFullPath(statement.OriginalPath));
        if (statement.Extension != ".pdf") return baseUri;
        // Converts the fractional box into PDF page units for the viewrect anchor; X = 0.1 on a
        // 612-unit-wide page gives 61.20. First throws if the span's page is not in the statement.
        var page = statement.Pages.First(x => x.Number == span.Page);
        var region = span.Box;
        var rectangle = FormattableString.Invariant($"page={span.Page}&viewrect={region.X * page.PdfWidth:F2},{region.Y * page.PdfHeight:F2},{region.Width * page.PdfWidth:F2},{region.Height * page.PdfHeight:F2}");
        return new UriBuilder(baseUri) { Fragment = rectangle }.Uri;
    }

    /// <summary>
    /// Floors the left/top edges and ceils the right/bottom ones so the crop fully covers the
    /// region. On a 1000-pixel page, X 0.1234 and Right 0.2 give columns 123 to 200. Clamping keeps
    /// at least one pixel inside the page.
    /// </summary>
    private static SKBitmap Crop(SKBitmap page, Region box)
    {
        var x = Math.Clamp((int)Math.Floor(box.X * page.Width), 0, page.Width - 1);
        var y = Math.Clamp((int)Math.Floor(box.Y * page.Height), 0, page.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling(box.Right * page.Width), x + 1, page.Width);
        var bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * page.Height), y + 1, page.Height);
        var crop = new SKBitmap();
        if (page.ExtractSubset(crop, new SKRectI(x, y, right, bottom))) return crop;
        crop.Dispose();
        throw new InvalidDataException("Could not crop a source field.");
    }

    /// <summary>
    /// Only these exact patterns, read with the display culture, count as dates; surrounding white
    /// space is allowed.
    /// </summary>
    internal static bool ExplicitDate(string date, out DateTime parsed) => DateTime.TryParseExact(date, ["yyyy-M-d", "M/d/yyyy", "M/d/yy",
        "MMM d yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMMM d, yyyy"], Display.Culture, DateTimeStyles.AllowWhiteSpaces, out parsed);

    /// <summary>
    /// Applies the shared sheet style, freezes the header row, and writes headers with matching
    /// widths; widths must be at least as long as headers.
    /// </summary>
    internal static void Prepare(IXLWorksheet sheet, string[] headers, int[] widths)
    {
        sheet.Style.Font.FontName = "Calibri"; sheet.Style.Font.FontSize = 11; sheet.Style.Font.FontColor = Ink;
        sheet.ShowGridLines = false; sheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.SheetView.FreezeRows(1); sheet.Row(1).Height = 25;
        for (var column = 0; column < headers.Length; column++) { sheet.Cell(1, column + 1).Value = headers[column]; sheet.Column(column + 1).Width = widths[column]; }
        var range = sheet.Range(1, 1, 1, headers.Length);
        range.Style.Fill.BackgroundColor = Mist; range.Style.Font.FontColor = Ink; range.Style.Font.Bold = true; range.Style.Border.BottomBorder = XLBorderStyleValues.Thin; range.Style.Border.BottomBorderColor = XLColor.FromHtml("#D9CFEF");
    }

    private static void Control(IXLWorksheet sheet, int row, string label, SourceTotal? original, decimal? manual, List<(IXLCell Cell, string Label, SourceSpan Span)> references, SourceSpan? overrideSource = null)
    {
        var cell = sheet.Cell(row, 2);
        sheet.Cell(row, 1).Value = label;
        // A review entry overrides the extracted value; with neither, the cell stays empty, so the
        // COUNT tests in dependent formulas treat it as missing.
        Number(cell, manual ?? original?.Value);
        sheet.Cell(row, 3).Value = manual is null ? original == null ? "No printed amount captured" : "Source statement" : original == null ? "Entered during review" : "Entered during review. Source reads " + Display.Amount(original.Value) + ".";
        // Evidence points at the override's source when given, else at the printed total's source.
        var source = overrideSource ?? original?.Source;
        if (source is not null) references.Add((cell, label, source));
    }

    private static void Metric(IXLWorksheet sheet, int row, string name, string formula, string basis)
    {
        sheet.Cell(row, 1).Value = name; sheet.Cell(row, 2).FormulaA1 = formula; sheet.Cell(row, 3).Value = basis;
        // Rows 10 and 12, the calculated closing balance and closing variance, are shaded and bold
        // as the key results.
        if (row is 10 or 12) { sheet.Range(row, 1, row, 3).Style.Fill.BackgroundColor = Mist; sheet.Range(row, 1, row, 3).Style.Font.Bold = true; sheet.Row(row).Height = 20; }
    }

    /// <summary>
    /// A null amount leaves the cell blank rather than writing zero, which the blank-aware formulas
    /// depend on.
    /// </summary>
    internal static void Number(IXLCell cell, decimal? amount) { if (amount is not null) cell.Value = (double)amount.Value; }
    internal static void Link(IXLCell cell, IXLCell target) { cell.SetHyperlink(new XLHyperlink(target)); cell.Style.Font.FontColor = Accent; cell.Style.Font.Underline = XLFontUnderlineValues.Single; }
}
