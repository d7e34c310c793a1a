/*
 * Names three game kinds; values follow declaration order from zero.
 */
namespace Rusty.Domain
{
    public enum GameType
    {
        Rust,
        ARK,
        SkyNations
    }
}
