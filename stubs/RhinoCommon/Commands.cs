// Stand-in for Rhino's SDK (RhinoCommon): commands, and the host's way to run one.
namespace Rhino.Commands
{
    public class CommandEventArgs : EventArgs;

    public static class Command
    {
        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        // Runs a command's body, which adds and deletes objects, between the two command events.
        public static void Run(Action body)
        {
            BeginCommand?.Invoke(null, new CommandEventArgs());
            try { body(); }
            finally { EndCommand?.Invoke(null, new CommandEventArgs()); }
        }
    }
}
