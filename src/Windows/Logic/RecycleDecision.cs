/*
 * Holds whether a recycle may proceed, plus the reasons blocking it.
 */
namespace LorbeLia.Windows.Logic;

public sealed record RecycleDecision(bool Allowed, IReadOnlyList<string> Blockers);
