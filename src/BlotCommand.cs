using Jotunn.Entities;

namespace Blot
{
    /// Every command is forwarded verbatim; the server owns parsing and permissions.
    internal class BlotCommand : ConsoleCommand
    {
        public override string Name => "blot";

        public override string Help => "Blot - offerings, blessings and rites. `blot help` lists the commands.";

        public override void Run(string[] args)
        {
            // Null means the command went out. Any other string is a local reason it could not,
            // shown here.
            string sent = BlotClient.SendCommand("blot " + string.Join(" ", args));
            if (sent != null) BlotClient.Print(sent);
        }
    }
}
