namespace BankStatementsExtractor;

/// <summary>A transaction row's cells, in the grid's column order; saved by name in .bse files.</summary>
public enum Field { Date, Description, Credit, Debit, Balance }

/// <summary>
/// Brokerage cells in statement column order, then the account values. Saved as numbers in .bse
/// and .bslayout files: append new members only.
/// </summary>
public enum BrokerageField
{
    Date, SettlementDate, Activity, Symbol, Description, Quantity, UnitPrice, Fees, NetAmount,
    Credit, Debit, CashBalance, MarketValue, CostBasis, GainLoss,
    OpeningAccountValue, ClosingAccountValue, TotalHoldings
}

/// <summary>What a saved layout reads; saved as a number in .bslayout files. Bank is the default.</summary>
public enum LayoutKind { Bank, BrokerageActivity, BrokerageHoldings }

internal enum LicenseStanding { ActivationRequired, Active, Offline, Inactive, CheckRequired }

internal interface ILicenseStore
{
    LicenseState Read();
    void Write(LicenseState state);
}

internal interface IAppLicense : IDisposable
{
    bool HasReceipt { get; }
    LicenseSnapshot Snapshot();
    void ObserveClock();
    Task ActivateAsync(string purchaseKey, CancellationToken cancellation);
    Task<LicenseSnapshot> CheckAsync(CancellationToken cancellation);
}
