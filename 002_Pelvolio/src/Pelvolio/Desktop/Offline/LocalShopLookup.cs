/*
 * Immutable records holding a device's details and a branch's per-document-type numbering series.
 */
namespace Pelvolio.Desktop.Offline;

public sealed record Device(string Id, int Code, string Kind, string Name, string BranchId);

public sealed record DeviceSeries(string Id, string BranchId, string DocType, string FinancialYear, string Prefix, int NextNumber);
