/*
 * Gives each of the window's lists an item template built in code, and gives the brokerage field
 * list a wrap panel. Every template shares one TemplateRoot, which answers only an
 * IRootObjectProvider request and reports the window as both root and intermediate root.
 * ListTemplates builds the actual rows from that provider.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    /// <summary>Hands the row builders the window as their root object, as compiled XAML would.</summary>
    private sealed class TemplateRoot(MainWindow root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        /// <summary>
        /// Any other service type gets null, so row code can reach the window and nothing else
        /// through this provider.
        /// </summary>
        public object? GetService(Type type) => type == typeof(IRootObjectProvider) ? this : null;
    }

    private void WireTemplates()
    {
        var provider = new TemplateRoot(this);
        // The final true lets Avalonia reuse built rows for new items of the same type instead of
        // calling the builder again.
        TransactionList.ItemTemplate = new FuncDataTemplate<Transaction>((_, _) => (Control)ListTemplates.BuildTransactionRow(provider), true);
        HoldingsList.ItemTemplate = new FuncDataTemplate<BrokerageRecord>((_, _) => (Control)ListTemplates.BuildHoldingRow(provider), true);
        ExceptionList.ItemTemplate = new FuncDataTemplate<ReviewIssue>((_, _) => (Control)ListTemplates.BuildMessageRow(provider), true);
        BrokerageFieldList.ItemTemplate = new FuncDataTemplate<BrokerageValue>((_, _) => (Control)ListTemplates.BuildBrokerageFieldButton(provider), true);
        BrokerageFieldList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ListTemplates.BuildWrapPanel(provider));
        PacketCoverageList.ItemTemplate = new FuncDataTemplate<PacketStatement>((_, _) => (Control)ListTemplates.BuildPacketStatementRow(provider), true);
        PacketChangesList.ItemTemplate = new FuncDataTemplate<PacketChange>((_, _) => (Control)ListTemplates.BuildPacketChangeRow(provider), true);
    }
}
