/*
 * Fields common to command and response packets, plus the fixed widths of the size, id and type
 * fields and the two-byte terminator.
 */
namespace Rusty.Domain.Packets
{
    public class RconPacket
    {
        public const int PacketSizeLength = 4;
        public const int RequestIdLength = 4;
        public const int TypeLength = 4;
        public const int TerminatorLength = 2;

        public byte[] Bytes { get; internal set; }

        public int Size { get; internal set; }

        public int RequestId { get; internal set; }

        public string Content { get; internal set; }
    }
}
