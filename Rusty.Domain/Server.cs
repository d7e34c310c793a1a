/*
 * Declares an internal class that has no members or behaviour.
 */
using System.Net.Sockets;

namespace Rusty.Domain
{
    internal class Server
    {
    }
}
