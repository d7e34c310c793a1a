/*
 * Base for outgoing commands: subclasses supply the body text, and ToPacket stamps a request id
 * before serialising through RconCommandPacket.
 */
using Rusty.Domain.Packets;

namespace Rusty.Domain.Commands
{
    public abstract class RconCommand
    {
        internal abstract string ToCommandString();

        public int? RequestId { get; private set; }

        public ServerCommandType CommandType { get; private set;}

        protected RconCommand(ServerCommandType commandType)
        {
            CommandType = commandType;
            
        }

        public RconCommandPacket ToPacket(int requestId)
        {
            // RequestId has to be set before the packet is built, because RconCommandPacket reads
            // RequestId.Value.
            RequestId = requestId;
            return new RconCommandPacket(this);
        }

        public string Command
        {
            get { return ToCommandString(); }
        }
    }
}
