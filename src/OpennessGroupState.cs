/*
 * Internal enum of six states; InGroup is 0, so it is the default.
 */
namespace zenrelin.S7Simulator
{
    internal enum OpennessGroupState
    {
        InGroup,
        Pending,
        NotInGroup,
        NoGroup,
        NoTia,
        Unknown
    }
}
