/*
 * Internal enum of three members; None is first, so it is the default value 0.
 */
namespace zenrelin.S7Simulator
{
    internal enum LadderContactKind
    {
        None,
        NormallyOpen,
        NormallyClosed
    }
}
