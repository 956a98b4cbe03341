// Stand-in for the modding library's console commands: the plug-in's commands, kept in a list and handed to the game's console.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public IReadOnlyList<ConsoleCommand> CustomCommands => _commands;

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || _commands.Exists(c => c.Name == cmd.Name))
            {
                Logger.LogWarning("Console command " + cmd?.Name + " was not added: missing or taken");
                return;
            }
            _commands.Add(cmd);
            // The game's console runs it by its name, with the words typed after it.
            Terminal.AddCommand(cmd.Name, cmd.Help, cmd.Run);
        }
    }
}

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);

        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
