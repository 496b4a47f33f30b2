/*
 * Packs an engagement into one zip archive holding a consolidated Excel workbook, the reopenable
 * packet written by EngagementStore.WriteAsync, and a plain-text missing-evidence request.
 * SaveAsync takes a single PacketIntake.Inspect snapshot and uses it for both the workbook and the
 * request text, so the two agree. BuildWorkbookAsync fills its sheets row by row and gives each
 * statement an S001-style file ID in sorted order; the history, decisions and ledger sheets look
 * those IDs up later. Every cell with a usable source box is added to one shared reference list,
 * and Workpaper.WriteEvidenceAsync turns that list into the Source evidence sheet after all other
 * sheets are written.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using ClosedXML.Excel;

namespace BankStatementsExtractor;

public static class PacketExport
{
	/// <summary>
	/// Archive entry names; the overview sheet's text tells the user to open PacketEntry by name,
	/// so that string and this constant must stay in step.
	/// </summary>
	public const string PacketEntry = "Review packet.bse";
	public const string WorkbookEntry = "Engagement workpaper.xlsx";
	public const string RequestEntry = "Missing evidence request.txt";

	public static Task SaveAsync(string path, Engagement engagement, CancellationToken cancellation = default,
		IProgress<string>? progress = null)
	{
		// The callback writes the whole archive into the stream that
		// EngagementStore.WriteLocalAsync hands it.
		return EngagementStore.WriteLocalAsync(path, async stream =>
		{
			PacketInspection snapshot = PacketIntake.Inspect(engagement);
			// leaveOpen is true, so disposing the archive writes its directory but leaves the
			// store's stream for WriteLocalAsync to handle.
			using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
			progress?.Report("Building consolidated workbook and source crops…");
			// Each entry is opened and closed in its own using block, because a Create-mode
			// ZipArchive allows only one entry open for writing at a time.
			using (XLWorkbook workbook = await BuildWorkbookAsync(engagement, snapshot, cancellation))
			{
				cancellation.ThrowIfCancellationRequested();
				using var buffer = new MemoryStream();
				// Formulas are evaluated before saving so the SUMIFS totals and closing formulas
				// carry cached values in the file.
				workbook.SaveAs(buffer, new SaveOptions { EvaluateFormulasBeforeSaving = true, ValidatePackage = true });
				// Rewind the buffer after SaveAs so the copy starts at the first byte.
				buffer.Position = 0;
				// An xlsx file is already a zip package, so compressing it again gains little.
				await using Stream entry = zip.CreateEntry(WorkbookEntry, CompressionLevel.NoCompression).Open();
				await buffer.CopyToAsync(entry, cancellation);
			}

			progress?.Report("Saving reopenable review packet…");
			await using (Stream entry = zip.CreateEntry(PacketEntry, CompressionLevel.NoCompression).Open())
				await EngagementStore.WriteAsync(entry, engagement, cancellation);
			await using (Stream entry = zip.CreateEntry(RequestEntry, CompressionLevel.Fastest).Open())
			await using (var writer = new StreamWriter(entry))
				await writer.WriteLineAsync(snapshot.RequestText.AsMemory(), cancellation);
		}, cancellation);
	}

	static async Task<XLWorkbook> BuildWorkbookAsync(Engagement engagement, PacketInspection packet,
		CancellationToken cancellation)
	{
		var book = new XLWorkbook();
		// The caller owns the workbook only once it is returned; on any failure, including
		// cancellation, it is disposed here and the exception rethrown.
		try
		{
			IXLWorksheet overview = book.AddWorksheet("Engagement");
			IXLWorksheet statements = book.AddWorksheet("Statements");
			IXLWorksheet transactions = book.AddWorksheet("Transactions");
			IXLWorksheet brokerage = book.AddWorksheet("Brokerage fields");
			IXLWorksheet decisions = book.AddWorksheet("Decisions");
			IXLWorksheet history = book.AddWorksheet("Review history");
			IXLWorksheet evidence = book.AddWorksheet("Source evidence");
			// Shared by every sheet writer and local helper; it must be complete before
			// WriteEvidenceAsync runs at the end.
			var refs = new List<Workpaper.EvidenceReference>();
			// These counters are captured and advanced by the AddBrokerage and PutFile local
			// functions, so each call appends below the previous rows.
			int brokerRow = 2, findingRow = 2;
			var byId = packet.Statements.ToDictionary(row => row.Document.Id, row => row.Document);
			var fileIds = new Dictionary<Guid, string>();
			Workpaper.Prepare(overview, ["Item", "Value"], [35, 100]);
			Put(2, "Engagement", engagement.Name);
			// Signed off shows the reviewer; no Review record means sign-off is still awaited; a
			// Review that is not signed off needs renewal.
			Put(3, "Review status", engagement.SignedOff ? "Reviewed by " + engagement.Review!.Reviewer :
				engagement.Review == null ? "Awaiting sign-off" : "Sign-off needs renewal");
			Put(4, "Accounts identified", packet.AccountCount);
			Put(5, "Source files", packet.Statements.Count);
			Put(6, "Exact copies excluded", packet.Statements.Count(row => row.Duplicate));
			Put(7, "Missing evidence items", packet.MissingCount);
			Put(8, "Open decisions", packet.Decisions.Count(row => row.RequiresAttention));
			Put(9, "Scope", "Coverage gaps are checked between assigned statements. " +
				"Month labels give monthly coverage only.");
			Put(10, "Review packet", "Open Review packet.bse to reopen full sources, decisions, and sign-off offline.");
			overview.Cell("B9").Style.Alignment.WrapText = overview.Cell("B10").Style.Alignment.WrapText = true;
			overview.Rows(9, 10).Height = 30;
			Workpaper.Prepare(statements,
			[
				"File ID", "Account", "Period", "Source file", "Pages", "Treatment", "Opening", "Credits", "Debits",
			"Calculated closing", "Reported closing", "Variance", "SHA-256", "Account evidence", "Period evidence",
			"Statement checks", "Printed credits", "Printed debits"
			], [12, 34, 33, 36, 11, 36, 16, 16, 16, 19, 19, 16, 69, 19, 19, 17, 18, 18]);
			Workpaper.Prepare(transactions,
				["File ID", "Entry", "Date", "Description", "Credit", "Debit", "Printed balance", "Treatment", "Page", "Source"],
				[12, 10, 16, 46, 17, 17, 19, 18, 9, 18]);
			Workpaper.Prepare(brokerage, ["File ID", "Section", "Entry", "Field", "Value", "Page"], [12, 17, 11, 24, 46, 9]);
			int statementRow = 2, transactionRow = 2;
			// Sort by account ignoring case, then by period start, then with non-duplicates
			// (false) ahead of exact copies (true).
			PacketStatement[] sorted = packet.Statements.OrderBy(item => item.Account, StringComparer.OrdinalIgnoreCase)
				.ThenBy(item => item.Metadata.Period?.Start).ThenBy(item => item.Duplicate).ToArray();
			foreach (PacketStatement row in sorted)
			{
				cancellation.ThrowIfCancellationRequested();
				Statement document = row.Document;
				// The ID comes from the row number, so row 2 gives S001 and row 11 gives S010; IDs
				// follow the sorted order.
				string fileId = $"S{statementRow - 1:000}";
				fileIds.Add(document.Id, fileId);
				statements.Cell(statementRow, 1).Value = fileId;
				statements.Cell(statementRow, 2).Value = row.Account;
				statements.Cell(statementRow, 3).Value = row.Period;
				statements.Cell(statementRow, 4).Value = document.Name;
				statements.Cell(statementRow, 5).Value = document.Pages.Count;
				statements.Cell(statementRow, 6).Value = row.Status;
				statements.Cell(statementRow, 13).Value = document.ContentHash;
				Link(statements.Cell(statementRow, 14), document, row.Metadata.AccountSource, "Account identifier");
				Link(statements.Cell(statementRow, 15), document, row.Metadata.PeriodSource, "Statement period");
				// Omitted statements get 0 checks and skip balances, totals and transactions,
				// leaving only their identifying columns.
				statements.Cell(statementRow, 16).Value = row.Omitted ? 0 : row.Review.Issues.Count;
				if (!row.Omitted)
				{
					MoneyCell(statements.Cell(statementRow, 7), document.OpeningValue);
					MoneyCell(statements.Cell(statementRow, 11), document.ClosingValue);
					// An override source, when present, takes precedence, so the evidence link
					// points at where the overriding value came from.
					Place(statements.Cell(statementRow, 7), document, document.OpeningOverrideSource ??
						document.Opening?.Source, "Opening balance");
					Place(statements.Cell(statementRow, 11), document, document.ClosingOverrideSource ??
						document.Closing?.Source, "Closing balance");
					MoneyCell(statements.Cell(statementRow, 17), document.PrintedCredits?.Value);
					MoneyCell(statements.Cell(statementRow, 18), document.PrintedDebits?.Value);
					Place(statements.Cell(statementRow, 17), document, document.PrintedCredits?.Source, "Printed total credits");
					Place(statements.Cell(statementRow, 18), document, document.PrintedDebits?.Source, "Printed total debits");
					foreach (Transaction transaction in document.Transactions)
					{
						transactions.Cell(transactionRow, 1).Value = fileId;
						transactions.Cell(transactionRow, 2).Value = transaction.Number;
						IXLCell date = transactions.Cell(transactionRow, 3);
						// A parsed date is stored as a real date value; otherwise the extracted
						// text is kept unchanged.
						if (WorkpaperDate(transaction.Date, row.Metadata.Period, out DateTime modified))
						{
							date.Value = modified;
							date.Style.DateFormat.Format = "mm/dd/yyyy";
						}
						else date.Value = transaction.Date;
						transactions.Cell(transactionRow, 4).Value = transaction.Description;
						MoneyCell(transactions.Cell(transactionRow, 5), transaction.Credit);
						MoneyCell(transactions.Cell(transactionRow, 6), transaction.Debit);
						MoneyCell(transactions.Cell(transactionRow, 7), transaction.Balance);
						transactions.Cell(transactionRow, 8).Value = transaction.Excluded ? "Excluded" : "Use";
						transactions.Cell(transactionRow, 9).Value = transaction.Source.Page;
						Link(transactions.Cell(transactionRow, 10), document, transaction.Source, "Transaction row");
						foreach ((Field field, SourceSpan source) in transaction.Evidence)
							Place(transactions.Cell(transactionRow, (int)field + 3), document, source, field.ToString());
						if (transaction.Brokerage != null) AddBrokerage(document, fileId, "Activity", transaction.Number,
							transaction.Brokerage.Fields);
						transactionRow++;
					}
					var computed = row.Review.ComputedEnding;
					if (computed != null)
					{
						// For credit cards the Debits column is added and Credits subtracted:
						// opening 100, credits 30, debits 50 gives 80 for a bank account but 120
						// for a card.
						string opening = $"G{statementRow}", credit = $"{(document.IsCreditCard ? "I" : "H")}{statementRow}",
							debit = $"{(document.IsCreditCard ? "H" : "I")}{statementRow}";
						statements.Cell(statementRow, 10).FormulaA1 =
							$"IF(ISNUMBER({opening}),ROUND({opening}+{credit}-{debit},2),\"\")";
					}
					// The variance stays blank unless both calculated and reported closing are
					// numbers; for example 80 minus 79.50 gives 0.50.
					if (row.Review.Variance != null) statements.Cell(statementRow, 12).FormulaA1 =
						$"IF(COUNT(J{statementRow}:K{statementRow})=2,ROUND(J{statementRow}-K{statementRow},2),\"\")";
					statements.Range(statementRow, 7, statementRow, 12).Style.NumberFormat.Format = Workpaper.AmountFormat;
					if (document.Brokerage != null)
					{
						AddBrokerage(document, fileId, "Account", null, document.Brokerage.AccountValues.Values);
						for (int position = 0; position < document.Brokerage.Holdings.Count; position++)
							AddBrokerage(document, fileId, "Holding", position + 1, document.Brokerage.Holdings[position].Fields);
					}
				}
				statementRow++;
			}
			// At least 2, so the ranges stay valid (A2:A2) even when no transactions were written.
			int transactionEnd = Math.Max(2, transactionRow - 1);
			// A second pass is needed because the last transaction row is known only now; index +
			// 2 equals the statement's row because each sorted statement took exactly one row.
			for (int index = 0; index < sorted.Length; index++)
			{
				if (sorted[index].Omitted) continue;
				int current = index + 2;
				// SUMIFS matches both the File ID and the treatment "Use", so excluded
				// transactions drop out of the credit and debit totals.
				string criteria = $"Transactions!A2:A{transactionEnd},A{current},Transactions!H2:H{transactionEnd},\"Use\"";
				statements.Cell(current, 8).FormulaA1 = $"SUMIFS(Transactions!E2:E{transactionEnd},{criteria})";
				statements.Cell(current, 9).FormulaA1 = $"SUMIFS(Transactions!F2:F{transactionEnd},{criteria})";
			}
			Workpaper.Prepare(decisions, ["Status", "Type", "Finding", "Details", "File ID", "Evidence", "Related file",
				"Related evidence", "Request text"], [17, 25, 40, 69, 12, 17, 14, 18, 72]);
			foreach (PacketDecision decision in packet.Decisions)
			{
				decisions.Cell(findingRow, 1).Value = decision.RequiresAttention ? "Open" : "Excluded";
				decisions.Cell(findingRow, 2).Value = decision.Category;
				decisions.Cell(findingRow, 3).Value = decision.Title;
				decisions.Cell(findingRow, 4).Value = decision.Detail;
				decisions.Cell(findingRow, 4).Style.Alignment.WrapText = true;
				decisions.Row(findingRow).Height = 32;
				PutFile(decision.DocumentId, decision.Evidence, 5);
				PutFile(decision.RelatedDocumentId, decision.RelatedEvidence, 7);
				if (decision.Request != null) decisions.Cell(findingRow, 9).Value = decision.Request;
				findingRow++;
			}
			// A placeholder keeps the sheet readable when there are no decisions; findingRow stays
			// 2, so no filter is added.
			if (findingRow == 2) decisions.Cell("C2").Value = "No open decisions at export.";
			Workpaper.Prepare(history, ["Timestamp (UTC)", "Editor / reviewer", "Action", "File ID", "Field",
				"Before", "After", "Reason", "Original evidence", "Updated evidence"], [24, 22, 19, 12, 34, 24, 24, 60, 20, 20]);
			int historyRow = 2;
			foreach (AuditEntry entry in engagement.History)
			{
				history.Cell(historyRow, 1).Value = entry.Time.UtcDateTime;
				history.Cell(historyRow, 1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
				history.Cell(historyRow, 2).Value = entry.Actor;
				history.Cell(historyRow, 3).Value = entry.Action;
				// Entries whose document has no file ID, including those not tied to a statement,
				// are labelled Engagement.
				history.Cell(historyRow, 4).Value = fileIds.GetValueOrDefault(entry.DocumentId) ?? "Engagement";
				history.Cell(historyRow, 5).Value = entry.Field;
				history.Cell(historyRow, 6).Value = entry.Before ?? "";
				history.Cell(historyRow, 7).Value = entry.After ?? "";
				history.Cell(historyRow, 8).Value = entry.Reason;
				history.Cell(historyRow, 8).Style.Alignment.WrapText = true;
				history.Row(historyRow).Height = 34;
				// Evidence links are made only for documents still in the packet.
				if (byId.TryGetValue(entry.DocumentId, out Statement? document))
				{
					Link(history.Cell(historyRow, 9), document, entry.OriginalEvidence, "Original review evidence");
					Link(history.Cell(historyRow, 10), document, entry.UpdatedEvidence, "Updated review evidence");
				}
				historyRow++;
			}
			// Filters are applied after all rows exist, using each sheet's next-row counter.
			Filter(statements, statementRow, 18);
			Filter(transactions, transactionRow, 10);
			Filter(brokerage, brokerRow, 6);
			Filter(decisions, findingRow, 9);
			Filter(history, historyRow, 10);
			// The optional sheets are written before the evidence sheet so their references are
			// included in it.
			if (engagement.Ledgers.Count > 0)
				WriteLedger(book.AddWorksheet("Ledger tie-out"), engagement, packet, refs, fileIds);
			if (engagement.IntakeUpdates.Count > 0)
				WriteUpdates(book.AddWorksheet("Import changes"), engagement, byId, refs);
			await Workpaper.WriteEvidenceAsync(evidence, refs, packet: true, cancellation, fileIds, true);
			return book;

		void Put(int row, string label, XLCellValue value)
		{
			overview.Cell(row, 1).Value = label;
			overview.Cell(row, 2).Value = value;
		}
		void AddBrokerage(Statement document, string fileId, string section, int? entry, IEnumerable<BrokerageValue> values)
		{
			foreach (BrokerageValue value in values)
			{
				brokerage.Cell(brokerRow, 1).Value = fileId;
				brokerage.Cell(brokerRow, 2).Value = section;
				if (entry != null) brokerage.Cell(brokerRow, 3).Value = entry.Value;
				brokerage.Cell(brokerRow, 4).Value = value.Label;
				Workpaper.BrokerageCell(brokerage.Cell(brokerRow, 5), value);
				brokerage.Cell(brokerRow, 6).Value = value.Source.Page;
				Place(brokerage.Cell(brokerRow, 5), document, value.Source, value.Label);
				brokerRow++;
			}
		}
		void PutFile(Guid? id, SourceSpan? source, int column)
		{
			// A null ID or a document outside the packet leaves both columns empty; every ID in
			// byId got a file ID in the sort loop, so the indexer lookup succeeds.
			if (id is not Guid value || !byId.TryGetValue(value, out Statement? document)) return;
			decisions.Cell(findingRow, column).Value = fileIds[value];
			Link(decisions.Cell(findingRow, column + 1), document, source, "Decision evidence");
		}
		void Place(IXLCell cell, Statement doc, SourceSpan? source, string label)
		{
			// Only a source whose box has positive width and height is recorded; Place adds the
			// reference without changing the cell's value.
			if (source is { Box: { Width: > 0, Height: > 0 } }) refs.Add(new(cell, label, doc, source));
		}
		void Link(IXLCell cell, Statement doc, SourceSpan? source, string label)
		{
			// Link also replaces the cell text with a link label, but only when the box is usable.
			if (source is not { Box: { Width: > 0, Height: > 0 } }) return;
			cell.Value = "View evidence";
			Place(cell, doc, source, label);
		}
		}
		catch
		{
			book.Dispose();
			throw;
		}
	}

	static void Filter(IXLWorksheet sheet, int next, int columns)
	{
		// More than 2 means at least one data row exists; the filter covers the header through the
		// last written row.
		if (next > 2) sheet.Range(1, 1, next - 1, columns).SetAutoFilter();
	}

	static void WriteLedger(IXLWorksheet sheet, Engagement engagement, PacketInspection packet,
		List<Workpaper.EvidenceReference> references, Dictionary<Guid, string> fileIds)
	{
		Workpaper.Prepare(sheet,
			["Account", "Status", "Bank file ID", "Bank date", "Bank amount", "Ledger file", "CSV line",
			"Ledger date", "Ledger amount", "Ledger description", "Reference"],
			[35, 28, 14, 15, 17, 30, 11, 15, 17, 45, 24]);
		// Bank movements are read once and compared against every ledger.
		BankMovement[] movements = EngagementMovements.Read(packet.Statements);
		int row = 2;
		foreach (LedgerImport ledger in engagement.Ledgers)
		{
			foreach (LedgerFinding finding in LedgerTieOut.Compare(ledger, movements, packet.Statements))
			{
				// DefaultIfEmpty yields one null, so a finding with no book entries still gets a
				// row with only the bank side filled; each book entry otherwise gets its own row.
				foreach (LedgerEntry? entry in finding.Books.DefaultIfEmpty())
				{
					sheet.Cell(row, 1).Value = ledger.Account;
					sheet.Cell(row, 2).Value = finding.Status;
					// Only the first bank movement of a finding is shown, repeated on each of its
					// book rows.
					if (finding.Bank.FirstOrDefault() is { } bank)
					{
						sheet.Cell(row, 3).Value = fileIds[bank.Statement.Document.Id];
						Date(sheet.Cell(row, 4), bank.Date);
						MoneyCell(sheet.Cell(row, 5), bank.Amount);
						references.Add(new(sheet.Cell(row, 5), "Bank movement", bank.Statement.Document, bank.Source));
					}
					sheet.Cell(row, 6).Value = ledger.FileName;
					if (entry != null)
					{
						sheet.Cell(row, 7).Value = entry.Line;
						Date(sheet.Cell(row, 8), entry.Date);
						MoneyCell(sheet.Cell(row, 9), entry.Amount);
						sheet.Cell(row, 10).Value = entry.Description;
						sheet.Cell(row, 11).Value = entry.Reference;
					}
					row++;
				}
			}
		}
		Filter(sheet, row, 11);
		void Date(IXLCell cell, DateOnly value)
		{
			// The date is stored as midnight of that day, with a date-only display format.
			cell.Value = value.ToDateTime(TimeOnly.MinValue);
			cell.Style.DateFormat.Format = "yyyy-mm-dd";
		}
	}

	static void WriteUpdates(IXLWorksheet sheet, Engagement engagement, Dictionary<Guid, Statement> documents,
		List<Workpaper.EvidenceReference> references)
	{
		Workpaper.Prepare(sheet, ["Run (UTC)", "Change", "Finding", "Detail", "Evidence"],
			[23, 14, 34, 82, 19]);
		// Shared with the Add local function, which advances it by one per row.
		int index = 2;
		foreach (IntakeUpdate update in engagement.IntakeUpdates)
		{
			// Each update starts with a summary row listing the added files before its individual
			// findings.
			Add("Import", $"{update.AddedFiles.Length} source(s) added",
				$"{update.Unchanged} unchanged · {string.Join(", ", update.AddedFiles)}");
			foreach (FindingChange finding in update.Findings)
			{
				// The row is captured before Add advances index, so the evidence cell lands on
				// this finding's own row.
				int row = index;
				Add(finding.State, finding.Title, finding.Detail);
				if (finding is { DocumentId: Guid id, Evidence: { Box: { Width: > 0, Height: > 0 } } source } &&
					documents.TryGetValue(id, out Statement? document))
				{
					IXLCell cell = sheet.Cell(row, 5);
					cell.Value = "View source";
					references.Add(new(cell, "Import finding", document, source));
				}
			}

			void Add(string state, string title, string description)
			{
				sheet.Cell(index, 1).Value = update.Time.UtcDateTime;
				sheet.Cell(index, 1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
				sheet.Cell(index, 2).Value = state;
				sheet.Cell(index, 3).Value = title;
				sheet.Cell(index, 4).Value = description;
				sheet.Cell(index, 4).Style.Alignment.WrapText = true;
				sheet.Row(index++).Height = 31;
			}
		}
		Filter(sheet, index, 5);
	}

	static void MoneyCell(IXLCell cell, decimal? amount)
	{
		Workpaper.Number(cell, amount);
		cell.Style.NumberFormat.Format = Workpaper.AmountFormat;
	}

	/// <summary>
	/// An explicit date is used as is; otherwise the text is tried against each year of an explicit
	/// period spanning at most two calendar years, and accepted only if exactly one candidate falls
	/// inside the period.
	/// </summary>
	static bool WorkpaperDate(string value, PacketPeriod? period, out DateTime result)
	{
		if (Workpaper.ExplicitDate(value, out result)) return true;
		// Non-explicit periods and periods spanning three or more calendar years give no year to
		// complete the date.
		if (period is not { Explicit: true } || period.End.Year - period.Start.Year > 1) return false;
		DateOnly? match = null;
		for (int year = period.Start.Year; year <= period.End.Year; year++)
			if (DateOnly.TryParseExact(value.Trim() + " " + year, ["M/d yyyy", "MMM d yyyy", "MMMM d yyyy"],
				Display.Culture, DateTimeStyles.AllowWhiteSpaces, out DateOnly date) &&
				date >= period.Start && date <= period.End)
			{
				// A second in-range match makes the date ambiguous: for a period from 2023-01-01
				// to 2024-12-31, "3/5" fits both years and is rejected, while for 2023-12-15 to
				// 2024-01-14, "12/30" resolves only to 2023-12-30.
				if (match != null) return false;
				match = date;
			}
		if (match is not DateOnly completed) return false;
		result = completed.ToDateTime(TimeOnly.MinValue);
		return true;
	}
}
