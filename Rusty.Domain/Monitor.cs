/*
 * Polls a client's pending requests on a thread started by the constructor, and while the client
 * stays Running it reports through the error callback whenever more than one request was sent over
 * ten seconds ago, checking every five seconds.
 */
using System;
using System.Threading;
using System.Linq;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class Monitor
    {
        private Client _client;
        public Thread _thread;
        private Action<ErrorResponse> _error;

        public Monitor(Client client, Action<ErrorResponse> error)
        {
            _client = client;
            _error = error;
            _thread = new Thread(Run);
            // Started only after both fields are set, so Run never reads them unassigned.
            _thread.Start();
        }

        private void Run()
        {
            while (_client.Running)
            {
                try
                {

                    // Check for overdue responses
                    var overdue = _client.Requests.Where(x => DateTime.Now.Subtract(new TimeSpan(0, 0, 10)) > x.Value.SentAt);
                    // At least two overdue entries are needed; one late request reports nothing.
                    if (overdue.Count() > 1)
                    {
                        _error(new ErrorResponse()
                        {
                            ConnectionId = _client.Id,
                            Content = "The server has stopped responding to RCON requests, reconnecting.\nThis is a bug within ARK which will hopefully be fixed soon\n"
                        });
                    }
                    Thread.Sleep(5000);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
