/*
 * Parses one received packet, size prefix included, into its size, request id, response type and
 * UTF-8 text.
 */
using System;
using System.Text;
using Rusty.Domain.Responses;

namespace Rusty.Domain.Packets
{
    public class RconResponsePacket : RconPacket
    {
        public ServerResponseType ResponseType { get; private set; }

        public bool IsEndResponsePacket
        {
            get
            {
                // Matches the END text echoed back for an EndCommand, ignoring surrounding
                // whitespace.
                return Content.Trim() == "END";
            }
        }

        public override string ToString()
        {
            return "Request Id: " + RequestId;
        }

        public RconResponsePacket(byte[] bytes)
        {
            Bytes = bytes;
            Parse(bytes);
        }

        private void Parse(byte[] bytes)
        {
            // Throws on any buffer not ending in two zero bytes, which the Receiver's catch counts
            // as a failed pass.
            if (!bytes.IsDoubleNullTerminated())
                throw new Exception();

            Size = bytes.ToInt();
            bytes = bytes.RemoveFromStart(PacketSizeLength);

            RequestId = bytes.ToInt();
            bytes = bytes.RemoveFromStart(RequestIdLength);

            ResponseType = (ServerResponseType)bytes.ToInt();
            bytes = bytes.RemoveFromStart(TypeLength);

            // Content is everything between the type field and the terminator; an empty body gives
            // an empty string.
            Content = Encoding.UTF8.GetString(bytes.RemoveFromEnd(TerminatorLength));
        }
    }
}
