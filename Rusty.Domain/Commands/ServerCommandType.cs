/*
 * Explicit values pin each command type's number regardless of declaration order.
 */
namespace Rusty.Domain.Commands
{
    public enum ServerCommandType
    {
        Authenticate = 3,
        Execute = 2
    }
}
