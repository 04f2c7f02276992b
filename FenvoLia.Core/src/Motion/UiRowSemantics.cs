/*
 * Declares two enums: next actions along a UI row and reconcile outcomes.
 */
namespace FenvoLia.Core.Motion;

public enum UiRowNextActionKind
{
    ContinueUp,
    RestAndDoze,
    RestAwake,
    WalkAlongRow,
    DescendOrReturn
}

public enum UiRowReconcileKind
{
    Unchanged,
    Follow,
    Lost
}
