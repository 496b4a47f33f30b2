using System.Text.Json;

namespace BankStatementsExtractor;

/// <summary>A detected table-column header and its horizontal extent.</summary>
public sealed record HeaderGroup(string Header, Region Position);

/// <summary>A reviewed column that belongs to one brokerage field.</summary>
public sealed record LayoutColumn(string Header, BrokerageField Field, Region Position);
