/*
 * One entry in the client's request table: the command to send, its id, an optional reply
 * callback, its progress state and a timestamp.
 */
using System;
using Rusty.Domain.Commands;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class PendingRequest
    {
        public PendingRequest(RconCommand command, int requestId, Action<RconResponse> callback)
        {
            Callback = callback;
            RequestId = requestId;
            Command = command;
            // SentAt starts at creation time and is overwritten by the Sender once the command is
            // written.
            SentAt = DateTime.Now;
        }

        public int RequestId { get; set; }

        public Action<RconResponse> Callback { get; set; }

        public RconCommand Command { get; set; }

        public RequestState State { get; set; }

        public DateTime SentAt { get; set; }
    }
}
