  /*
   * Helper members for the main window: they turn ledger findings into report items, open bundled
   * assets by name, parse spreadsheet cell addresses and gather evidence from packet decisions.
   * All but the last are static; MatchesSelectedDocument alone reads window state.
   */
  using Avalonia;
  using Avalonia.Controls;
  using Avalonia.Input;
  using Avalonia.Interactivity;
  using Avalonia.Platform;
  using System.IO;
  using System.Text.Json;
  using Avalonia.Markup.Xaml;
  using Avalonia.Threading;
  using Avalonia.VisualTree;

  namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private static ReportItem BuildReportItem((LedgerImport Ledger, LedgerFinding Finding) pair)
    {
        // Bank rows come first, then book rows tagged with the ledger file name, line and short
        // date.
        var evidence = pair.Finding.Bank.Select(row => "Bank · " + row.Label + " · " + row.Entry.Description)
            .Concat(pair.Finding.Books.Select(row => pair.Ledger.FileName + " · line " + row.Line + " · " + row.Date.ToString("MMM d") + " · " + Display.Money(row.Amount) + " · " + row.Description + " " + row.Reference));
        // Rows are joined with newlines; attachments come only from bank rows, each labelled "Bank
        // source".
        return new ReportItem(pair.Finding.Status, string.Join("\n", evidence), pair.Finding.Bank.Select(row => row.Evidence("Bank source")).ToArray());
    }

    /// <summary>
    /// Escaping keeps the whole name as one path segment under the folder.
    /// </summary>
    internal static Stream OpenAdvancedAsset(string name) => AssetLoader.Open(new Uri("avares://BankStatementsExtractor/Assets/Advanced/" + Uri.EscapeDataString(name)));
    internal static Stream OpenCashAsset(string name) => AssetLoader.Open(new Uri("avares://BankStatementsExtractor/Assets/Cash/" + Uri.EscapeDataString(name)));
    internal static (int Row, int Column) ParseCellAddress(string value)
    {
        int column = 0, index = 0;
        while (index < value.Length && index < 3 && char.ToUpperInvariant(value[index]) is >= 'A' and <= 'Z') column = column * 26 + char.ToUpperInvariant(value[index++]) - 64;
        // "AB12" yields (12, 28); a non-numeric remainder yields (0, 0), and "12" yields (12, 0).
        return int.TryParse(value.AsSpan(index), out var row) ? (row, column) : (0, 0);
    }

    internal static List<PositionEvidence> CollectEvidence(PacketDecision item)
    {
        var rows = new List<PositionEvidence>();
        // Each entry is added only when both its id and evidence are present, so the list may be
        // empty.
        if (item.DocumentId is { } id && item.Evidence is { } evidence) rows.Add(new PositionEvidence(id, "Source evidence", evidence));
        if (item.RelatedDocumentId is { } related && item.RelatedEvidence is { } relatedEvidence) rows.Add(new PositionEvidence(related, "Related source", relatedEvidence));
        return rows;
    }

    private bool MatchesSelectedDocument(Statement item) => item.Id == SelectedPacketDocument;
}
