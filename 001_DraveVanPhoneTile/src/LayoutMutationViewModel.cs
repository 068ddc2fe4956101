/*
 * Immutable outcome of a layout operation, with local-only and already-absent flags.
 */
namespace DraveVan.PhoneTile;

internal sealed record LayoutMutationViewModel(
    string Operation,
    string LayoutId,
    string Status,
    string Code,
    string Message,
    string Instruction,
    bool IsLocalOnly,
    bool IsAlreadyAbsent);
