/*
 * Declares an internal two-value enum with members Include and Ignore.
 */
namespace zenrelin.S7Simulator
{
    internal enum DefaultValueHandling
    {
        Include,
        Ignore
    }
}
