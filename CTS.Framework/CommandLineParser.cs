using System.Collections.Generic;

namespace CTS.Framework
{
    /// <summary>
    /// Parses a command line of "-name value" pairs into <see cref="Params"/>, keyed by the name
    /// without its dash; a name with no value after it maps to an empty string.
    /// </summary>
    public class CommandLineParser
    {
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();

        public CommandLineParser(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i].Length < 2) || !args[i].StartsWith("-"))
                    continue;

                string name = args[i].Substring(1);
                string value = "";
                if ((i + 1 < args.Length) && !args[i + 1].StartsWith("-"))
                {
                    i++;
                    value = args[i];
                }
                Params[name] = value;
            }
        }
    }
}
