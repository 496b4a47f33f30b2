/*
 * Defines shared file-type filters for the window's file pickers. Each filter pairs a display
 * label with glob patterns, covering CSV, XLSX, text, zip and the .bse and .bslayout formats. The
 * picker dialogs elsewhere in the window can reuse these static instances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using UglyToad.PdfPig;
using System.IO.Compression;
using System.Text.Json;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private static readonly FilePickerFileType LedgerCsv = new("Ledger CSV") { Patterns = ["*.csv"] };
    private static readonly FilePickerFileType FirmXlsx = new("Excel workpaper") { Patterns = ["*.xlsx"] };
    /// <summary>
    /// Statement and scan imports list MIME types as well as extensions, covering PDF plus the four
    /// raster image formats.
    /// </summary>
    private static readonly FilePickerFileType StatementFiles = new("Statements and scans")
    {
        Patterns = ["*.pdf", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"],
        MimeTypes = ["application/pdf", "image/png", "image/jpeg", "image/bmp", "image/webp"]
    };
    private static readonly FilePickerFileType TextFile = new("Text file") { Patterns = ["*.txt"] };
    private static readonly FilePickerFileType EngagementFiles = new("Statement review packet") { Patterns = ["*.bse"] };
    private static readonly FilePickerFileType PacketZip = new("Engagement handoff") { Patterns = ["*.zip"] };
    private static readonly FilePickerFileType LayoutFiles = new("Statement layout") { Patterns = ["*.bslayout"] };
}
