namespace Lanverex.UI.Shared;

/// <summary>The look of a confirmation: its icon and the colour of its action.</summary>
public enum ConfirmTone { Normal, Danger, Error, Info }

/// <summary>What saving a sheet draft did.</summary>
public enum DraftSave { Nothing, Saved, Failed }

/// <summary>Where a tour step is shown.</summary>
public enum TourDevice { Any, Desktop, Touch }

/// <summary>Permission keys the pages name (the same keys the server enforces).</summary>
public static class Permissions
{
    public const string PayrollRun = "payroll.run";
    public const string PurchasesReturns = "purchases.returns";
}

/// <summary>Permission keys for what a role can do in a module.</summary>
public static class Capabilities
{
    public const string PayrollEmployees = "payroll.employees";
    public const string PayrollRun = "payroll.run";
}
