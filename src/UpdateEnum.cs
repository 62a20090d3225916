/*
 * Kinds of update: data, plugin, and two calculation cases.
 */
namespace Insulation
{
    public enum UpdateEnum
    {
        Data,
        Plugin,
        Calc,
        CalcFirst
    }
}
