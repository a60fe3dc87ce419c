namespace Evmeno.Desktop.Core;

/// <summary>A commitment's inputs: whether it is mandatory, and its term — a lifetime
/// or a number of days.</summary>
public sealed record CommitmentInput(bool Mandatory, bool Lifetime, int Days);
