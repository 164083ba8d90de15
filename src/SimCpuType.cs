/*
 * Public enum of six members; S7300 is 0, so it is the default.
 */
namespace zenrelin.S7Simulator
{
    public enum SimCpuType
    {
        S7300,
        S7400,
        S71200,
        S71500,
        S7200Smart,
        S71200G2
    }
}
