// The example host: does the loader's and the game's part, then reads one action a line.
using System;
using System.IO;

namespace ClassObeliskHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "run";
            string script = null;
            bool withCompat = false;
            string server = null;
            // Arguments are read left to right. "--root" and "--client" consume the next argument
            // as their value. Any other argument becomes the script path, and the last such
            // argument wins. If "--root" or "--client" comes last with no value, it falls to the
            // final branch and is taken as the script path.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--with-compat") withCompat = true;
                else if (args[i] == "--client" && i + 1 < args.Length) server = args[++i];
                else script = args[i];
            }

            var session = new HostSession(System.Console.Out);
            session.Boot(root, withCompat, server);
            // With a script, lines come from that file, and each is echoed with "> " before its
            // output, so the log shows the line next to its answer. Otherwise lines come from the
            // console. Reading stops at end of input, or when Do returns false for "quit".
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (script != null) System.Console.WriteLine("> " + line);
                if (!session.Do(line)) break;
            }
            // The exit code is 0 whether input ran out or "quit" ended the loop.
            return 0;
        }
    }
}
