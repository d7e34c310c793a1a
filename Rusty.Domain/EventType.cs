/*
 * Event kinds; unnumbered members take the values zero to two in declaration order.
 */
namespace Rusty.Domain
{
    public enum EventType
    {
        CommandSuccess,
        Log,
        ConnectionError
    }
}
