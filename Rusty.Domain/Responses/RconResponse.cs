/*
 * Combines the packets received for one request into a single response whose content is their
 * texts joined in arrival order and whose type is derived from the packet types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rusty.Domain.Packets;

namespace Rusty.Domain.Responses
{
    public class RconResponse : IPooledRconResponse
    {
        public int RequestId { get; private set; }

        public ServerResponseType ResponseType { get; private set; }

        public List<RconResponsePacket> Packets { get; private set; }

        public string Content { get; set; }

        public Guid ConnectionId { get; set; }

        public RconResponse(List<RconResponsePacket> packets, Guid connectionId, int requestId = 0)
        {
            // An empty list yields a Value response with placeholder content and the request id
            // the caller passed.
            if (packets.Count == 0)
            {
                ResponseType = ServerResponseType.Value;
                RequestId = requestId;
                Packets = packets;
                ConnectionId = connectionId;
                Content = "Empty response.";
                return;
            }

            // Single throws if the packets carry more than one distinct request id, so callers
            // must pass packets of one id only.
            RequestId = packets.Select(p => p.RequestId).Distinct().Single();
            this.Packets = packets;
            ResponseType = GetResponseType(packets);
            Content = GetContent();
            ConnectionId = connectionId;
        }

        /// <summary>
        /// Rules in order: all Value, including an empty list, gives Value; exactly two packets,
        /// Value then Auth, gives Auth; anything else is Console.
        /// </summary>
        public static ServerResponseType GetResponseType(List<RconResponsePacket> packets)
        {
            if (packets.All(p => p.ResponseType == ServerResponseType.Value))
                return ServerResponseType.Value;

            if (packets.Count == 2 && packets[0].ResponseType == ServerResponseType.Value &&
                packets[1].ResponseType == ServerResponseType.Auth)
                return ServerResponseType.Auth;

            return ServerResponseType.Console;
        }

        private string GetContent()
        {
            var builder = new StringBuilder();

            foreach (var packet in Packets)
            {
                builder.Append(packet.Content);
            }

            return builder.ToString();
        }
    }
}
