/*
 * Immutable data for one numbered flow step: ordinal, label, side-effect kind.
 */
namespace MelsaTra;

internal sealed record FlowStepModel(int Ordinal, string Label, string SideEffect);
