/*
 * Response type codes with explicit values; declaration order differs from numeric order.
 */
namespace Rusty.Domain.Responses
{
    public enum ServerResponseType
    {
        Auth = 2,
        Value = 0,
        Console = 4
    }
}
