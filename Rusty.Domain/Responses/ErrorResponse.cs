/*
 * Error message tagged with the id of the connection that raised it.
 */
using System;

namespace Rusty.Domain.Responses
{
    public class ErrorResponse : IPooledRconResponse
    {
        public string Content { get; set; }

        public Guid ConnectionId { get; set; }
    }
}
