/*
 * Background writer for one client connection. Its thread first queues the authentication request
 * under id 1, then every 100 ms takes the lowest-numbered pending request from the client's table,
 * writes it and marks it Sent. Each command is followed by an echo END command under the next id,
 * added to the table already marked Sent so the polling loop skips it while the Receiver can still
 * match its reply.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Rusty.Domain.Commands;

namespace Rusty.Domain
{
    public class Sender : CommunicationBase
    {
        private string _password { get; set; }

        private int sendFail = 0;
        private NetworkStream _stream;
        public Thread _thread;

        internal Sender(Client client, NetworkStream stream, Action<Responses.ErrorResponse> error, string password)
        {
            _password = password;
            _client = client;
            _error = error;

            _stream = stream;

            _thread = new Thread(Run);
            _thread.Start();
        }

        public static volatile string Command = "status";

        private void sendCommand(RconCommand command, int requestId)
        {
            // Up to five attempts; each failure reports an error and waits 10 ms, and if all five
            // fail a final lost-connection error follows.
            for (int retries = 0; retries < 5; retries++)
            {
                try
                {
                    byte[] bytes = command.ToPacket(requestId).Bytes;
                    _stream.Write(bytes, 0, bytes.Length);

                    int endRequestId = requestId + 1;
                    bytes = new EndCommand().ToPacket(endRequestId).Bytes;

                    RawCommand c = new RawCommand("echo END");
                    PendingRequest request = new PendingRequest(c, endRequestId, null);

                    request.State = RequestState.Sent;

                    // The END entry is stored before its packet is written, so id+1 is already in
                    // the table when the reply comes back.
                    _client.Requests[request.RequestId] = request;
                    _stream.Write(bytes, 0, bytes.Length);
                }
                catch
                {
                    Error("Error sending command");
                    Thread.Sleep(10);
                    continue;
                }

                return;
            }

            Error("Lost connection");
        }

        private void Run()
        {
            AuthenticateCommand command = new AuthenticateCommand(_password);
            // Queued like any other command; the loop below sends it, and its END marker then
            // takes id 2.
            PendingRequest request = new PendingRequest(command, 1, null);

            //Authentication takes 2 response ids
            _client.Requests[1] = request;

            while (_client.Running)
            {
                // Only the lowest pending id is sent per pass, so at most one command and its END
                // marker go out every 100 ms.
                var pending = _client.Requests.Where(x => x.Value.State == RequestState.Pending).OrderBy(x => x.Key);

                if (pending.Any())
                {
                    var pendingRequest = pending.FirstOrDefault();
                    sendCommand(pendingRequest.Value.Command, pendingRequest.Value.RequestId);

                    // Marking it Sent removes it from the next pass's pending query; SentAt
                    // records when the write happened.
                    pendingRequest.Value.State = RequestState.Sent;
                    pendingRequest.Value.SentAt = DateTime.Now;
                }

                Thread.Sleep(100);
            }
        }
    }
}
