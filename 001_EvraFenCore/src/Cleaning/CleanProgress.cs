namespace EvraFen.Core.Cleaning;

/// <summary>
/// Where a clean run has got to.
/// </summary>
/// <param name="Index">Zero-based position of the operation just handled.</param>
/// <param name="Count">How many operations the run has.</param>
/// <param name="Id">Which operation this is.</param>
/// <param name="Status">What happened to it.</param>
/// <param name="BytesFreed">How many bytes have been freed.</param>
public sealed record CleanProgress(int Index, int Count, CleanOperationId Id, CleanStatus? Status, long BytesFreed);
