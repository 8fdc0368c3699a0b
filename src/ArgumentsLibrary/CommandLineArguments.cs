using System.Collections.Generic;

namespace ArgumentsLibrary
{
    public static class CommandLineArguments
    {
        /// <summary>
        /// One switch with the value that follows it
        /// </summary>
        public class CommandLineParameter
        {
            public string Argument = string.Empty;
            public string Parameter = string.Empty;
        }

        #region Methods
        /// <summary>
        /// Splits the commandline into switches and their values
        /// </summary>
        /// <param name="args">Commandline-arguments</param>
        /// <returns>One entry a switch; a token that follows no switch is an entry of its own</returns>
        public static List<CommandLineParameter> ParseCommandLineArguments(string[] args)
        {
            List<CommandLineParameter> cmds = new List<CommandLineParameter>();
            for (int i = 0; i < args.Length; i++)
            {
                CommandLineParameter cur = new CommandLineParameter();
                cur.Argument = args[i];
                if (args[i].StartsWith("-") && i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    i++;
                    cur.Parameter = args[i];
                }
                cmds.Add(cur);
            }
            return cmds;
        }
        #endregion
    }
}
