/*
 * Wraps arbitrary command text, run with the Execute type and sent unchanged as the packet body.
 */
namespace Rusty.Domain.Commands
{
    public class RawCommand : RconCommand
    {
        private readonly string _command;

        public RawCommand(string command) : base(ServerCommandType.Execute)
        {
            _command = command;
        }

        internal override string ToCommandString()
        {
            return _command;
        }
    }
}
