/*
 * Turns a PDF or image of a bank statement into a parsed Statement made of per-page words, with
 * boxes normalized to the page from its top-left corner. PDF pages that have enough text and
 * little image area keep their text layer. Other pages, and image files, are rendered to PNG by
 * the Windows PDF renderer or else Poppler's pdftoppm, then read by Windows OCR or by Tesseract
 * run as a child process. After StatementParser.Parse, a weak OCR result gets a second reading:
 * pages are straightened and read as a table, and misread dates and low-confidence descriptions
 * are re-recognized from small crops. That second reading replaces the first only when it passes
 * checks against it, chiefly ScoreStatement. Rendered pages are cached in Statement.PageImages,
 * which RenderPageAsync and RecognizeRegionAsync share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using SkiaSharp;
using UglyToad.PdfPig; using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace BankStatementsExtractor;

public static class DocumentReader
{
    /// <summary>
    /// Target pixel length of a page's longer side: Windows rendering fixes width or height to it,
    /// pdftoppm receives it as -scale-to, and PrepareImage shrinks scans so neither side exceeds
    /// it.
    /// </summary>
    private const int RenderSize = 3200;
    /// <summary>
    /// 128 MiB limit, checked in ReadFileAsync before the whole file is loaded into memory;
    /// ReadAsync does not check byte length itself.
    /// </summary>
    private const long MaximumFileSize = 128L * 1024 * 1024;
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];

    public static bool SupportsPath(string path)
    {
        // Lowercasing makes the match case-insensitive, so .PDF and .Png are accepted too.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension == ".pdf" || ImageExtensions.Contains(extension);
    }

    public static async Task<Statement> ReadFileAsync(
        string path,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default,
        StatementLayout? layout = null
    )
    {
        await using FileStream input = File.OpenRead(path);
        if (input.Length > MaximumFileSize)
        {
            throw new InvalidDataException("Files over 128 MB must be split before import.");
        }

        // The capacity cast to int cannot overflow, because larger files were rejected above.
        using var output = new MemoryStream((int)input.Length);
        await input.CopyToAsync(output, cancellation);
        // The file name supplies the extension that picks the reader; the full path is passed on
        // as the statement's path.
        return await ReadAsync(
            Path.GetFileName(path),
            output.ToArray(),
            path,
            progress,
            cancellation,
            layout
        );
    }

    public static async Task<Statement> ReadAsync(
        string name,
        byte[] bytes,
        string? path = null,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default,
        StatementLayout? layout = null
    )
    {
        string extension = Path.GetExtension(name).ToLowerInvariant();
        // The raw bytes stay on the Statement so later page renders and region reads can go back
        // to the source.
        Statement statement = new(name, bytes, extension, path);
        if (ImageExtensions.Contains(extension))
        {
            progress?.Report("Reading scan");
            // Orientation and size are normalized first. Caching the result as page 1 makes
            // RenderPageAsync return this exact image, so the OCR boxes and later crops share one
            // pixel grid.
            byte[] image = PrepareImage(bytes);
            statement.PageImages[1] = image;
            statement.Pages.Add(await OcrPageAsync(1, image, cancellation));
        }
        else if (extension == ".pdf")
        {
            using UglyToad.PdfPig.PdfDocument pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
            for (int number = 1; number <= pdf.NumberOfPages; number++)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report($"Reading page {number} of {pdf.NumberOfPages}");
                var page = pdf.GetPage(number);
                // PdfPig measures in points from the bottom-left corner. Each edge is therefore
                // divided by the page size and Y is flipped, giving 0–1 coordinates from the
                // top-left, the same frame the OCR readers use.
                SourceWord[] words = [.. page.GetWords(NearestNeighbourWordExtractor.Instance)
                    .Select(word =>
                    {
                        var edges = word.BoundingBox;
                        return new SourceWord(
                            word.Text,
                            Region.FromEdges(
                                edges.Left / page.Width,
                                1 - edges.Top / page.Height,
                                edges.Right / page.Width,
                                1 - edges.Bottom / page.Height
                            )
                        );
                    })
                    .Where(w => w.Box.Width > 0 && w.Box.Height > 0 &&
                                !string.IsNullOrWhiteSpace(w.Text))];
                // An image counts only when it covers over 12% of the page, and the page counts as
                // a scan when those images together cover over 45%. For a 612×792-point page
                // (484,704 square points), one image must exceed about 58,164 and the sum about
                // 218,117. Abs keeps a flipped image box from subtracting area.
                bool mostlyImages = page.GetImages()
                    .Select(image => double.Abs(image.BoundingBox.Width * image.BoundingBox.Height))
                    .Where(area => area > page.Width * page.Height * 0.12)
                    .Sum() > page.Width * page.Height * 0.45;

                // Pages with fewer than 8 words, or that are mostly image area, go to rendering
                // and OCR instead of using the text layer.
                if (words.Length >= 8 && !mostlyImages)
                {
                    statement.Pages.Add(
                        new SourcePage(
                            number,
                            "PDF text",
                            words,
                            PdfWidth: page.Width,
                            PdfHeight: page.Height
                        )
                    );
                    continue;
                }

                try
                {
                    byte[] image = await RenderPageAsync(statement, number, cancellation);
                    SourcePage scanned = await OcrPageAsync(number, image, cancellation);
                    // When OCR finds nothing but the text layer had a few words, those words are
                    // kept instead of leaving the page empty; any OCR problem message stays on the
                    // page.
                    if (scanned.Words.Count == 0 && words.Length > 0)
                    {
                        scanned = scanned with { Words = words, Method = "Partial PDF text" };
                    }

                    // The PDF page size in points is kept on OCR pages as well.
                    statement.Pages.Add(scanned with { PdfWidth = page.Width, PdfHeight = page.Height });
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // Rendering or OCR failures other than cancellation still add the page, with
                    // whatever text-layer words exist and the error text as its problem, so one
                    // bad page does not stop the rest.
                    statement.Pages.Add(
                        new SourcePage(
                            number,
                            "Partial PDF text",
                            words,
                            "Scan could not be read. " + error.Message,
                            page.Width,
                            page.Height
                        )
                    );
                }
            }
        }
        else
        {
            throw new InvalidDataException("Choose a PDF, PNG, JPEG, BMP, or WebP file.");
        }

        // Parsing runs once on the first reading. When a layout is given, the second table reading
        // below is skipped.
        StatementParser.Parse(statement, layout);
        // A table reading is tried only when all of these hold: no caller layout, no Brokerage
        // result, and at least one page whose method ends in OCR ("Windows OCR" or "Tesseract
        // OCR", not "OCR unavailable"). The parse must also look weak: no transactions, some row
        // expecting a balance, or no row with a credit or debit.
        if (
            layout is null &&
            statement.Brokerage is null &&
            statement.Pages.Any(p => p.Method.EndsWith("OCR", StringComparison.Ordinal)) &&
            (statement.Transactions.Count == 0 ||
             statement.Transactions.Any(t => t.ExpectsBalance) ||
             statement.Transactions.All(t => t.Credit is null && t.Debit is null)))
        {
            Statement? straightened = await ReadTableOcrAsync(statement, cancellation);
            if (straightened is not null)
            {
                // ReadTableOcrAsync returns null whenever the first reading should stand, so a
                // non-null result has already passed its checks.
                return straightened;
            }
        }

        return statement;
    }

    /// <summary>
    /// Builds a fresh Statement from the same source bytes, re-reads every OCR page as a
    /// straightened table, and keeps text-layer pages unchanged. Renders and region reads go
    /// through the original statement, so its page cache is shared and the candidate's own cache
    /// stays empty.
    /// </summary>
    private static async Task<Statement?> ReadTableOcrAsync(Statement original, CancellationToken cancellation)
    {
        var candidate = new Statement(
            original.Name,
            original.SourceBytes,
            original.Extension,
            original.OriginalPath
        );
        foreach (SourcePage page in original.Pages)
        {
            if (!page.Method.EndsWith("OCR", StringComparison.Ordinal))
            {
                candidate.Pages.Add(page);
                continue;
            }

            byte[] bytes = await RenderPageAsync(original, page.Number, cancellation);
            SourcePage alternate = await ReadStraightenedTableAsync(page, bytes, cancellation);
            // A page that yields no table words abandons the whole candidate rather than mixing
            // the two readings.
            if (alternate.Words.Count == 0)
            {
                return null;
            }

            // Dates from the first reading patch the table reading first; any date-like misreads
            // that remain are then re-read from crops.
            SourcePage combined = CombineTableReadings(page, alternate);
            combined = await RetryDamagedDatesAsync(original, combined, cancellation);
            candidate.Pages.Add(combined with { PdfWidth = page.PdfWidth, PdfHeight = page.PdfHeight });
        }

        // Parsed without a layout, since this path only runs when none was given.
        StatementParser.Parse(candidate);
        // && binds tighter than ||. A lost opening or closing balance rejects the candidate on its
        // own, while the row-count check applies only when the first reading had balance-expecting
        // rows that carried an amount.
        if (original.Opening is not null && candidate.Opening is null ||
            original.Closing is not null && candidate.Closing is null ||
            original.Transactions.Any(t => t.ExpectsBalance &&
                (t.Credit is not null || t.Debit is not null)) &&
            original.Transactions.Count != candidate.Transactions.Count)
        {
            return null;
        }

        // Example: a first reading scoring 22 and a candidate scoring 25 give a gain of 3, which
        // is accepted when the candidate has rows.
        int scoreGain = ScoreStatement(candidate) - ScoreStatement(original);
        if (scoreGain < 0 || candidate.Transactions.Count == 0)
        {
            return null;
        }

        // A tie wins only when the first reading had balance-expecting rows and the candidate has
        // none.
        if (scoreGain == 0 &&
            (!original.Transactions.Any(t => t.ExpectsBalance) ||
             candidate.Transactions.Any(t => t.ExpectsBalance)))
        {
            return null;
        }

        // Runs only after acceptance, and edits candidate rows in place.
        await CheckDisputedDescriptionsAsync(original, candidate, cancellation);

        return candidate;
    }

    /// <summary>
    /// Gives low-confidence table descriptions (below 75) a third reading when exactly one
    /// first-reading description sits at the same spot with different text. The region is
    /// re-recognized, and the table row takes the first reading's text only if the new reading
    /// matches it exactly. Rows with no confidence are skipped.
    /// </summary>
    private static async Task CheckDisputedDescriptionsAsync(
        Statement first,
        Statement table,
        CancellationToken cancellation
    )
    {
        // Grouped by page, so each table row is compared only with first-reading rows from its own
        // page.
        var originals = first.Transactions
            .Where(t => t.Evidence.ContainsKey(Field.Description))
            .ToLookup(t => t.Source.Page);
        foreach (Transaction row in table.Transactions)
        {
            if (!row.Evidence.TryGetValue(Field.Description, out SourceSpan? span) ||
                span.Confidence is not { } confidence || confidence >= 75)
            {
                continue;
            }

            // Same spot means left edges within 0.012 of the page width and vertical centers
            // within 55% of the row's box height; for a box 0.01 tall, that is 0.0055.
            SourceSpan[] previous = originals[span.Page]
                .Select(t => t.Evidence[Field.Description])
                .Where(candidate =>
                    Math.Abs(candidate.Box.X - span.Box.X) < 0.012 &&
                    Math.Abs(candidate.Box.CenterY - span.Box.CenterY) < span.Box.Height * 0.55)
                .ToArray();
            // No match, several matches, or identical text leave the row alone.
            if (previous.Length != 1 || previous[0].Text == span.Text)
            {
                continue;
            }

            Region box = span.Box;
            try
            {
                // The crop is widened by 0.003 and heightened by 0.001 of the page on each side.
                // An InvalidDataException from an unreadable crop leaves the row as it was.
                SourceSpan proposal = await RecognizeRegionAsync(
                    first,
                    span.Page,
                    Region.FromEdges(box.X - 0.003, box.Y - 0.001, box.Right + 0.003, box.Bottom + 0.001),
                    cancellation
                );
                if (proposal.Text == previous[0].Text)
                {
                    row.Description = proposal.Text;
                    // Only the text and box change; the confidence stays the table reading's.
                    row.Evidence[Field.Description] = proposal with { Confidence = span.Confidence };
                }
            }
            catch (InvalidDataException)
            {
            }
        }
    }

    /// <summary>
    /// Puts slash-containing dates from the first reading into the table reading. Table words on
    /// the same row (centers within 60% of the date's height) that overlap the date horizontally
    /// are replaced by it, unless one of them is already a valid date or is more than three
    /// characters longer. Example, if IsTransactionDate accepts "03/14" but not "O3/l4": a table
    /// "O3/l4" is replaced, while "03/14Payment" (12 &gt; 5 + 3) is kept. With no overlapping table
    /// word, the date is simply added.
    /// </summary>
    private static SourcePage CombineTableReadings(SourcePage original, SourcePage alternate)
    {
        var words = alternate.Words.ToList();
        foreach (SourceWord word in original.Words.Where(
            w => w.Text.Contains('/') && StatementParser.IsTransactionDate(w.Text)))
        {
            List<SourceWord> damaged = words.Where(w =>
                Math.Abs(w.Box.CenterY - word.Box.CenterY) < word.Box.Height * 0.6 &&
                w.Box.X < word.Box.Right && w.Box.Right > word.Box.X).ToList();
            if (!damaged.Any(w => StatementParser.IsTransactionDate(w.Text)) &&
                !damaged.Any(w => w.Text.Length > word.Text.Length + 3))
            {
                foreach (SourceWord old in damaged)
                {
                    words.Remove(old);
                }

                words.Add(word);
            }
        }

        return alternate with { Words = words };
    }

    /// <summary>
    /// Re-recognizes words that look like damaged dates, each from a small crop of the rendered
    /// page, and keeps a retry only when it reads as a valid date.
    /// </summary>
    private static async Task<SourcePage> RetryDamagedDatesAsync(
        Statement doc,
        SourcePage page,
        CancellationToken cancellation
    )
    {
        SourceWord[] words = [.. page.Words];
        // Date columns are the left reading-box edges of words already read as slash dates.
        double[] dateColumns = [.. words
            .Where(w => w.Text.Contains('/') && StatementParser.IsTransactionDate(w.Text))
            .Select(w => w.ReadingBox.X)];
        for (int i = 0; i < words.Length; i++)
        {
            SourceWord word = words[i];
            // A candidate looks like a short date where digits may appear as O, o, G, g, I, l, S
            // or s, fails IsTransactionDate, and sits within 0.012 of a date column. For example,
            // "1S/O4" in a date column qualifies.
            if (StatementParser.IsTransactionDate(word.Text) ||
                !Regex.IsMatch(word.Text, @"^[\dOoGgIlSs]{1,2}/[\dOoGgIlSs]{1,2}$") ||
                !dateColumns.Any(x => double.Abs(x - word.ReadingBox.X) < 0.012))
            {
                continue;
            }

            Region box = word.Box;
            // Pads the word's box by 0.003 across and 0.0015 down on each side.
            var retry = Region.FromEdges(
                box.X - 0.003,
                box.Y - 0.0015,
                box.Right + 0.003,
                box.Bottom + 0.0015
            );
            try
            {
                // An unreadable crop leaves the word unchanged.
                SourceSpan read = await RecognizeRegionAsync(doc, page.Number, retry, cancellation);
                if (StatementParser.IsTransactionDate(read.Text))
                {
                    // The original ReadingBox is carried over, while the text, box and confidence
                    // come from the retry.
                    words[i] = new SourceWord(read.Text, read.Box, read.Confidence, word.ReadingBox);
                }
            }
            catch (InvalidDataException)
            {
            }
        }

        return page with { Words = words };
    }

    /// <summary>
    /// Up to 3 points per transaction: one for a credit or debit, one for a balance, and one for a
    /// date that IsTransactionDate accepts. Example: 10 rows, all with amounts, 8 with balances and
    /// 9 with valid dates, score 10 + 8 + 9 = 27.
    /// </summary>
    internal static int ScoreStatement(Statement statement) =>
        statement.Transactions.Sum(t => (t.Credit is null && t.Debit is null ? 0 : 1) +
            (t.Balance is null ? 0 : 1) + (StatementParser.IsTransactionDate(t.Date) ? 1 : 0));

    /// <summary>
    /// Reads an OCR page again with Tesseract's --psm 6 (one uniform block), first rotating the
    /// image upright when the first reading had skew. The skew comes from one word's LayoutBox (its
    /// box as OCR saw it) compared with its Box (its upright-mapped position).
    /// </summary>
    private static async Task<SourcePage> ReadStraightenedTableAsync(
        SourcePage page,
        byte[] image,
        CancellationToken cancellation
    )
    {
        using SKBitmap source = SKBitmap.Decode(image);
        // The word farthest from the image center, measured in pixels, is chosen, because a fixed
        // box error changes the angle least on a long radius.
        SourceWord? reference = page.Words.Where(w => w.LayoutBox is not null)
            .MaxBy(w => double.Pow((w.Box.X + w.Box.Width / 2 - 0.5) * source.Width, 2) +
                        double.Pow((w.Box.CenterY - 0.5) * source.Height, 2));
        // The skew is the difference between the two boxes' angles around the image center, in
        // degrees; without such a word, it is 0.
        double degrees = reference?.LayoutBox is { } box
            ? (Angle(reference.Box) - Angle(box)) * 180 / Math.PI
            : 0;
        // Under 0.15° the image is read as is, and its boxes need no mapping.
        if (double.Abs(degrees) < 0.15)
        {
            return await ReadTesseractAsync(page.Number, image, "6", cancellation);
        }

        // Downscales so the longer side is at most 2300 px, while smaller images keep scale 1.
        // Example: 3200×2400 gives 0.71875 and 2300×1725.
        double scale = Math.Min(1, 2300 / (double)Math.Max(source.Width, source.Height));
        using var bitmap = new SKBitmap(
            (int)Math.Round(source.Width * scale),
            (int)Math.Round(source.Height * scale),
            false
        );
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // Rotating by -degrees about the center undoes the skew. The source is drawn stretched
            // into the whole bitmap, so scaling happens in the same draw, and the uncovered
            // corners stay white.
            canvas.RotateDegrees(
                (float)-degrees,
                bitmap.Width / 2f,
                bitmap.Height / 2f
            );
            canvas.DrawBitmap(
                source,
                new SKRect(0, 0, bitmap.Width, bitmap.Height)
            );
        }

        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        SourcePage rotated = await ReadTesseractAsync(
            page.Number,
            data.ToArray(),
            "6",
            cancellation
        );
        if (double.Abs(degrees) < 0.001)
        {
            return rotated;
        }

        // Each word's box in the straightened image is kept as LayoutBox, and its Box is rotated
        // back by degrees into the unrotated page's frame, matching the first reading.
        return rotated with
        {
            Words =
            [.. rotated.Words.Select(w => w with
            {
                LayoutBox = w.Box,
                Box = MapOcrRegion(
                    w.Box.X * bitmap.Width,
                    w.Box.Y * bitmap.Height,
                    w.Box.Right * bitmap.Width,
                    w.Box.Bottom * bitmap.Height,
                    bitmap.Width,
                    bitmap.Height,
                    degrees
                ),
            })],
        };

        // Uses pixel offsets rather than normalized ones, so non-square pages do not distort the
        // angle.
        double Angle(Region region) =>
            Math.Atan2(
                (region.CenterY - 0.5) * source.Height,
                (region.X + region.Width / 2 - 0.5) * source.Width
            );
    }

    /// <summary>
    /// Returns a PNG of a page, from the statement's cache when present. For image statements, an
    /// uncached page is PrepareImage of the source bytes and is not stored. PDFs use the Windows
    /// renderer, then pdftoppm; when both fail, the InvalidDataException carries both messages.
    /// </summary>
    public static async Task<byte[]> RenderPageAsync(
        Statement statement,
        int number,
        CancellationToken cancellation = default
    )
    {
        // PageImages serves as its own lock, held only while the cache is read or written and not
        // during rendering.
        lock (statement.PageImages)
        {
            if (
                statement.PageImages.TryGetValue(
                    number,
                    out byte[]? cached
                )
            )
            {
                return cached;
            }
        }

        if (statement.Extension != ".pdf")
        {
            return PrepareImage(statement.SourceBytes);
        }

        byte[] png;
        try
        {
            // Off Windows the WinRT renderer is not touched: its module finalizer ends the process.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows PDF rendering is unavailable.");
            using IRandomAccessStream stream =
                new MemoryStream(statement.SourceBytes, false).AsRandomAccessStream();
            Windows.Data.Pdf.PdfDocument document =
                await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream).AsTask(cancellation);
            using PdfPage page = document.GetPage((uint)number - 1);
            using var rendered = new InMemoryRandomAccessStream();
            var options = new PdfPageRenderOptions
            {
                BitmapEncoderId = BitmapEncoder.PngEncoderId,
                IsIgnoringHighContrast = true,
            };
            // Only the longer side is set to RenderSize, for example a width of 3200 for a
            // landscape page; the other dimension is left to the renderer.
            if (page.Size.Width >= page.Size.Height)
            {
                options.DestinationWidth = RenderSize;
            }
            else
            {
                options.DestinationHeight = RenderSize;
            }

            await page.RenderToStreamAsync(rendered, options).AsTask(cancellation);
            // Rewinds the stream the renderer wrote so it can be copied from the start.
            rendered.Seek(0);
            using Stream source = rendered.AsStreamForRead();
            using var output = new MemoryStream();
            await source.CopyToAsync(output, cancellation);
            png = output.ToArray();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            try
            {
                // Any failure other than cancellation falls back to pdftoppm, including the
                // exception thrown above when not running on Windows.
                png = await RenderWithPopplerAsync(statement.SourceBytes, number, cancellation);
            }
            catch (Exception popplerError)
                when (popplerError is not OperationCanceledException)
            {
                throw new InvalidDataException(
                    $"PDF preview unavailable. {error.Message} {popplerError.Message}",
                    error
                );
            }
        }
        // Empty output is rejected before caching, so a blank result is never served later.
        if (png.Length == 0)
        {
            throw new InvalidDataException("The renderer returned an empty page.");
        }

        lock (statement.PageImages)
        {
            // At most 4 pages are kept. When the cache is full, the entry listed first by Keys is
            // dropped before the new one is stored.
            if (statement.PageImages.Count >= 4)
            {
                statement.PageImages.Remove(statement.PageImages.Keys.First());
            }

            statement.PageImages[number] = png;
        }
        return png;
    }

    /// <summary>
    /// OCRs one normalized rectangle of a page and returns its text, its page-space box and its
    /// lowest word confidence. The crop is enlarged on a white margin and read with OcrPageAsync,
    /// and its word boxes are mapped back to page coordinates. Bad arguments throw
    /// ArgumentException; unreadable crops throw InvalidDataException.
    /// </summary>
    public static async Task<SourceSpan> RecognizeRegionAsync(
        Statement statement,
        int page,
        Region region,
        CancellationToken cancellation = default
    )
    {
        // The page must be within 1..Pages.Count. The finiteness check sums the four values, so a
        // single NaN or infinity fails it.
        if (
            page < 1 ||
            page > statement.Pages.Count ||
            !double.IsFinite(region.X + region.Y + region.Width + region.Height) ||
            region.Width <= 0 ||
            region.Height <= 0
        )
        {
            throw new ArgumentException("Select a rectangular field on the source page.");
        }

        byte[] rendered = await RenderPageAsync(statement, page, cancellation);
        using SKBitmap original =
            SKBitmap.Decode(rendered)
            ?? throw new InvalidDataException("The source page could not be decoded.");
        // Edges become pixels, using floor for the start and ceiling for the end, clamped so the
        // crop stays inside the image and is at least 1 px. Example: X 0.25 and right 0.5 on a
        // 2000 px page give x 500 and right 1000.
        int x = Math.Clamp((int)Math.Floor(region.X * original.Width), 0, original.Width - 1);
        int y = Math.Clamp((int)Math.Floor(region.Y * original.Height), 0, original.Height - 1);
        int right = Math.Clamp(
            (int)Math.Ceiling(region.Right * original.Width),
            x + 1,
            original.Width
        );
        int bottom = Math.Clamp(
            (int)Math.Ceiling(region.Bottom * original.Height),
            y + 1,
            original.Height
        );
        int width = right - x;
        int height = bottom - y;
        // Crops under 5 px in either direction are refused.
        if (width < 5 || height < 5)
        {
            throw new ArgumentException("Draw a box large enough to contain the complete field.");
        }

        // The scale enlarges short crops until their height reaches 85 px, never goes below 1, and
        // caps the longer side at 3160 px. Example: 400×20 takes 85/20 = 4.25 (cap 7.9), giving
        // 1700×85; 1000×20 is capped at 3.16, giving 3160×63.
        double scale = Math.Min(Math.Max(1, 85.0 / height), 3160.0 / Math.Max(width, height));
        int scaledWidth = Math.Max(1, (int)Math.Round(width * scale));
        int scaledHeight = Math.Max(1, (int)Math.Round(height * scale));
        // A 20 px white border on every side (40 px added per dimension) keeps the text off the
        // image edge.
        using var image = new SKBitmap(scaledWidth + 40, scaledHeight + 40, false);
        using (var canvas = new SKCanvas(image))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(
                original,
                new SKRect(x, y, right, bottom),
                new SKRect(20, 20, 20 + scaledWidth, 20 + scaledHeight)
            );
        }

        using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        // Ordinary page OCR runs on the crop, so OcrPageAsync's choice between Windows and
        // Tesseract applies.
        SourcePage partial = await OcrPageAsync(page, encoded.ToArray(), cancellation);
        if (partial.Problem is not null || partial.Words.Count == 0)
        {
            throw new InvalidDataException(partial.Problem ?? "No readable text was found in this region.");
        }
        // Words are joined in StatementParser.Lines order, on boxes mapped back to the page so
        // its line tolerance applies; in the enlarged crop a descender would split a line. Min
        // over nullable confidences skips nulls and gives null only when no word has one.
        SourceWord[] words =
        [
            .. StatementParser.Lines(partial with { Words = [.. partial.Words.Select(word => word with { Box = MapBox(word.Box), LayoutBox = word.LayoutBox is { } layout ? MapBox(layout) : null })] })
                .SelectMany(line => line.Words),
        ];
        Region mapped = Region.Around(words.Select(word => word.Box));
        // The span's box is built from the mapped word boxes and must have a positive size.
        if (mapped.Width <= 0 || mapped.Height <= 0)
        {
            throw new InvalidDataException("The reading has no valid source box.");
        }

        return new SourceSpan(
            page,
            mapped,
            string.Join(' ', words.Select(word => word.Text)),
            words.Min(word => word.Confidence)
        );

        Region MapBox(Region box) => Region.FromEdges(MapX(box.X), MapY(box.Y), MapX(box.Right), MapY(box.Bottom));

        // Inverts the crop placement: subtract the 20 px border, divide by the scale, add the crop
        // offset, clamp to the crop, and normalize by the page width. A word starting at pixel 20
        // of the enlarged image maps to x, the crop's left edge.
        double MapX(double location)
        {
            double sourceX =
                x + (location * image.Width - 20) * width / scaledWidth;
            return Math.Clamp(sourceX, x, right) / original.Width;
        }

        double MapY(double location)
        {
            double sourceY =
                y + (location * image.Height - 20) * height / scaledHeight;
            return Math.Clamp(sourceY, y, bottom) / original.Height;
        }
    }

    /// <summary>
    /// Runs pdftoppm on one page (-f and -l both set to that page), cut to the crop box and scaled
    /// so the longer side is RenderSize, as a single PNG. RunAsync sends the PDF bytes on standard
    /// input and returns standard output.
    /// </summary>
    private static Task<byte[]> RenderWithPopplerAsync(
        byte[] bytes,
        int page,
        CancellationToken cancellation
    )
    {
        // Invariant culture keeps the page number as plain ASCII digits.
        string pageText = page.ToString(CultureInfo.InvariantCulture);
        return RunAsync(
            FindExecutable("pdftoppm", "BANK_POPPLER"),
            [
                "-f", pageText, "-l", pageText, "-singlefile", "-cropbox",
                "-scale-to", RenderSize.ToString(CultureInfo.InvariantCulture),
                "-png", "-",
            ],
            bytes,
            "Install Poppler or set BANK_POPPLER to pdftoppm.",
            cancellation
        );
    }

    /// <summary>
    /// Windows OCR is used on Windows unless BANK_TESSERACT is set. An empty Windows result is returned as is,
    /// and only a Windows failure falls through to Tesseract sparse-text mode (--psm 11).
    /// </summary>
    private static async Task<SourcePage> OcrPageAsync(
        int page,
        byte[] image,
        CancellationToken cancellation
    )
    {
        string? windowsProblem = null;
        if (OperatingSystem.IsWindows() && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BANK_TESSERACT")))
        {
            try
            {
                // The image is decoded into a premultiplied BGRA8 software bitmap for the OCR
                // engine.
                var decoder = await BitmapDecoder
                    .CreateAsync(new MemoryStream(image).AsRandomAccessStream())
                    .AsTask(cancellation);
                using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied
                ).AsTask(cancellation);
                // The language is fixed to en-US; a missing language pack becomes an error and
                // therefore a Tesseract fallback.
                OcrEngine engine = OcrEngine.TryCreateFromLanguage(new("en-US"))
                    ?? throw new InvalidOperationException(
                        "Windows English (United States) OCR is unavailable."
                    );
                OcrResult text = await engine.RecognizeAsync(bitmap).AsTask(cancellation);
                SourceWord[] words =
                [
                    .. text.Lines.SelectMany(line => line.Words)
                        .Select(word =>
                        {
                            var edges = word.BoundingRect;
                            // Boxes are normalized by the bitmap's pixel size.
                            var box = Region.FromEdges(
                                edges.Left / bitmap.PixelWidth,
                                edges.Top / bitmap.PixelHeight,
                                edges.Right / bitmap.PixelWidth,
                                edges.Bottom / bitmap.PixelHeight
                            );
                            // When Windows OCR reports a nonzero text angle, Box is the position
                            // rotated through MapOcrRegion and LayoutBox keeps the raw box;
                            // ReadStraightenedTableAsync later recovers the skew from that pair.
                            double angle = text.TextAngle ?? 0;
                            if (!double.IsFinite(angle) || double.Abs(angle) < 0.001)
                            {
                                return new SourceWord(word.Text, box);
                            }

                            return new SourceWord(
                                word.Text,
                                MapOcrRegion(
                                    edges.Left,
                                    edges.Top,
                                    edges.Right,
                                    edges.Bottom,
                                    bitmap.PixelWidth,
                                    bitmap.PixelHeight,
                                    angle
                                ),
                                LayoutBox: box
                            );
                        })
                ];
                return new SourcePage(
                    page,
                    "Windows OCR",
                    words,
                    words.Length == 0 ? "OCR returned no readable words." : null
                );
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Only the message is kept, to be joined with Tesseract's if that also fails.
                windowsProblem = error.Message;
            }
        }

        SourcePage tesseract = await ReadTesseractAsync(
            page,
            image,
            "11",
            cancellation
        );
        // The two messages are joined only when Tesseract also has a problem; a good Tesseract
        // page hides the Windows error.
        return windowsProblem is not null && tesseract.Problem is not null
            ? tesseract with { Problem = $"{windowsProblem} {tesseract.Problem}" }
            : tesseract;
    }

    /// <summary>
    /// Runs Tesseract with the image on standard input and TSV on standard output, in the given
    /// page segmentation mode. Any failure except cancellation becomes an empty "OCR unavailable"
    /// page with the error text, so this method throws only on cancellation.
    /// </summary>
    private static async Task<SourcePage> ReadTesseractAsync(
        int page,
        byte[] image,
        string segmentation,
        CancellationToken cancellation
    )
    {
        try
        {
            byte[] tsv = await RunAsync(
                FindExecutable("tesseract", "BANK_TESSERACT"),
                ["stdin", "stdout", "-l", "eng", "--psm", segmentation, "tsv"],
                image,
                "Install Tesseract with English data or set BANK_TESSERACT to tesseract.",
                cancellation
            );
            using SKBitmap decoded = SKBitmap.Decode(image)
                ?? throw new InvalidDataException("Could not decode the scan.");
            // The image is decoded only for its pixel size, because TSV coordinates are in pixels.
            SourceWord[] words =
            [
                .. Encoding.UTF8.GetString(tsv)
                    .Split('\n')
                    .Select(line => ReadTsvWord(line, decoded.Width, decoded.Height))
                    .OfType<SourceWord>(),
            ];
            return new SourcePage(
                page,
                "Tesseract OCR",
                words,
                words.Length == 0 ? "OCR returned no readable words." : null
            );
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return new SourcePage(page, "OCR unavailable", [], error.Message);
        }
    }

    /// <summary>
    /// Rotates a pixel-space box by degrees about the image center and returns the normalized
    /// axis-aligned box around its four rotated corners. At 0° it only normalizes; at 90° on a
    /// 100×100 image, the pixel corner (100, 0) maps to (1, 1). Rotations that are not quarter
    /// turns make the result larger than the input box.
    /// </summary>
    private static Region MapOcrRegion(
        double left,
        double top,
        double right,
        double bottom,
        int width,
        int height,
        double degrees
    )
    {
        double radians = degrees * Math.PI / 180;
        double sin = Math.Sin(radians), cos = Math.Cos(radians);
        (double X, double Y)[] corners =
        [
            Map(left, top), Map(right, top), Map(right, bottom), Map(left, bottom),
        ];
        return Region.FromEdges(
            corners.Min(p => p.X),
            corners.Min(p => p.Y),
            corners.Max(p => p.X),
            corners.Max(p => p.Y)
        );

        (double X, double Y) Map(double x, double y) => (
            0.5 + ((x - width / 2.0) * cos - (y - height / 2.0) * sin) / width,
            0.5 + ((x - width / 2.0) * sin + (y - height / 2.0) * cos) / height
        );
    }

    /// <summary>
    /// Parses one line of Tesseract TSV, whose 12 columns are level, page, block, paragraph, line,
    /// word, left, top, width, height, confidence and text. Only level 5 (word) rows with text and
    /// parseable numbers count, so the header and block rows give null. The split limit of 12 keeps
    /// any tab inside the text column, and a negative confidence becomes null.
    /// </summary>
    private static SourceWord? ReadTsvWord(string line, int width, int height)
    {
        string[] cells = line.TrimEnd('\r').Split('\t', 12);
        if (
            cells.Length != 12 ||
            cells[0] != "5" ||
            string.IsNullOrWhiteSpace(cells[11]) ||
            !int.TryParse(cells[6], out int left) ||
            !int.TryParse(cells[7], out int top) ||
            !int.TryParse(cells[8], out int boxWidth) ||
            !int.TryParse(cells[9], out int boxHeight) ||
            !double.TryParse(cells[10], NumberStyles.Float, CultureInfo.InvariantCulture, out double confidence)
        )
        {
            return null;
        }

        return new SourceWord(
            cells[11],
            Region.FromEdges(
                left / (double)width,
                top / (double)height,
                (left + boxWidth) / (double)width,
                (top + boxHeight) / (double)height
            ),
            confidence >= 0 ? confidence : null
        );
    }

    /// <summary>
    /// Normalizes an uploaded scan to an upright PNG whose sides are no longer than RenderSize. The
    /// pixel count is checked from the header before decoding; for example, 10000×9000 is 90
    /// million pixels and is refused.
    /// </summary>
    private static byte[] PrepareImage(byte[] bytes)
    {
        using SKData data = SKData.CreateCopy(bytes);
        using SKCodec codec =
            SKCodec.Create(data) ?? throw new InvalidDataException("The image is invalid or unsupported.");
        if ((long)codec.Info.Width * codec.Info.Height > 80_000_000)
        {
            throw new InvalidDataException("Scans over 80 megapixels must be resized before import.");
        }

        using SKBitmap source =
            SKBitmap.Decode(codec)
            ?? throw new InvalidDataException("Could not decode the scan.");
        SKEncodedOrigin origin = codec.EncodedOrigin;
        // EXIF origins LeftTop through LeftBottom (values 5 to 8 in SkiaSharp's enum) are the
        // quarter-turn cases, so the output width and height swap.
        bool rotated = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        // Example: a 4000×3000 scan gives 0.8 and 3200×2400; smaller scans keep scale 1.
        double scale = Math.Min(1, RenderSize / (double)Math.Max(source.Width, source.Height));
        int width = Math.Max(1, (int)Math.Round((rotated ? source.Height : source.Width) * scale));
        int height = Math.Max(1, (int)Math.Round((rotated ? source.Width : source.Height) * scale));
        using var corrected = new SKBitmap(width, height, false);
        using (var canvas = new SKCanvas(corrected))
        {
            canvas.Clear(SKColors.White);
            // Transforms are applied around the output center: move there, scale, apply the
            // orientation flip or turn, then draw the source centered on that point.
            canvas.Translate(width / 2f, height / 2f);
            canvas.Scale((float)scale);
            switch (origin)
            {
                case SKEncodedOrigin.TopRight:
                    canvas.Scale(-1, 1);
                    break;
                case SKEncodedOrigin.BottomRight:
                    canvas.RotateDegrees(180);
                    break;
                case SKEncodedOrigin.BottomLeft:
                    canvas.Scale(1, -1);
                    break;
                case SKEncodedOrigin.LeftTop:
                    canvas.RotateDegrees(90);
                    canvas.Scale(1, -1);
                    break;
                case SKEncodedOrigin.RightTop:
                    canvas.RotateDegrees(90);
                    break;
                case SKEncodedOrigin.RightBottom:
                    canvas.RotateDegrees(90);
                    canvas.Scale(-1, 1);
                    break;
                case SKEncodedOrigin.LeftBottom:
                    canvas.RotateDegrees(-90);
                    break;
            }

            canvas.DrawBitmap(
                source,
                -source.Width / 2f,
                -source.Height / 2f
            );
        }

        using SKData encoded = corrected.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// An environment variable path wins. Otherwise, macOS checks fixed install folders and a
    /// per-user tools folder, and Windows checks the default Tesseract install under Program Files.
    /// Failing those, the bare name is returned for Process.Start to resolve.
    /// </summary>
    private static string FindExecutable(string file, string environment)
    {
        string? configured = Environment.GetEnvironmentVariable(environment);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        var candidates = new List<string>();
        if (OperatingSystem.IsMacOS())
        {
            candidates.AddRange(
                [
                    "/opt/homebrew/bin",
                    "/usr/local/bin",
                    "/opt/local/bin",
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".local/share/syvalix/bse-document-tools/bin"
                    ),
                ]
            );
        }

        foreach (string candidate in candidates)
        {
            string executable = Path.Combine(candidate, file);
            if (File.Exists(executable))
            {
                return executable;
            }
        }

        if (OperatingSystem.IsWindows() && file == "tesseract")
        {
            string installed = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Tesseract-OCR", "tesseract.exe"
            );
            if (File.Exists(installed))
            {
                return installed;
            }
        }

        return file;
    }

    /// <summary>
    /// Runs a tool with the input bytes on standard input and returns its standard output, with a
    /// two-minute limit.
    /// </summary>
    private static async Task<byte[]> RunAsync(
        string executable,
        string[] arguments,
        byte[] input,
        string setup,
        CancellationToken cancellation
    )
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        foreach (string argument in arguments)
        {
            // ArgumentList passes each argument separately, so no quoting is needed.
            process.StartInfo.ArgumentList.Add(argument);
        }

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception startError)
        {
            // A Win32Exception at start, raised for example when the executable is not found,
            // becomes an InvalidOperationException carrying the setup hint.
            throw new InvalidOperationException(setup, startError);
        }

        // Linked to the caller's token, so either caller cancellation or the two-minute timeout
        // triggers the kill below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using CancellationTokenRegistration _ = timeout.Token.Register(() =>
        {
            try
            {
                // Errors from a process that has already exited are ignored.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        });
        using var output = new MemoryStream();
        // Standard error and output are drained before the input is written, so a tool that writes
        // while still reading cannot block on a full pipe.
        Task<string> error = process.StandardError.ReadToEndAsync(timeout.Token);
        Task copied = process.StandardOutput.BaseStream.CopyToAsync(output, timeout.Token);
        try
        {
            // A tool that exits early makes this write fail with an IOException, which is ignored;
            // the exit code then decides the result.
            await process.StandardInput.BaseStream.WriteAsync(input, timeout.Token);
        }
        catch (IOException) when (process.HasExited)
        {
        }
        finally
        {
            // Closing standard input signals end of file, which the tool needs before it can
            // finish reading.
            process.StandardInput.Close();
        }

        try
        {
            await Task.WhenAll(copied, process.WaitForExitAsync(timeout.Token));
            string message = (await error).Trim();
            // A nonzero exit surfaces the trimmed standard error, cut to 500 characters.
            if (process.ExitCode != 0)
            {
                throw new InvalidDataException(
                    message.Length <= 500 ? message : message[..500]
                );
            }
        }
        catch (OperationCanceledException)
            when (!cancellation.IsCancellationRequested)
        {
            // Cancellation the caller did not request can only come from the timeout, so it is
            // reported as a TimeoutException; caller cancellation propagates unchanged.
            throw new TimeoutException("The local document tool timed out.");
        }

        return output.ToArray();
    }
}
