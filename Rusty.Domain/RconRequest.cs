/*
 * Holder for the command a request carries.
 */
using Rusty.Domain.Commands;

namespace Rusty.Domain
{
    public class RconRequest
    {
        public RconCommand Command { get; set; }
    }
}
