/*
 * Serialises a command into wire bytes: size, request id, type, UTF-8 body and two zero bytes,
 * each integer written with BitConverter.
 */
using System;
using System.Text;
using Rusty.Domain.Commands;

namespace Rusty.Domain.Packets
{
    public class RconCommandPacket : RconPacket
    {
        public RconCommandPacket(RconCommand command)
        {
            Bytes = GetBytes(command);
        }

        private byte[] GetBytes(RconCommand command)
        {
            var utf8 = new UTF8Encoding();
            byte[] requestIdBytes = BitConverter.GetBytes(command.RequestId.Value);
            byte[] typeBytes = BitConverter.GetBytes((int)command.CommandType);

            var commandBytes = utf8.GetBytes(command.ToCommandString());

            // Example: the body "status" is 6 bytes, giving 4 + 4 + 6 + 2 + 4 = 20 bytes in total.
            int packetLength = RequestIdLength + TypeLength + commandBytes.Length + TerminatorLength + PacketSizeLength;

            // The size field excludes its own four bytes, so in that example it holds 16.
            var sizeBytes = BitConverter.GetBytes(packetLength - PacketSizeLength);

            var bytes = new byte[packetLength];

            int index = 0;

            sizeBytes.CopyTo(bytes, index);
            index += PacketSizeLength;

            requestIdBytes.CopyTo(bytes, index);
            index += RequestIdLength;

            typeBytes.CopyTo(bytes, index);
            index += TypeLength;

            commandBytes.CopyTo(bytes, index);
            index += commandBytes.Length;

            // Two zero bytes close the packet; the response parser requires the same ending.
            bytes[index] = 0;
            index++;

            bytes[index] = 0;

            return bytes;
        }
    }
}
