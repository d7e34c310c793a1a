/*
 * Contract for a connection with a Guid Id that connects using an address, port and password, then
 * sends commands whose replies arrive through a callback.
 */
using System;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public interface IPooledConnection
    {
        Guid Id { get; set; }
        void Send(string command, Action<RconResponse> response);
        bool Connect(string ip, int port, string password);
    }
}
