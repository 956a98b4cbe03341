// The example host's console verb: cmd TEXT runs a line in the game's console, as typed there.
namespace ClassObeliskHost
{
    public partial class HostSession
    {
        partial void AddCommandVerbs()
        {
            _verbs["cmd"] = args =>
            {
                global::Console.instance.TryRunCommand(string.Join(" ", args)); // the console prints the command's answer
                return "";
            };
            AddCompatVerbs();
        }
    }
}
