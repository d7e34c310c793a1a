/*
 * Marker command that echoes END, letting the receiver see where a command's output stops.
 */
namespace Rusty.Domain.Commands
{
    public class EndCommand : RconCommand
    {
        public EndCommand() : base(ServerCommandType.Execute)
        {
        }

        internal override string ToCommandString()
        {
            return "echo END";
        }
    }
}
