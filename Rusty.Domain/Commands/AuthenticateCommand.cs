/*
 * Command that carries the password with the Authenticate type; its body text is the password
 * itself.
 */
namespace Rusty.Domain.Commands
{
    public class AuthenticateCommand : RconCommand
    {
        private readonly string _password;

        public AuthenticateCommand(string password) : base(ServerCommandType.Authenticate)
        {
            _password = password;
        }

        internal override string ToCommandString()
        {
            return _password;
        }
    }
}
