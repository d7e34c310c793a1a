using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rusty.Domain.Commands;
using Rusty.Domain.Packets;
using Rusty.Domain.Responses;
using Xunit;

namespace Rusty.Tests
{
    public class PacketTests
    {
        private static byte[] Packet(int id, int type, string body)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            // The size field counts id, type, body and the two NULs but not itself: "status" gives
            // 6 + 10 = 16.
            return BitConverter.GetBytes(bodyBytes.Length + 10)
                .Concat(BitConverter.GetBytes(id))
                .Concat(BitConverter.GetBytes(type))
                .Concat(bodyBytes)
                .Concat(new byte[2])
                .ToArray();
        }

        [Fact]
        public void CommandPacketIsFramedAndReadBack()
        {
            var bytes = new RawCommand("status").ToPacket(7).Bytes;

            Assert.Equal(Packet(7, 2, "status"), bytes);

            var packet = new RconResponsePacket(bytes);
            Assert.Equal(16, packet.Size);
            Assert.Equal(7, packet.RequestId);
            // The execute type and the auth response type are both 2, so a command packet read
            // back as a response reads as Auth.
            Assert.Equal(ServerResponseType.Auth, packet.ResponseType);
            Assert.Equal("status", packet.Content);
        }

        [Fact]
        public void PacketWithoutTwoClosingNulsIsRejected()
        {
            var bytes = Packet(7, 0, "status");
            // This replaces the last of the two closing NULs.
            bytes[bytes.Length - 1] = (byte)'x';

            Assert.ThrowsAny<Exception>(() => new RconResponsePacket(bytes));
        }

        [Fact]
        public void ResponseJoinsContentAndTellsItsType()
        {
            var value = new RconResponse(new List<RconResponsePacket>
            {
                new RconResponsePacket(Packet(5, 0, "first ")),
                new RconResponsePacket(Packet(5, 0, "second"))
            }, Guid.Empty);
            var auth = new List<RconResponsePacket> { new RconResponsePacket(Packet(1, 0, "")), new RconResponsePacket(Packet(1, 2, "")) };
            var console = new List<RconResponsePacket> { new RconResponsePacket(Packet(0, 4, "Bob: hello")) };

            Assert.Equal("first second", value.Content);
            Assert.Equal(5, value.RequestId);
            Assert.Equal(ServerResponseType.Value, value.ResponseType);
            Assert.Equal(ServerResponseType.Auth, RconResponse.GetResponseType(auth));
            Assert.Equal(ServerResponseType.Console, RconResponse.GetResponseType(console));
        }
    }
}
