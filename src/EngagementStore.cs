/*
 * Saves and loads an engagement as one gzip-compressed JSON packet. WriteAsync copies the live
 * engagement into private records, and ReadAsync rebuilds it by calling each record's Restore,
 * after checking the packet version and that document identifiers are unique. SaveAsync goes
 * through WriteLocalAsync, which writes a staging file beside the target and only then moves it
 * into place. OpenAsync reads either a bare packet file or a ZIP that contains the packet as a
 * named entry.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BankStatementsExtractor;

public static class EngagementStore
{
    /// <summary>
    /// Parameters from PacketReviewEnabled onward have defaults, so they come back as false or null
    /// when the JSON lacks them. That is why ReadAsync coalesces each collection with an empty one
    /// and tests Cash before using it.
    /// </summary>
    private sealed record Packet(
        int Version, string Name, string Preparer, int Revision, SignOff Review, AuditEntry[] History,
        RollforwardRequest HoldingsComparison, Document[] Documents, bool PacketReviewEnabled = false,
        Dictionary<string, string> IntakeFailures = null, LedgerImport[] Ledgers = null,
        IntakeUpdate[] IntakeUpdates = null, string[] ReviewedSourceRows = null,
        CashPacket Cash = null);
    private sealed record CashPacket(
        ProcessorReport[] Reports, PayoutConfirmation[] Payouts, JournalDraft[] Journals,
        RecurringRule[] Rules, ClientQuestion[] Questions, PriorSetup Prior,
        WorkpaperSnapshot Workpaper);
    /// <summary>
    /// The linked transaction is kept only as its row Number, because the object itself cannot
    /// survive serialization. Document.Restore joins it back by number.
    /// </summary>
    private sealed record Issue(string Code, string Message, SourceSpan Source, int? Row);
    /// <summary>
    /// A flat, serializable copy of a Transaction. Reviewed carries SourceReviewed, and the
    /// brokerage detail becomes a nested BrokerageRow when it is present.
    /// </summary>
    private sealed record LedgerRow(
        int Number, SourceSpan Source, Dictionary<Field, SourceSpan> Evidence, string[] Notes, string Date,
        string Description, decimal? Credit, decimal? Debit, decimal? Balance, decimal? UnclassifiedAmount,
        SourceSpan UnclassifiedSource, bool Edited, bool Reviewed, bool Excluded, BrokerageRow Brokerage,
        bool ExpectsBalance = false)
    {
        public static LedgerRow From(Transaction row) => new(
            row.Number, row.Source, row.Evidence, row.ExtractionNotes.ToArray(), row.Date,
            row.Description, row.Credit, row.Debit, row.Balance, row.UnclassifiedAmount, row.UnclassifiedSource,
            row.Edited, row.SourceReviewed, row.Excluded,
            row.Brokerage is { } value ? BrokerageRow.From(value) : null, row.ExpectsBalance);

        /// <summary>
        /// Notes and Evidence are added into collections the new Transaction already owns, not
        /// assigned, so they are copied into it.
        /// </summary>
        public Transaction Restore()
        {
            Transaction value = new(Number, Source)
            {
                Date = Date, Description = Description, Credit = Credit, Debit = Debit,
                Balance = Balance, ExpectsBalance = ExpectsBalance, UnclassifiedAmount = UnclassifiedAmount,
                UnclassifiedSource = UnclassifiedSource, Edited = Edited, SourceReviewed = Reviewed, Excluded = Excluded,
                Brokerage = Brokerage?.Restore()
            };
            value.ExtractionNotes.AddRange(Notes);
            foreach ((Field field, SourceSpan source) in Evidence) value.Evidence.Add(field, source);
            return value;
        }
    }
    private sealed record BrokerageRow(SourceSpan Source, bool Pending, BrokerageValue[] Values)
    {
        public static BrokerageRow From(BrokerageRecord row) => new(row.Source, row.PendingSettlement, row.Fields);
        /// <summary>
        /// Values is stored as a plain array and keyed again by each item's Field. A repeated Field
        /// makes Add throw and stops the restore.
        /// </summary>
        public BrokerageRecord Restore()
        {
            BrokerageRecord value = new(Source) { PendingSettlement = Pending };
            foreach (BrokerageValue item in Values) value.Values.Add(item.Field, item);
            return value;
        }
    }
    private sealed record Holdings(
        BrokerageRow[] Positions, BrokerageValue[] AccountValues, bool CashIncomplete, string AccountId,
        bool MultipleAccounts)
    {
        /// <summary>
        /// Only the values of AccountValues are saved. Restore rebuilds the keys from each value's
        /// own Field.
        /// </summary>
        public static Holdings From(BrokerageData data) => new(
            data.Holdings.Select(BrokerageRow.From).ToArray(), data.AccountValues.Values.ToArray(),
            data.CashLedgerIncomplete, data.AccountId, data.MultipleAccounts);
        public BrokerageData Restore()
        {
            BrokerageData value = new()
            { CashLedgerIncomplete = CashIncomplete, AccountId = AccountId, MultipleAccounts = MultipleAccounts };
            value.Holdings.AddRange(Positions.Select(position => position.Restore()));
            foreach (BrokerageValue item in AccountValues) value.AccountValues.Add(item.Field, item);
            return value;
        }
    }
    private sealed record Document(Guid Id, string Name, string Extension, string Hash, byte[] Original,
                                   SourcePage[] Pages, LedgerRow[] Rows, Issue[] Issues, Holdings Brokerage,
                                   SourceTotal Opening, SourceTotal Closing, SourceTotal Credits, SourceTotal Debits,
                                   decimal? OpeningOverride, decimal? ClosingOverride,
                                   SourceSpan OpeningOverrideSource, SourceSpan ClosingOverrideSource,
                                   string AppliedLayout, PacketAssignment PacketAssignment = null,
                                   string PacketExclusion = null, bool IsCreditCard = false)
    {
        /// <summary>
        /// The statement's full source bytes are embedded together with their SHA-256 hex. Restore
        /// uses the hash to check that those bytes were not altered.
        /// </summary>
        public static Document From(Statement value) => new(
            value.Id, value.Name, value.Extension, HashBytes(value.SourceBytes), value.SourceBytes,
            value.Pages.ToArray(), value.Transactions.Select(LedgerRow.From).ToArray(),
            value.ExtractionIssues.Select(issue => new Issue(issue.Code, issue.Message, issue.Source,
                issue.Transaction?.Number)).ToArray(),
            value.Brokerage is { } data ? Holdings.From(data) : null,
            value.Opening, value.Closing, value.PrintedCredits, value.PrintedDebits,
            value.OpeningOverride, value.ClosingOverride, value.OpeningOverrideSource, value.ClosingOverrideSource,
            value.AppliedLayout, value.PacketAssignment, value.PacketExclusion, value.IsCreditCard);
        public Statement Restore()
        {
            // The source is rejected if it is empty, larger than 134,217,728 bytes (128 × 1024 ×
            // 1024), or if its hash no longer matches.
            if (Original.Length == 0 || Original.Length > 128 * 1024 * 1024 || Hash != HashBytes(Original))
                throw new InvalidDataException($"The embedded source for {Name} failed its integrity check.");
            // Pages must be numbered 1..n in order, and so must rows. For example, pages 1, 2, 4
            // fail at index 2, because 4 ≠ 3. Zero rows passes, but zero pages does not.
            if (Pages.Length == 0 || Pages.Where((page, index) => page.Number != index + 1).Any()
                || Rows.Where((row, index) => row.Number != index + 1).Any())
                throw new InvalidDataException($"Page or transaction numbering is invalid in {Name}.");
            // Path.GetFileName keeps only the final name segment of the stored Name.
            Statement restored = new(Path.GetFileName(Name), Original, Extension, null)
            {
                Id = Id, Opening = Opening, Closing = Closing, PrintedCredits = Credits, PrintedDebits = Debits,
                Brokerage = Brokerage?.Restore(), OpeningOverride = OpeningOverride,
                ClosingOverride = ClosingOverride, OpeningOverrideSource = OpeningOverrideSource,
                ClosingOverrideSource = ClosingOverrideSource, AppliedLayout = AppliedLayout,
                IsCreditCard = IsCreditCard, PacketAssignment = PacketAssignment, PacketExclusion = PacketExclusion
            };
            restored.Pages.AddRange(Pages);
            restored.Transactions.AddRange(Rows.Select(row => row.Restore()));
            // ToDictionary cannot meet a duplicate key here, because the numbering check has
            // already forced every row number to be unique.
            Dictionary<int, Transaction> byNumber = restored.Transactions.ToDictionary(row => row.Number);
            foreach (Issue issue in Issues)
                restored.ExtractionIssues.Add(new ReviewIssue(
                    issue.Code, issue.Message, issue.Source,
                    issue.Row is { } row ? byNumber.GetValueOrDefault(row) : null));
            return restored;
        }
    }
    /// <summary>
    /// The number is written into every packet. ReadAsync refuses any packet whose number differs,
    /// older or newer.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// MaxDepth limits JSON nesting to 48 levels, both when writing and when reading packets.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 48 };
    /// <summary>
    /// Serialization runs inside WriteLocalAsync, so a failed or cancelled write never replaces an
    /// existing file at path.
    /// </summary>
    public static Task SaveAsync(string path, Engagement value, CancellationToken cancellation = default)
        => WriteLocalAsync(path, stream => WriteAsync(stream, value, cancellation), cancellation);
    internal static async Task WriteAsync(Stream stream, Engagement value, CancellationToken cancellation)
    {
        Packet packet = new(Version, value.Name, value.Preparer, value.Revision, value.Review, value.History.ToArray(),
            value.HoldingsComparison, value.Statements.Select(Document.From).ToArray(), value.PacketReviewEnabled,
            value.IntakeFailures, value.Ledgers.ToArray(), value.IntakeUpdates.ToArray(),
            value.ReviewedSourceRows.ToArray(),
            new CashPacket(value.ProcessorReports.ToArray(), value.PayoutConfirmations.ToArray(),
                value.JournalDrafts.ToArray(), value.CashRules.ToArray(), value.ClientQuestions.ToArray(),
                value.PriorCashSetup, value.CashWorkpaperSnapshot));
        // leaveOpen is true, so the caller's stream stays open. Disposing the GZipStream at the
        // end of the method flushes the gzip trailer before WriteLocalAsync moves the file.
        await using GZipStream compressed = new(stream, CompressionLevel.Fastest, true);
        await JsonSerializer.SerializeAsync(compressed, packet, Json, cancellation);
    }
    public static async Task<Engagement> OpenAsync(string path, CancellationToken cancellation = default)
    {
        await using FileStream stream = File.OpenRead(path);
        // Any extension other than .zip, compared case-insensitively, is read as a bare gzip
        // packet.
        if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return await ReadAsync(stream, cancellation);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        // If the named entry is missing, the ZIP is rejected rather than searched for another
        // packet.
        ZipArchiveEntry entry = archive.GetEntry(PacketExport.PacketEntry)
            ?? throw new InvalidDataException("The ZIP has no engagement packet.");
        await using Stream packet = entry.Open();
        return await ReadAsync(packet, cancellation);
    }
    private static async Task<Engagement> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        await using GZipStream compressed = new(stream, CompressionMode.Decompress, true);
        Packet packet = await JsonSerializer.DeserializeAsync<Packet>(compressed, Json, cancellation);
        // Three cases are rejected: a JSON null, a version mismatch, and duplicate document Ids,
        // which are found by comparing the distinct count with the array length.
        if (packet is null || packet.Version != Version
            || packet.Documents.Select(x => x.Id).Distinct().Count() != packet.Documents.Length)
            throw new InvalidDataException("This engagement format or its document identifiers are invalid.");
        Engagement value = new()
        {
            Name = packet.Name, Preparer = packet.Preparer, Revision = packet.Revision, Review = packet.Review,
            HoldingsComparison = packet.HoldingsComparison, PacketReviewEnabled = packet.PacketReviewEnabled
        };
        value.History.AddRange(packet.History);
        value.Ledgers.AddRange(packet.Ledgers ?? []);
        value.IntakeUpdates.AddRange(packet.IntakeUpdates ?? []);
        // UnionWith folds in the reviewed rows, so a repeated entry in the packet collapses into
        // one.
        value.ReviewedSourceRows.UnionWith(packet.ReviewedSourceRows ?? []);
        // A packet without the Cash section leaves the cash collections empty and PriorCashSetup
        // and CashWorkpaperSnapshot at their defaults.
        if (packet.Cash is { } cash)
        {
            value.ProcessorReports.AddRange(cash.Reports);
            value.PayoutConfirmations.AddRange(cash.Payouts);
            value.JournalDrafts.AddRange(cash.Journals);
            value.CashRules.AddRange(cash.Rules);
            value.ClientQuestions.AddRange(cash.Questions);
            value.PriorCashSetup = cash.Prior;
            value.CashWorkpaperSnapshot = cash.Workpaper;
        }
        foreach ((string file, string reason) in packet.IntakeFailures ?? [])
            value.IntakeFailures.Add(file, reason);
        foreach (Document document in packet.Documents)
        {
            // Cancellation is checked before each document, because each restore hashes and
            // validates up to 128 MiB of source.
            cancellation.ThrowIfCancellationRequested();
            value.Statements.Add(document.Restore());
        }
        return value;
    }
    internal static async Task WriteLocalAsync(
        string path, Func<Stream, Task> write, CancellationToken cancellation)
    {
        // The full path guarantees that GetDirectoryName returns the real folder, so the staging
        // file sits on the same volume as the target.
        string target = Path.GetFullPath(path);
        // A random Guid in "N" format gives a dot-prefixed .tmp name. CreateNew below throws
        // rather than reuse a file that already exists.
        string staging = Path.Combine(
            Path.GetDirectoryName(target),
            $".{Guid.NewGuid():N}.tmp");
        // The finally deletes the staging file whenever the move did not happen, for example after
        // a failed write or a cancellation. After a successful move the file is gone and nothing
        // is deleted.
        try
        {
            await using (FileStream stream = new(
                staging, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                await write(stream);
            // This check comes after the stream is closed and before the move, so a late
            // cancellation leaves the old target untouched.
            cancellation.ThrowIfCancellationRequested();
            // Passing true for overwrite lets the move replace an existing target.
            File.Move(staging, target, true);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }
    /// <summary>
    /// The output is uppercase hex with 64 characters. Restore compares it with != on strings,
    /// which is ordinal, so the stored Hash must keep this exact case.
    /// </summary>
    private static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
