/*
 * Shared state for the Sender and Receiver workers: the owning client and an error hook. Error
 * reports through the client's fatal-error callback, not through _error.
 */
using System;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class CommunicationBase
    {
        internal Action<ErrorResponse> _error { get; set; }

        internal Client _client { get; set; }

        public void Error(string message)
        {
            ErrorResponse error = new ErrorResponse(){ConnectionId = _client.Id, Content = message};
            _client._fatalError.Invoke(error);
            
        }
    }
}
