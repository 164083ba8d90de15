/*
 * Internal enum of three members: Coil, Set and Reset, numbered 0 to 2.
 */
namespace zenrelin.S7Simulator
{
    internal enum LadderCoilKind
    {
        Coil,
        Set,
        Reset
    }
}
