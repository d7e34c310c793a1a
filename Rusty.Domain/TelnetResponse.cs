/*
 * One line of telnet output or an error message, tagged with the id of the connection it came
 * from.
 */
using System;

namespace Rusty.Domain
{
    public class TelnetResponse : IPooledRconResponse
    {
        public Guid ConnectionId { get; set; }

        public string Content { get; set; }
    }
}
