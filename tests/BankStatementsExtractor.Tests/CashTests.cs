/*
 * Exercises the cash workpaper: payout matching against processor CSVs, balanced journal drafts
 * and their approval, recurring payee rules, client questions and replies, ledger import and
 * tie-out, and transfer tracing. Bank statements are drawn as PDFs and read through
 * DocumentReader; two of them are cached statically and shared by every engagement built here. UI
 * cases open a shown MainWindow on an engagement and start a private async handler by reflection.
 * They find each dialog by title among the owned windows, fill label-paired fields, click buttons
 * by caption, then await the handler. The other cases call the workpaper, import and tie-out types
 * directly.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BankStatementsExtractor.Tests;

public class CashTests
{
    // Text statements in the generic Northline layout: header block, balances, then dated rows with a running balance.
    static async Task<Statement> Bank(string name, string account, decimal opening, params (string Date, string Description, decimal Amount)[] rows)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // One 612 × 792 pt page. The header block, the balances and the table all use fixed y
        // positions.
        var page = builder.AddPage(612, 792);
        void Left(string text, double x, double y) => page.AddText(text, 10, new PdfPoint(x, y), font);
        // Right-aligns text by measuring it and starting it one text width to the left of x.
        void Right(string text, double x, double y) => Left(text, x - page.MeasureText(text, 10, new PdfPoint(0, y), font)[^1].EndBaseLine.X, y);
        // Amounts print unsigned, with thousands separators and two decimals, in the invariant
        // culture.
        static string Money(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);
        Left("Northline Bank", 50, 752); Left(account, 50, 734); Left("Statement period: January 1, 2026 through January 31, 2026", 50, 716);
        // The ending balance is the opening plus all row amounts. For checking: 18,400.00 +
        // 6,250.00 + 12,000.00 − 5,000.00 − 2,400.00 − 25.00 = 29,225.00.
        Left("Beginning balance $" + Money(opening), 50, 452); Left("Ending balance $" + Money(opening + rows.Sum(row => row.Amount)), 50, 436);
        Left("Date", 50, 410); Left("Description", 100, 410); Right("Withdrawals", 380, 410); Right("Deposits", 470, 410); Right("Balance", 560, 410);
        double y = 392; var balance = opening;
        foreach (var row in rows)
        {
            balance += row.Amount;
            // The sign picks the column: negatives print as withdrawals ending at 380, all others
            // as deposits ending at 470. Every row carries its running balance.
            Left(row.Date, 50, y); Left(row.Description, 100, y); Right(Money(Math.Abs(row.Amount)), row.Amount < 0 ? 380 : 470, y); Right(Money(balance), 560, y);
            y -= 16;
        }
        return await DocumentReader.ReadAsync(name, builder.Build());
    }

    /// <summary>
    /// Lazy caches one read per test run. The same Statement object is added to every engagement,
    /// so a case that altered it would affect the other cases.
    /// </summary>
    static readonly Lazy<Task<Statement>> checking = new(() => Bank("checking.pdf", "Business Checking account number: 4401220735", 18400m,
        ("01/05", "Client deposit Harbor Design", 6250m), ("01/12", "STRIPE PAYOUT", 12000m), ("01/15", "Online transfer to Reserve 9981", -5000m),
        ("01/20", "ACH Maple Realty rent", -2400m), ("01/31", "Service fee", -25m)));
    /// <summary>
    /// Reserve deposits are 3,000 on 01/14, 5,000 on 01/15, 2,000 on 01/16 and 900 on 01/19. The
    /// transfer cases pair them against the 5,000 checking withdrawal on 01/15.
    /// </summary>
    static readonly Lazy<Task<Statement>> reserve = new(() => Bank("reserve.pdf", "Business Savings account number: 4401229981", 40000m,
        ("01/14", "Online transfer from Checking 0735", 3000m), ("01/15", "Online transfer from Checking 0735", 5000m), ("01/16", "Mobile deposit", 2000m), ("01/19", "Mobile deposit", 900m)));

    static async Task<Engagement> Client(bool withReserve = false)
    {
        // The preparer set here is a name that approval must later refuse as reviewer.
        var engagement = new Engagement { Name = "Harbor Design", Preparer = "Sam" };
        engagement.Statements.Add(await checking.Value);
        if (withReserve) engagement.Statements.Add(await reserve.Value);
        return engagement;
    }

    const string StripeHeader = "automatic_payout_id,balance_transaction_id,automatic_payout_effective_at,reporting_category,currency,gross,fee,net";
    /// <summary>
    /// One payout of three rows: charge net 12,136.60, refund −120.00 and fee −16.60 sum to
    /// 12,000.00, the deposit of 01/12. Fees total 363.40 + 16.60 = 380.00.
    /// </summary>
    static readonly string[] Payout = ["po_1,txn_1,2026-01-09 00:00:00,charge,usd,12500.00,363.40,12136.60", "po_1,txn_2,2026-01-09,refund,usd,-120.00,0.00,-120.00", "po_1,txn_3,2026-01-09,fee,usd,-16.60,0.00,-16.60"];
    static Stream Text(string value) => new MemoryStream(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// The report is keyed to the statement's account through its PacketIntake metadata.
    /// </summary>
    static ProcessorReport Report(Statement bank, string csv)
    {
        var metadata = PacketIntake.Metadata(bank);
        return ProcessorReport.Read(Text(csv), "stripe.csv", metadata.AccountLabel, metadata.AccountKey!);
    }

    const string Books = "Date,Reference,Description,Amount\n2026-01-05,JE-101,Client deposit Harbor Design,6250.00\n2026-01-12,JE-102,Stripe payout,12000.00\n" +
        "2026-01-15,JE-105,Transfer to reserve,-5000.00\n2026-01-20,JE-118,Maple Realty rent,-2400.00\n2026-01-20,JE-118,Maple Realty rent,-2400.00\n2026-01-30,1043,Check 1043,-600.00";

    /// <summary>
    /// The ledger covers January 2026, and reverse flips the sign of every amount.
    /// </summary>
    static LedgerImport Ledger(Statement bank, string csv, bool reverse = false)
    {
        var metadata = PacketIntake.Metadata(bank);
        return LedgerImport.Read(Text(csv), "books.csv", metadata.AccountKey!, metadata.AccountLabel, new(2026, 1, 1), new(2026, 1, 31), reverse);
    }

    /// <summary>
    /// Payout results and bank movements are computed only from the statements that Inspect
    /// returns.
    /// </summary>
    static PayoutResult[] Payouts(Engagement engagement) => CashWorkpaper.Payouts(engagement, PacketIntake.Inspect(engagement).Statements);
    static BankMovement[] Movements(Engagement engagement) => EngagementMovements.Read(PacketIntake.Inspect(engagement).Statements);

    /// <summary>
    /// A checking engagement whose single payout has been confirmed against its only candidate
    /// deposit.
    /// </summary>
    static async Task<Engagement> Verified()
    {
        var engagement = await Client();
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], string.Join("\n", [StripeHeader, .. Payout])));
        var payout = Payouts(engagement).Single();
        CashWorkpaper.ConfirmPayout(engagement, payout, payout.Candidates.Single(), "Alex");
        return engagement;
    }

    /// <summary>
    /// Takes the duplicate rent finding and saves a 2,400.00 draft that debits cash and credits
    /// rent. The draft editor's name is given, and 'Checked JE-118' is passed to SaveDraft.
    /// </summary>
    static async Task<(Engagement Engagement, JournalDraft Draft)> Drafted()
    {
        var engagement = await Client();
        engagement.Ledgers.Add(Ledger(engagement.Statements[0], Books));
        var finding = LedgerTieOut.Compare(engagement.Ledgers[0], Movements(engagement)).First(item => item.Status == "Possible duplicate in books");
        var draft = CashWorkpaper.BuildLedgerDraft(engagement.Ledgers[0], finding, "Alex", 2400m, "1000 Cash", "6100 Rent", "Reverse duplicate rent");
        CashWorkpaper.SaveDraft(engagement, draft, "Checked JE-118");
        return (engagement, draft);
    }

    /// <summary>
    /// Builds on the draft and asks about the 'Missing from books' decision, which is the service
    /// fee. When a reply is given, it is attached at once.
    /// </summary>
    static async Task<(Engagement Engagement, ClientQuestion Question)> Asked(string? reply = null)
    {
        var (engagement, _) = await Drafted();
        var decision = PacketIntake.Inspect(engagement).Decisions.First(item => item.Title == "Missing from books");
        var question = CashWorkpaper.NewQuestion(decision, "What was the January 31 service fee for?");
        engagement.ClientQuestions.Add(question);
        if (reply != null) CashWorkpaper.AttachReply(engagement, question, reply, "Alex");
        return (engagement, engagement.ClientQuestions[0]);
    }

    // The window as a user reaches it: private handlers are called as the view calls them, dialogs are found among its owned windows.
    static MainWindow Open(Engagement engagement)
    {
        var window = new MainWindow();
        window.Show();
        // Loads the engagement into the shown window; the second argument is passed as null.
        Call(window, "DisplayEngagement", engagement, null);
        return window;
    }

    /// <summary>
    /// Unlike the brokerage helper, this also finds public methods and works on any target,
    /// including the private dialog object.
    /// </summary>
    static object? Call(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, arguments);

    /// <summary>
    /// Calls a click handler with a null sender and a fresh RoutedEventArgs.
    /// </summary>
    static void Handler(MainWindow window, string name) => Call(window, name, null, new RoutedEventArgs());

    static async Task<Window> Dialog(MainWindow window, string title)
    {
        // Polls every 25 ms for up to 400 tries, about ten seconds. Only the most recently opened
        // owned window is compared, and its title must match exactly.
        for (var wait = 0; wait < 400; wait++)
        {
            if (window.OwnedWindows.LastOrDefault() is { } open && open.Title == title) return open;
            await Task.Delay(25);
        }
        // On timeout the message lists the titles of the windows that are open.
        throw new InvalidOperationException("No dialog " + title + "; open: " + string.Join(", ", window.OwnedWindows.Select(item => item.Title)));
    }

    /// <summary>
    /// A dialog field is a StackPanel with exactly two children, the first a TextBlock holding the
    /// label. The second child is returned, and the cast fails if it has another type.
    /// </summary>
    static T Field<T>(Window dialog, string label) where T : Control => (T)dialog.GetLogicalDescendants().OfType<StackPanel>()
        .First(panel => panel.Children.Count == 2 && panel.Children[0] is TextBlock { Text: var text } && text == label).Children[1];

    /// <summary>
    /// Clicks the first button whose string content matches exactly.
    /// </summary>
    static void Click(Window dialog, string content) => dialog.GetLogicalDescendants().OfType<Button>()
        .First(button => button.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Joins all TextBlock texts, one per line, so cases can check for substrings.
    /// </summary>
    static string Texts(Window dialog) => string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));

    /// <summary>
    /// The window's Activity text block, where status messages appear.
    /// </summary>
    static string Activity(MainWindow window) => window.FindControl<TextBlock>("Activity")!.Text!;

    [Fact]
    public Task CashMenuListsItsCountsAndRunsTheChosenAction() => Headless.Run(async () =>
    {
        var engagement = await Client();
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], string.Join("\n", [StripeHeader, .. Payout])));
        var window = Open(engagement);
        Handler(window, "CashWorkpaperClick");
        var menu = await Dialog(window, "Cash workpaper");
        // Before any action is chosen, the menu counts one unverified payout and no journals.
        Assert.Contains("Payouts · 0 verified of 1", Texts(menu));
        Assert.Contains("Journals · 0 approved, 0 drafts", Texts(menu));
        Click(menu, "Review payout evidence…");
        var review = await Dialog(window, "Review payouts");
        // The payout picker item carries the status of the only payout.
        Assert.Contains("One deposit to confirm", (string)Field<ComboBox>(review, "Payout").SelectedItem!);
        review.Close();
        window.Close();
    });

    [Fact]
    public async Task StripeCsvIsReadAndGroupedIntoAPayoutMatchedToTheExactDeposit()
    {
        var engagement = await Client();
        // An extra description column on every row is accepted and does not change the grouping.
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], string.Join("\n", [StripeHeader + ",description", .. Payout.Select(row => row + ",Invoice")])));
        var payout = Payouts(engagement).Single();
        // Net 12,500 − 120 − 380 = 12,000.00 equals the deposit, so there is exactly one candidate
        // to confirm.
        Assert.Equal(("po_1", 12000m, 12500m, 120m, 380m, "One deposit to confirm"), (payout.Id, payout.Net, payout.Sales, payout.Refunds, payout.Fees, payout.Status));
        Assert.Equal("STRIPE PAYOUT", payout.Candidates.Single().Entry.Description);
    }

    [Fact]
    public Task PayoutReviewShowsTheBankEvidenceAndTheProcessorTotals() => Headless.Run(async () =>
    {
        var engagement = await Client();
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], string.Join("\n", [StripeHeader, .. Payout])));
        var window = Open(engagement);
        // The handler task keeps running while its dialogs are open. It is awaited once the last
        // dialog is closed.
        var running = (Task)Call(window, "ReviewPayoutsAsync")!;
        Click(await Dialog(window, "Review payouts"), "Continue");
        var report = await Dialog(window, "po_1");
        // Charges 12,500.00, refunds 120.00 and fees 380.00 come from the CSV, and the bank line
        // shows the printed 12,000.00.
        Assert.Contains("Charges $12,500.00 · Refunds $120.00 · Fees $380.00", Texts(report));
        Assert.Contains("STRIPE PAYOUT · printed 12,000.00", Texts(report));
        report.Close();
        await running;
        window.Close();
    });

    [Fact]
    public Task VerifyingTheDepositMarksThePayoutVerified() => Headless.Run(async () =>
    {
        var engagement = await Client();
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], string.Join("\n", [StripeHeader, .. Payout])));
        var window = Open(engagement);
        // The payout is computed before the dialog opens. The check after confirming recomputes it
        // and sees it as verified.
        var running = (Task)Call(window, "VerifyPayoutAsync", Payouts(engagement).Single())!;
        var verify = await Dialog(window, "Verify bank deposit");
        Field<TextBox>(verify, "Your name").Text = "Alex";
        Click(verify, "Verify deposit");
        await running;
        Assert.Equal("Verified payout", Payouts(engagement).Single().Status);
        Assert.Equal("Alex", engagement.PayoutConfirmations.Single().Actor);
        window.Close();
    });

    [Fact]
    public Task PayoutJournalIsDraftedBalancedFromTheVerifiedDeposit() => Headless.Run(async () =>
    {
        var engagement = await Verified();
        var window = Open(engagement);
        var running = (Task)Call(window, "DraftPayoutAsync", Payouts(engagement).Single())!;
        var editor = await Dialog(window, "Draft payout journal");
        // Every labelled field is filled before saving, because only a balanced draft is saved.
        foreach (var (label, text) in new[] { ("Bank", "1000 Cash"), ("Gross charges offset", "4000 Sales"), ("Refunds", "4100 Refunds"), ("Fees", "6200 Fees"), ("Existing books checked", "Nothing booked") })
            Field<TextBox>(editor, label).Text = text;
        Click(editor, "Save balanced draft");
        await running;
        var draft = engagement.JournalDrafts.Single();
        Assert.True(draft.Balanced);
        // Debits 12,000 + 120 + 380 equal the 12,500 sales credit, so the draft balances.
        Assert.Equal(new[] { ("1000 Cash", 12000m, 0m), ("4100 Refunds", 120m, 0m), ("6200 Fees", 380m, 0m), ("4000 Sales", 0m, 12500m) }, draft.Lines.Select(line => (line.Account, line.Debit, line.Credit)));
        window.Close();
    });

    [Fact]
    public Task LedgerFindingIsDraftedAsABalancedAdjustment() => Headless.Run(async () =>
    {
        var engagement = await Client();
        engagement.Ledgers.Add(Ledger(engagement.Statements[0], Books));
        var window = Open(engagement);
        var running = (Task)Call(window, "DraftLedgerAsync")!;
        var editor = await Dialog(window, "Draft from a ledger finding");
        // The finding picker starts on the duplicate rent.
        Assert.StartsWith("Possible duplicate in books", (string)Field<ComboBox>(editor, "Finding").SelectedItem!);
        foreach (var (label, text) in new[] { ("Adjustment", "2,400.00"), ("Debit", "1000 Cash"), ("Credit", "6100 Rent"), ("Memo", "Reverse duplicate rent"), ("Prepared by", "Alex") })
            Field<TextBox>(editor, label).Text = text;
        Click(editor, "Save balanced draft");
        await running;
        // The typed '2,400.00' becomes a 2,400 debit to cash and a 2,400 credit to rent.
        Assert.Equal(new[] { ("1000 Cash", 2400m, 0m), ("6100 Rent", 0m, 2400m) }, engagement.JournalDrafts.Single().Lines.Select(line => (line.Account, line.Debit, line.Credit)));
        window.Close();
    });

    [Fact]
    public Task JournalApprovalRefusesThePreparerAndAcceptsASeparateReviewer() => Headless.Run(async () =>
    {
        var (engagement, _) = await Drafted();
        var window = Open(engagement);
        var running = (Task)Call(window, "ReviewJournalsAsync")!;
        var review = await Dialog(window, "Review journals");
        // Action index 1 leads to the Approve journal dialog.
        Field<ComboBox>(review, "Action").SelectedIndex = 1;
        Click(review, "Continue");
        var approve = await Dialog(window, "Approve journal");
        // The engagement's preparer written in lower case is still refused, and the dialog stays
        // open showing the message.
        Field<TextBox>(approve, "Reviewer").Text = "sam";
        Field<TextBox>(approve, "Review note").Text = "Agreed to JE-118";
        Click(approve, "Approve entry");
        Assert.Contains("Use a reviewer distinct from the preparer and draft editor", Texts(approve));
        Field<TextBox>(approve, "Reviewer").Text = "Robin";
        Click(approve, "Approve entry");
        // A distinct reviewer lets the handler finish and is recorded on the draft.
        await running;
        Assert.Equal("Robin", engagement.JournalDrafts.Single().Reviewer);
        window.Close();
    });

    [Fact]
    public Task ApprovedJournalExportIsGatedInTrialAndTheWriterProducesTheCsv() => Headless.Run(async () =>
    {
        var (engagement, draft) = await Drafted();
        CashWorkpaper.ApproveDraft(engagement, draft, "Robin", "Agreed");
        var window = Open(engagement);
        // Without activation, export stops and shows the trial message in the status line. The
        // writer is then called directly.
        await (Task)Call(window, "ExportJournalsAsync")!;
        Assert.Equal("Review is free. Activate Syvalix to save or export your work.", Activity(window));
        window.Close();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        try
        {
            await CashWorkpaper.ExportJournalsAsync(path, engagement);
            // The file starts with the UTF-8 byte order mark.
            Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(path)[..3]);
            var lines = File.ReadAllLines(path);
            Assert.Equal("Journal ID,Date,Account,Debit,Credit,Memo,Bank document,Bank page,Bank box,Supporting CSV,CSV lines,Reviewer", lines[0]);
            // The journal row carries the draft id, date, account and amounts, the bank document,
            // page and box, the supporting CSV name, both duplicate lines '5; 6' and the reviewer.
            // The header plus the debit and credit lines make three lines.
            Assert.Matches("^[0-9a-f]{32},2026-01-20,\"1000 Cash\",2400.00,0.00,\"Reverse duplicate rent\",[0-9a-f-]{36},1,\"[0-9. ]+\",\"books.csv\",\"5; 6\",\"Robin\"$", lines[1]);
            Assert.Equal(3, lines.Length);
        }
        finally { File.Delete(path); }
    });

    [Fact]
    public async Task PriorEngagementSetupIsBroughtForwardAndFlagsMissingAndNewAccounts()
    {
        var prior = await Client();
        // A saved rule for the checking account: expected 2,400.00 with zero tolerance.
        prior.CashRules.Add(new(PacketIntake.Metadata(prior.Statements[0]).AccountKey, "achmaplerealtyrent", false, 2400m, 0m, "6100 Rent", "Sam"));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bse");
        try
        {
            // The prior engagement goes through a file before its setup is taken, so the rule and
            // the label must survive saving.
            await EngagementStore.SaveAsync(path, prior);
            var opened = await EngagementStore.OpenAsync(path);
            var current = new Engagement { PriorCashSetup = CashWorkpaper.SetupFrom(opened) };
            // The current engagement has only the reserve account.
            current.Statements.Add(await reserve.Value);
            Assert.Equal("Harbor Design", current.PriorCashSetup.Label);
            Assert.Single(opened.CashRules);
            var titles = PacketIntake.Inspect(current).Decisions.Where(item => item.Code == "PRIOR_CASH").Select(item => item.Title);
            // Comparing the accounts gives one decision for the new reserve account and one for
            // the checking account with no current statement.
            Assert.Equal(["New account since prior workpaper", "Prior account has no current statement"], titles.Order());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public Task RecurringRuleIsSetFromAFilteredBankRow() => Headless.Run(async () =>
    {
        var engagement = await Client();
        var window = Open(engagement);
        var running = (Task)Call(window, "SetCashRuleAsync")!;
        var editor = await Dialog(window, "Set a recurring rule");
        Field<TextBox>(editor, "Find a transaction").Text = "rent";
        // RunJobs processes the pending UI work, so filtering by 'rent' fills the expected amount
        // from the matching row.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("2400.00", Field<TextBox>(editor, "Expected amount").Text);
        Field<TextBox>(editor, "Category").Text = "6100 Rent";
        Field<TextBox>(editor, "Approved by").Text = "Alex";
        Click(editor, "Save rule");
        await running;
        // The payee is stored as the normalized description of a withdrawal, together with its
        // amount and category.
        Assert.Equal(("achmaplerealtyrent", false, 2400m, "6100 Rent"), engagement.CashRules.Select(rule => (rule.Payee, rule.Deposit, rule.Expected, rule.Category)).Single());
        window.Close();
    });

    [Fact]
    public Task RuleMatchesReportSendsAnAmountOutsideTheToleranceToReview() => Headless.Run(async () =>
    {
        var engagement = await Client();
        // Expected 2,350.00 with tolerance 25.00 against the 2,400.00 rent is off by 50.00, so the
        // match needs review.
        engagement.CashRules.Add(new(PacketIntake.Metadata(engagement.Statements[0]).AccountKey, "achmaplerealtyrent", false, 2350m, 25m, "6100 Rent", "Sam"));
        var window = Open(engagement);
        var running = (Task)Call(window, "ViewRuleMatchesAsync")!;
        var report = await Dialog(window, "Recurring rules");
        Assert.Contains("1 approved rule(s) · 1 current matches.", Texts(report));
        Assert.Contains("6100 Rent · Amount needs review", Texts(report));
        report.Close();
        await running;
        window.Close();
    });

    [Fact]
    public Task ClientQuestionIsDraftedFromAFindingWithinTheLengthLimits() => Headless.Run(async () =>
    {
        var (engagement, _) = await Drafted();
        var window = Open(engagement);
        var running = (Task)Call(window, "DraftClientQuestionAsync")!;
        var editor = await Dialog(window, "Draft a client question");
        Field<TextBox>(editor, "Client-facing question").Text = "Why?";
        Click(editor, "Preview request");
        // A four-character question is refused, and the dialog shows the allowed length range.
        Assert.Contains("write a question of 5–3,000 characters", Texts(editor));
        Field<TextBox>(editor, "Client-facing question").Text = "Was the rent paid twice?";
        Click(editor, "Preview request");
        var preview = await Dialog(window, "Preview shareable request");
        var question = engagement.ClientQuestions.Single();
        Assert.Equal(question.ShareText, preview.GetLogicalDescendants().OfType<TextBox>().Single().Text);
        // The shared text starts with the reference line, a blank line and then the question.
        Assert.StartsWith("Reference: " + question.Reference + Environment.NewLine + Environment.NewLine + "Was the rent paid twice?", question.ShareText);
        preview.Close();
        await running;
        window.Close();
    });

    [Fact]
    public Task SavingTheShareableRequestAsksForActivationInTrial() => Headless.Run(async () =>
    {
        var (engagement, question) = await Asked();
        var window = Open(engagement);
        var running = (Task)Call(window, "ShareClientQuestionAsync", question)!;
        Click(await Dialog(window, "Preview shareable request"), "Save request text");
        await running;
        // Saving the request text is blocked in trial with the same activation message.
        Assert.Equal("Review is free. Activate Syvalix to save or export your work.", Activity(window));
        window.Close();
    });

    [Fact]
    public Task RequestReviewShowsTheQuestionAndItsReplies() => Headless.Run(async () =>
    {
        var (engagement, question) = await Asked("It is the monthly account fee.");
        var window = Open(engagement);
        var running = (Task)Call(window, "ReviewClientQuestionsAsync")!;
        Click(await Dialog(window, "Client requests and replies"), "Continue");
        var report = await Dialog(window, question.Reference);
        // The report for the question is titled with its reference and shows the status, the
        // question and the reply.
        Assert.Contains("Missing from books · Reply needs review", Texts(report));
        Assert.Contains("What was the January 31 service fee for?", Texts(report));
        Assert.Contains("It is the monthly account fee.", Texts(report));
        report.Close();
        await running;
        window.Close();
    });

    [Fact]
    public Task ReplyFileIsMatchedByItsFirstLineReferenceAndAttached() => Headless.Run(async () =>
    {
        var (engagement, question) = await Asked();
        var window = Open(engagement);
        // The reference still matches in lower case and with CRLF line ends, and the body after
        // the blank line becomes the reply.
        var (matched, reply) = CashWorkpaper.ParseReply(engagement.ClientQuestions, "Reference: " + question.Reference.ToLowerInvariant() + "\r\n\r\nMonthly fee.\r\n");
        var running = (Task)Call(window, "AttachClientReplyAsync", matched, reply)!;
        var editor = await Dialog(window, "Attach client reply");
        Assert.Equal("Monthly fee.", Field<TextBox>(editor, "Client reply").Text);
        Click(editor, "Attach reply");
        await running;
        Assert.Equal("Monthly fee.", engagement.ClientQuestions.Single().Responses.Single().Text);
        window.Close();
    });

    [Fact]
    public Task PastedReplyIsAttachedFromTheRequestReview() => Headless.Run(async () =>
    {
        var (engagement, _) = await Asked();
        var window = Open(engagement);
        var running = (Task)Call(window, "ReviewClientQuestionsAsync")!;
        var review = await Dialog(window, "Client requests and replies");
        // Action index 2 opens the reply editor for pasted text.
        Field<ComboBox>(review, "Action").SelectedIndex = 2;
        Click(review, "Continue");
        var editor = await Dialog(window, "Attach client reply");
        Field<TextBox>(editor, "Client reply").Text = "It is the monthly account fee.";
        Click(editor, "Attach reply");
        await running;
        // A newly attached reply leaves the question waiting for review.
        Assert.Equal("Reply needs review", engagement.ClientQuestions.Single().Status);
        window.Close();
    });

    [Fact]
    public Task LatestReplyReviewIsRecorded() => Headless.Run(async () =>
    {
        var (engagement, question) = await Asked("It is the monthly account fee.");
        var window = Open(engagement);
        var running = (Task)Call(window, "ReviewClientReplyAsync", question)!;
        var editor = await Dialog(window, "Review the client reply");
        Field<TextBox>(editor, "Reviewer").Text = "Robin";
        Field<TextBox>(editor, "Review note").Text = "Supports the fee.";
        Click(editor, "Record review");
        await running;
        // Recording a review names the reviewer on the reply and moves the question to 'Reply
        // reviewed'.
        Assert.Equal(("Robin", "Reply reviewed"), (engagement.ClientQuestions.Single().Responses.Single().ReviewedBy, engagement.ClientQuestions.Single().Status));
        window.Close();
    });

    // The dialog state ImportLedgerClick builds after the file is picked.
    [Fact]
    public Task LedgerImportDialogProposesThePeriodRefusesOverlapsAndReadsTheChosenScope() => Headless.Run(async () =>
    {
        var engagement = await Client();
        // An existing January ledger under another file name, used for the overlap check.
        engagement.Ledgers.Add(Ledger(engagement.Statements[0], Books) with { FileName = "old.csv" });
        var window = Open(engagement);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        // Books in a debit/credit layout, with US short dates, a quoted thousands separator and a
        // dollar sign.
        File.WriteAllText(path, "Posted Date,Memo,Debit,Credit\n1/12/2026,Stripe payout,\"12,000.00\",\n01/20/26,Rent,,$2400.00");
        try
        {
            // The dialog type is private to the window; its public fields are set and read by
            // reflection.
            var type = typeof(MainWindow).GetNestedType("LedgerImportDialog", BindingFlags.NonPublic)!;
            var dialog = Activator.CreateInstance(type)!;
            void Set(string name, object? value) => type.GetField(name)!.SetValue(dialog, value);
            object? Get(string name) => type.GetField(name)!.GetValue(dialog);
            Set("window", window);
            Set("file", path);
            Set("groups", PacketIntake.Inspect(engagement).Statements.GroupBy(item => item.Metadata.AccountKey!).ToArray());
            Set("picker", new ComboBox { ItemsSource = new[] { "checking" }, SelectedIndex = 0 });
            Set("start", new TextBox()); Set("end", new TextBox()); Set("reverse", new CheckBox()); Set("actor", new TextBox { Text = "Alex" });
            // UpdateDatePeriod fills start and end with 2026-01-01 and 2026-01-31 for the checking
            // statement.
            Call(dialog, "UpdateDatePeriod");
            Assert.Equal(("2026-01-01", "2026-01-31"), (((TextBox)Get("start")!).Text, ((TextBox)Get("end")!).Text));
            ((TextBox)Get("end")!).Text = "2026-02-15";
            // Extending to February 15 overlaps the existing January ledger without matching its
            // period, so it is refused.
            Assert.Equal("Choose a non-overlapping period or the exact period of the ledger to replace.", Call(dialog, "ValidateSelection"));
            ((TextBox)Get("end")!).Text = "2026-01-31";
            // The exact period of the existing ledger is allowed.
            Assert.Null(Call(dialog, "ValidateSelection"));
            // ReadLedger reads 'scope', which is copied here from 'chosen' after validation
            // passes.
            Set("scope", Get("chosen"));
            Set("token", new CancellationTokenSource());
            var ledger = (LedgerImport)Call(dialog, "ReadLedger")!;
            // The 12,000.00 debit reads positive and the $2400.00 credit negative.
            Assert.Equal([12000m, -2400m], ledger.Entries.Select(row => row.Amount));
            // The existing ledger falls within the chosen scope.
            Assert.True((bool)Call(dialog, "MatchesScope", engagement.Ledgers[0])!);
        }
        finally { File.Delete(path); window.Close(); }
    });

    [Fact]
    public Task TieOutReportListsOpenFindingsWithBankEvidence() => Headless.Run(async () =>
    {
        var engagement = await Client();
        engagement.Ledgers.Add(Ledger(engagement.Statements[0], Books));
        var window = Open(engagement);
        var running = (Task)Call(window, "ShowLedgerReportAsync")!;
        var report = await Dialog(window, "Ledger tie-out");
        // Three findings stay open: the duplicate rent, the unbooked service fee and the check
        // with no bank line.
        Assert.Contains("1 account-period import(s) · 3 open findings", Texts(report));
        // Each finding lists the bank line together with the supporting CSV line.
        Assert.Contains("Bank · Jan 20, 2026 · Northline Bank · checking •0735 · −$2,400.00 · ACH Maple Realty rent\nbooks.csv · line 5", Texts(report));
        Assert.Contains("Bank source · p. 1", report.GetLogicalDescendants().OfType<Button>().Select(button => button.Content as string));
        report.Close();
        await running;
        window.Close();
    });

    [Fact]
    public Task TransferIsFollowedToDepositsInAnotherAccountAndShownSideBySide() => Headless.Run(async () =>
    {
        var window = Open(await Client(withReserve: true));
        Handler(window, "TraceTransferClick");
        // Cancel closes the finder and nothing else opens. The 200 ms delay gives any follow-up
        // dialog time to appear before the window is checked.
        Click(await Dialog(window, "Follow a transfer"), "Cancel");
        await Task.Delay(200);
        Assert.Empty(window.OwnedWindows);
        Handler(window, "TraceTransferClick");
        var find = await Dialog(window, "Follow a transfer");
        // Typing 5000 narrows the withdrawal list to the single 5,000.00 transfer.
        Field<TextBox>(find, "Find withdrawal").Text = "5000";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Jan 15, 2026 · Northline Bank · checking •0735 · −$5,000.00 · Online transfer to Reserve 9981"], (string[])Field<ComboBox>(find, "Withdrawal").ItemsSource!);
        Click(find, "Find deposits");
        var matches = await Dialog(window, "Possible transfer matches");
        // There are two candidates: the single 5,000.00 deposit and the 3,000.00 + 2,000.00 pair.
        Assert.Equal(2, ((string[])Field<ComboBox>(matches, "Deposit candidate").ItemsSource!).Length);
        Click(matches, "Compare evidence");
        var evidence = await Dialog(window, "Transfer evidence");
        // The evidence dialog shows the withdrawal as negative and the deposit as positive.
        Assert.Contains("Withdrawal\n−$5,000.00", Texts(evidence));
        Assert.Contains("Deposit\n$5,000.00", Texts(evidence));
        evidence.Close();
        window.Close();
    });

    // CashWorkpaper.Payouts: matching on exact net within five days, and the statuses otherwise.
    [Theory]
    [InlineData("po_1,txn_1,2026-01-09,charge,usd,12000.00,0.00,12000.00", "One deposit to confirm")]
    [InlineData("po_1,txn_1,2026-01-09,charge,usd,12100.00,0.00,12100.00", "Possible payout difference")]
    [InlineData("po_1,txn_1,2026-01-06,charge,usd,12000.00,0.00,12000.00", "No matching bank deposit")]
    [InlineData("po_1,txn_1,2026-01-09,charge,usd,12000.00,10.00,12000.00", "Processor amounts or payout dates disagree")]
    [InlineData("po_1,txn_1,2026-01-09,charge,usd,6000.00,0.00,6000.00\npo_1,txn_2,2026-01-10,charge,usd,6000.00,0.00,6000.00", "Processor amounts or payout dates disagree")]
    public async Task PayoutStatusFollowsTheDepositMatch(string rows, string status)
    {
        var engagement = await Client();
        // An exact net dated 01/09 is within five days of the 01/12 deposit. 12,100.00 is close
        // but not exact. 01/06 is six days away. A fee of 10.00 with net equal to gross is
        // inconsistent, and two effective dates within one payout disagree.
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], StripeHeader + "\n" + rows));
        Assert.Equal(status, Payouts(engagement).Single().Status);
    }

    [Fact]
    public async Task ConfirmedDepositIsNotOfferedToAnotherPayoutAndAChangedReportDropsTheConfirmation()
    {
        var engagement = await Verified();
        // A second payout of 12,000.00 on 01/12 is moved to the checking account key, so it
        // competes for the deposit that po_1 already holds.
        engagement.ProcessorReports.Add(Report(await reserve.Value, StripeHeader + "\npo_2,txn_9,2026-01-12,charge,usd,12000.00,0.00,12000.00") with { AccountKey = engagement.ProcessorReports[0].AccountKey });
        // The confirmed deposit is not offered to the second payout.
        Assert.Equal(["Verified payout", "Deposit already assigned"], Payouts(engagement).Select(row => row.Status));
        // Changing the report's file name drops the confirmation, so po_1 needs confirming again.
        engagement.ProcessorReports[0] = engagement.ProcessorReports[0] with { FileName = "renamed.csv" };
        Assert.Equal("One deposit to confirm", Payouts(engagement).First(row => row.Id == "po_1").Status);
    }

    [Theory]
    [InlineData("payout", "-1.00")]
    [InlineData("charge", "-1.00")]
    public async Task PayoutDraftRefusesCategoriesOrSignsThatNeedAManualJournal(string category, string gross)
    {
        var engagement = await Client();
        // The 12,001.00 charge plus −1.00 nets the 12,000.00 deposit, so confirming succeeds. The
        // draft is then refused for a 'payout' category row or a negative charge.
        engagement.ProcessorReports.Add(Report(engagement.Statements[0], string.Join("\n", [StripeHeader, "po_1,txn_1,2026-01-09,charge,usd,12001.00,0.00,12001.00", $"po_1,txn_2,2026-01-09,{category},usd,{gross},0.00,{gross}"])));
        var payout = Payouts(engagement).Single();
        CashWorkpaper.ConfirmPayout(engagement, payout, payout.Candidates.Single(), "Alex");
        var error = Assert.Throws<InvalidDataException>(() => CashWorkpaper.BuildPayoutDraft(Payouts(engagement).Single(), "Alex", "1000", "4000", "4100", "6200"));
        Assert.Equal("This payout contains categories or signs that need a manual journal.", error.Message);
    }

    /// <summary>
    /// Balanced requires two nonblank accounts that differ ignoring case, equal debit and credit
    /// totals, and whole cents. 10.00 against 9.99, '1000 CASH' against '1000 Cash', 10.005, or a
    /// blank account all fail.
    /// </summary>
    [Theory]
    [InlineData("1000 Cash", 10.00, "6100 Rent", 10.00, true)]
    [InlineData("1000 Cash", 10.00, "6100 Rent", 9.99, false)]
    [InlineData("1000 Cash", 10.00, "1000 CASH", 10.00, false)]
    [InlineData("1000 Cash", 10.005, "6100 Rent", 10.005, false)]
    [InlineData(" ", 10.00, "6100 Rent", 10.00, false)]
    public void BalancedNeedsDistinctAccountsEqualSidesAndCents(string debitAccount, double debit, string creditAccount, double credit, bool balanced) =>
        Assert.Equal(balanced, CashWorkpaper.Balanced([new(debitAccount, (decimal)debit, 0, "", []), new(creditAccount, 0, (decimal)credit, "", [])]));

    [Theory]
    [InlineData("Alex", "Checked")]
    [InlineData(" SAM ", "Checked")]
    [InlineData("Robin", " ")]
    public async Task ApprovalRefusesTheEditorThePreparerOrAMissingNote(string reviewer, string note)
    {
        var (engagement, draft) = await Drafted();
        // The draft editor, the preparer written with other case and spaces, or a blank note are
        // refused and leave the draft unapproved.
        Assert.Throws<InvalidDataException>(() => CashWorkpaper.ApproveDraft(engagement, draft, reviewer, note));
        Assert.Null(engagement.JournalDrafts.Single().Reviewer);
    }

    [Fact]
    public async Task DraftWhoseLedgerFindingChangedIsNoLongerCurrent()
    {
        var (engagement, draft) = await Drafted();
        engagement.Ledgers[0] = engagement.Ledgers[0] with { Entries = engagement.Ledgers[0].Entries.Where(row => row.Line != 6).ToArray() };
        // The draft is no longer current, and approving it is refused.
        Assert.Empty(CashWorkpaper.CurrentJournals(engagement, PacketIntake.Inspect(engagement).Statements));
        Assert.Equal("Choose a current, unapproved draft.", Assert.Throws<InvalidDataException>(() => CashWorkpaper.ApproveDraft(engagement, draft, "Robin", "Checked")).Message);
    }

    [Theory]
    [InlineData(2400, 0, true)]
    [InlineData(2350, 50, true)]
    [InlineData(2350, 49.99, false)]
    public async Task RuleMatchesAreFlaggedOnlyOutsideTheTolerance(double expected, double tolerance, bool suggested)
    {
        var engagement = await Client();
        var key = PacketIntake.Metadata(engagement.Statements[0]).AccountKey;
        // A withdrawal rule and a deposit rule share one payee; only the withdrawal rule matches
        // the rent row.
        engagement.CashRules.Add(new(key, "achmaplerealtyrent", false, (decimal)expected, (decimal)tolerance, "6100 Rent", "Sam"));
        engagement.CashRules.Add(new(key, "achmaplerealtyrent", true, 2400m, 0m, "Deposits", "Sam"));
        Assert.Single(CashWorkpaper.RuleMatches(engagement, PacketIntake.Inspect(engagement).Statements));
        // The rent is 2,400.00. Expected 2,400 with tolerance 0 and 2,350 with tolerance 50 both
        // match. 2,350 with tolerance 49.99 is flagged as a CASH_RULE decision.
        Assert.Equal(!suggested, PacketIntake.Inspect(engagement).Decisions.Any(item => item.Code == "CASH_RULE"));
    }

    [Theory]
    [InlineData("{0}\nPaid once.", "Paid once.")]
    [InlineData("  Reference:{0}  \n\nPaid once.\nThanks", "Paid once.\nThanks")]
    [InlineData("Reference: BSE-000000000000\nPaid once.", "Put the request reference on the first line of the reply file.")]
    [InlineData("Reference: {0}\n", "Enter the client's reply after the reference, up to 32,000 characters.")]
    [InlineData("Reference: {0}\nWhat was the January 31 service fee for?\n\nPlease include the reference with your reply through our usual secure channel.", "Enter the client's reply after the reference, up to 32,000 characters.")]
    public async Task ReplyIsMatchedByTheReferenceOnItsFirstLine(string text, string expected)
    {
        // A bare reference, or spacing around 'Reference:', still matches. An unknown reference,
        // an empty body, or a body that only repeats the request text is refused.
        var (engagement, question) = await Asked();
        // Fills the case text with the reference and converts it to the platform's line ends.
        var file = string.Format(text, question.Reference).Replace("\n", Environment.NewLine);
        string result;
        // A refused reply gives its error message as the result.
        try { result = CashWorkpaper.ParseReply(engagement.ClientQuestions, file).Reply; }
        catch (InvalidDataException error) { result = error.Message; }
        Assert.Equal(expected.Replace("\n", Environment.NewLine), result);
    }

    [Fact]
    public async Task ReplyReviewOnlyTakesTheLatestUnreviewedReplyOnce()
    {
        var (engagement, question) = await Asked("Paid once.");
        // A reply that equals the stored one apart from surrounding spaces is refused.
        Assert.Throws<InvalidDataException>(() => CashWorkpaper.AttachReply(engagement, question, " Paid once. ", "Alex"));
        CashWorkpaper.ReviewReply(engagement, question, "Robin", "Fine");
        // A reply cannot be reviewed twice.
        Assert.Throws<InvalidDataException>(() => CashWorkpaper.ReviewReply(engagement, engagement.ClientQuestions[0], "Robin", "Again"));
        // 3,001 characters exceeds the question limit.
        Assert.Throws<InvalidDataException>(() => CashWorkpaper.NewQuestion(PacketIntake.Inspect(engagement).Decisions.First(), new string('x', 3001)));
    }

    [Theory]
    [InlineData("automatic_payout_id,balance_transaction_id,automatic_payout_effective_at,reporting_category,currency,gross,fee\npo_1,txn_1,2026-01-09,charge,usd,1.00,0.00", "Choose a Stripe itemized payout reconciliation CSV with payout ID, transaction ID, payout effective date, category, currency, gross, fee, and net.")]
    [InlineData(StripeHeader + "\npo_1,txn_1,2026-01-09,charge,eur,1.00,0.00,1.00", "Only USD payout reports are supported. Check CSV line 2.")]
    [InlineData(StripeHeader + "\npo_1,txn_1,2026-01-09,charge,usd,\"1,000.00\",0.00,1000.00", "Invalid gross on CSV line 2. Use USD amounts in dollars and cents.")]
    [InlineData(StripeHeader + "\npo_1,txn_1,2026-01-09,charge,usd,1.001,0.00,1.00", "Invalid gross on CSV line 2. Use USD amounts in dollars and cents.")]
    [InlineData(StripeHeader + "\npo_1,txn_1,2026-01-09,charge,usd,1.00,0.00,1.00\npo_1,txn_1,2026-01-09,charge,usd,1.00,0.00,1.00", "Missing payout ID or missing/repeated transaction ID on CSV line 3.")]
    [InlineData(StripeHeader + "\npo_1,txn_1,01/09/2026,charge,usd,1.00,0.00,1.00", "Invalid payout effective date on CSV line 2.")]
    [InlineData(StripeHeader + "\npo_1,txn_1,2026-01-09,charge,usd,1.00,0.00", "Unexpected column count at CSV record starting on line 2.")]
    [InlineData(StripeHeader + ",net\npo_1,txn_1,2026-01-09,charge,usd,1.00,0.00,1.00,1.00", "The CSV repeats the net column.")]
    [InlineData(StripeHeader, "There are no itemized payout rows in this file.")]
    public void ProcessorReportRefusesAPartialOrAmbiguousExport(string csv, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ProcessorReport.Read(Text(csv), "stripe.csv", "checking", "key")).Message);

    [Fact]
    public void ProcessorReportReadsTheUtcDateColumnAndNormalisesHeadings()
    {
        var report = ProcessorReport.Read(Text("Automatic Payout ID,Balance Transaction ID,automatic_payout_effective_at_utc,Reporting Category,Currency,Gross,Fee,Net\npo_1,txn_1,2026-01-09T23:59:59Z,Charge,USD,-5.50,0.25,-5.75"), "stripe.csv", "checking", "key");
        Assert.Equal(new PayoutRecord(2, "po_1", "txn_1", new(2026, 1, 9), "charge", -5.50m, 0.25m, -5.75m), report.Records.Single());
    }

    /// <summary>
    /// Amounts may carry dollar signs, separators or parentheses, and dates may come in several
    /// formats. Rows outside January and zero amounts are dropped. Debits read positive, credits
    /// negative, and reverse flips the sign.
    /// </summary>
    [Theory]
    [InlineData("Date,Amount\n2026-01-05,\"$1,234.50\"\n1/6/2026,(5.00)\n\"Jan 7, 2026\",0.00\n2026-02-01,9.00", false, new[] { 1234.50, -5.00 })]
    [InlineData("Posting Date,Debits,Credits\n01/05/26,10.00,\n2026-01-06,,25.00", false, new[] { 10.00, -25.00 })]
    [InlineData("Transaction Date,Net Amount\n2026-01-05,10.00", true, new[] { -10.00 })]
    public void LedgerReadsAmountOrDebitCreditLayoutsWithinThePeriod(string csv, bool reverse, double[] amounts) =>
        Assert.Equal(amounts.Select(value => (decimal)value), LedgerImport.Read(Text(csv), "books.csv", "key", "checking", new(2026, 1, 1), new(2026, 1, 31), reverse).Entries.Select(row => row.Amount));

    /// <summary>
    /// Unreadable rows are refused wherever they fall, including the March row outside the period.
    /// </summary>
    [Theory]
    [InlineData("Date,Debit\n2026-01-05,1.00", "Use a Date and Amount column, or Date with Debit and Credit columns.")]
    [InlineData("Date,Amount\n2026-13-05,1.00", "CSV line 2 has an unreadable date or unexpected column count.")]
    [InlineData("Date,Amount\n2026-01-05,1.00,2.00", "CSV line 2 has an unreadable date or unexpected column count.")]
    [InlineData("Date,Amount\n2026-01-05,\n", "CSV line 2 has an unreadable amount.")]
    [InlineData("Date,Amount\n2026-03-05,1.005", "CSV line 2 has an unreadable amount.")]
    public void LedgerRefusesUnreadableRowsEvenOutsideThePeriod(string csv, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => LedgerImport.Read(Text(csv), "books.csv", "key", "checking", new(2026, 1, 1), new(2026, 1, 31), false)).Message);

    [Fact]
    public async Task TieOutSortsBankAndBookLinesIntoMatchedDuplicateMissingAndLedgerOnly()
    {
        // The reserve statement is present, but the ledger is for checking only.
        var engagement = await Client(withReserve: true);
        var findings = LedgerTieOut.Compare(Ledger(engagement.Statements[0], Books), Movements(engagement), PacketIntake.Inspect(engagement).Statements);
        // The rent pair leads as a duplicate. Then come the unbooked 25.00 fee, the check with no
        // bank line, and the three matched movements.
        Assert.Equal(["Possible duplicate in books", "Missing from books", "Ledger only", "Matched", "Matched", "Matched"], findings.Select(item => item.Status));
        // The duplicate finding lists both book lines.
        Assert.Equal([5, 6], findings[0].Books.Select(row => row.Line));
    }

    /// <summary>
    /// A −30.00 book fee against the bank's −25.00 differs in amount. Two −2,400.00 book rows make
    /// the match ambiguous. A book date two days after 01/20 still matches, while four days does
    /// not.
    /// </summary>
    [Theory]
    [InlineData("Date,Description,Amount\n2026-01-31,Service fee,-30.00", "Possible amount difference")]
    [InlineData("Date,Description,Amount\n2026-01-20,Rent,-2400.00\n2026-01-21,Rent again,-2400.00", "Ambiguous match")]
    [InlineData("Date,Description,Amount\n2026-01-22,ACH Maple Realty rent,-2400.00", "Matched")]
    [InlineData("Date,Description,Amount\n2026-01-24,ACH Maple Realty rent,-2400.00", "Missing from books")]
    public async Task TieOutNamesTheKindOfDifference(string csv, string status)
    {
        var engagement = await Client();
        // Only the movements are passed, without the statements.
        var findings = LedgerTieOut.Compare(Ledger(engagement.Statements[0], csv), Movements(engagement));
        Assert.Contains(findings, item => item.Status == status && item.Bank.Length == 1);
    }

    [Fact]
    public async Task TieOutReportsLedgerLinesOutsideAnyStatementAsMissingCoverage()
    {
        var engagement = await Client();
        var metadata = PacketIntake.Metadata(engagement.Statements[0]);
        // The ledger period runs to February 28, and its only row, February 3, lies beyond the
        // January statement.
        var ledger = LedgerImport.Read(Text("Date,Amount\n2026-02-03,10.00"), "books.csv", metadata.AccountKey!, metadata.AccountLabel, new(2026, 1, 1), new(2026, 2, 28), false);
        var statements = PacketIntake.Inspect(engagement).Statements;
        // With the statements given, the row is reported as missing bank coverage; without them it
        // is only ledger only.
        Assert.Equal("Bank coverage missing", LedgerTieOut.Compare(ledger, Movements(engagement), statements).Single(item => item.Bank.Length == 0).Status);
        Assert.Equal("Ledger only", LedgerTieOut.Compare(ledger, Movements(engagement)).Single(item => item.Bank.Length == 0).Status);
    }

    /// <summary>
    /// The 5,000.00 withdrawal on 01/15 pairs with the single 5,000.00 deposit that day, and with
    /// 3,000.00 on 01/14 plus 2,000.00 on 01/16. The 900.00 on 01/19 is never offered. The rent
    /// withdrawal has no counterpart.
    /// </summary>
    [Theory]
    [InlineData("Online transfer to Reserve 9981", new[] { "5000", "3000+2000" })]
    [InlineData("ACH Maple Realty rent", new string[0])]
    public async Task TraceFindsSingleOrPairedDepositsInOtherAccountsWithinThreeDays(string withdrawal, string[] expected)
    {
        var engagement = await Client(withReserve: true);
        var movements = Movements(engagement);
        var candidates = EngagementMovements.Trace(movements.Single(row => row.Entry.Description == withdrawal), movements);
        Assert.Equal(expected, candidates.Select(item => string.Join("+", item.Deposits.Select(row => row.Amount.ToString("0", CultureInfo.InvariantCulture)))));
        // Every candidate deposit comes from the other account's statement.
        Assert.All(candidates.SelectMany(item => item.Deposits), row => Assert.Equal("reserve.pdf", row.Statement.Document.Name));
    }
}
