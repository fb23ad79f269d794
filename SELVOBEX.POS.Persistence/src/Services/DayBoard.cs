namespace SELVOBEX.POS.Persistence.Services;

/// <summary>A local-day filter for the Day Board console.</summary>
/// <remarks>
/// <para>The branch, terminal and employee dimensions are optional and default to null.</para>
/// </remarks>
public sealed record DayBoardFilter(
    DateTime FromLocal,
    DateTime ToLocal,
    Guid? BranchId = null,
    Guid? TerminalId = null,
    Guid? EmployeeId = null);

/// <summary>One row of the Day Board breakdown — per device and per employee.</summary>
public sealed record DayBoardRow(
    string Key,
    string Name,
    string Branch,
    int Invoices,
    decimal Sales,
    decimal Returns,
    decimal Cash,
    decimal Card,
    decimal Transfer,
    decimal Credit)
{
    /// <summary>Net takings of the device or employee: sales less returns.</summary>
    public decimal Net => Sales - Returns;
}

/// <summary>The Day Board for one local day: per-device, per-employee, and the day's total.</summary>
public sealed record DayBoard(
    IReadOnlyList<DayBoardRow> Devices,
    IReadOnlyList<DayBoardRow> Employees,
    DayBoardRow Total);
