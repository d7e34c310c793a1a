/*
 * Response text paired with the Guid of a connection.
 */
using System;

namespace Rusty.Domain
{
    public interface IPooledRconResponse
    {
        string Content { get; set; }
        Guid ConnectionId { get; set; }
    }
}
