using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    #region CommandLineArgumentToken Class

    /// <summary>
    /// The name of an action or option of the command line, with its aliases.
    /// </summary>
    [Serializable]
    public class CommandLineArgumentToken
    {
        private readonly string name;
        private readonly string[] aliases;

        public CommandLineArgumentToken(string name, params string[] aliases)
        {
            this.name = name;
            this.aliases = aliases;
        }

        /// <summary>
        /// The name written to command lines.
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// Gets whether a name is this token's name or one of its aliases.
        /// </summary>
        public bool IsMatch(string name, bool caseSensitive)
        {
            return ArgumentHelper.AnyMatch(name, caseSensitive, this.name) || ArgumentHelper.AnyMatch(name, caseSensitive, aliases);
        }

        public override string ToString()
        {
            return name;
        }
    }

    #endregion

    #region CommandLineArgument Class

    /// <summary>
    /// An action or option of a command line and the values that follow it.
    /// </summary>
    [Serializable]
    public class CommandLineArgument
    {
        private readonly string name;
        private readonly List<string> values;

        public CommandLineArgument(string name, params string[] values)
        {
            this.name = name;
            this.values = new List<string>(values ?? new string[0]);
        }

        public string Name { get { return name; } }

        /// <summary>
        /// The first value, or null where there is none.
        /// </summary>
        public string Value { get { return values.Count > 0 ? values[0] : null; } }

        public List<string> Values { get { return values; } }
    }

    #endregion

    #region CommandLineArgumentCollection Class

    /// <summary>
    /// The arguments of a command line, in order.
    /// </summary>
    [Serializable]
    public class CommandLineArgumentCollection : List<CommandLineArgument>
    {
        /// <summary>
        /// Adds an argument named by a token.
        /// </summary>
        public CommandLineArgument Add(CommandLineArgumentToken token, params string[] values)
        {
            CommandLineArgument argument = new CommandLineArgument(token.Name, values);
            Add(argument);
            return argument;
        }

        public bool Contains(CommandLineArgumentToken token)
        {
            return Find(a => token.IsMatch(a.Name, false)) != null;
        }

        /// <summary>
        /// Hands the first argument a token names to an action.
        /// </summary>
        /// <returns>false where no argument has the token's name.</returns>
        public bool ProcessFirst(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            CommandLineArgument argument = Find(a => token.IsMatch(a.Name, false));
            if (argument == null)
                return false;
            action(argument);
            return true;
        }

        /// <summary>
        /// Hands each argument a token names to an action.
        /// </summary>
        public void ProcessAll(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            foreach (CommandLineArgument argument in FindAll(a => token.IsMatch(a.Name, false)))
                action(argument);
        }

        /// <summary>
        /// Splits the arguments into one collection per backup set: the first holds what comes
        /// before the first differential or log file, each next one starts at such a file.
        /// </summary>
        public List<CommandLineArgumentCollection> SplitIntoBackupSets()
        {
            List<CommandLineArgumentCollection> sets = new List<CommandLineArgumentCollection>();
            sets.Add(new CommandLineArgumentCollection());
            foreach (CommandLineArgument argument in this)
            {
                if (CliOption.Diff.IsMatch(argument.Name, false) || CliOption.Log.IsMatch(argument.Name, false))
                    sets.Add(new CommandLineArgumentCollection());
                sets[sets.Count - 1].Add(argument);
            }
            return sets;
        }
    }

    #endregion

    #region CommandLineBuilder Class

    /// <summary>
    /// Writes a value of a command line, quoting it where it needs it.
    /// </summary>
    public class CommandLineArgumentFormatter
    {
        public virtual string Format(string value)
        {
            if (value == null)
                return string.Empty;
            if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '"', '&', '|', '<', '>', '^' }) < 0)
                return value;
            // Backslashes right before a quote, or before the closing quote, are doubled, so they
            // stay backslashes when the line is split by the Windows rules.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
        }
    }

    /// <summary>
    /// The formatters of command-line values.
    /// </summary>
    public static class CommandLineArgumentFormatters
    {
        public static readonly CommandLineArgumentFormatter Default = new CommandLineArgumentFormatter();

        /// <summary>
        /// Also escapes what a batch file would expand.
        /// </summary>
        public static readonly CommandLineArgumentFormatter BatchFile = new BatchFileFormatter();

        private sealed class BatchFileFormatter : CommandLineArgumentFormatter
        {
            public override string Format(string value)
            {
                return base.Format(value).Replace("%", "%%");
            }
        }
    }

    /// <summary>
    /// A command line: the executable and its arguments.
    /// </summary>
    public class CommandLineBuilder
    {
        private readonly string executable;
        private readonly CommandLineArgumentCollection arguments = new CommandLineArgumentCollection();

        public CommandLineBuilder(string executable)
        {
            this.executable = executable;
            Formatter = CommandLineArgumentFormatters.Default;
        }

        public CommandLineArgumentFormatter Formatter { get; set; }

        public CommandLineArgumentCollection Arguments { get { return arguments; } }

        /// <summary>
        /// Gets the command line: the executable, then each argument's name and its values.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder(executable);
            foreach (CommandLineArgument argument in arguments)
            {
                text.Append(' ').Append(argument.Name);
                foreach (string value in argument.Values)
                    text.Append(' ').Append(Formatter.Format(value));
            }
            return text.ToString();
        }
    }

    #endregion
}
