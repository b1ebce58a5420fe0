// Stand-in for the parsing half of the CommandLineParser 1.9 library (namespace CommandLine),
// which NuGet no longer serves: only the members that EPCUserAvatar and RenveTra call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    /// <summary>
    /// Marks a string property as an option given as -shortName value or --longName value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
    }

    /// <summary>
    /// Marks the IParserState property that the parser fills with the errors of the last parse.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParserStateAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the method whose text is written to the error output when parsing fails.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute
    {
    }

    public interface IParserState
    {
        IList<string> Errors { get; }
    }

    class ParserState : IParserState
    {
        private readonly List<string> errors = new List<string>();

        public IList<string> Errors { get { return errors; } }
    }

    public class Parser
    {
        private static readonly Parser defaultParser = new Parser();

        public static Parser Default { get { return defaultParser; } }

        /// <summary>
        /// Sets each [Option] property named by the arguments. An unknown option, an option
        /// without a value or a missing required option is an error: the errors go to the
        /// [ParserState] property, the [HelpOption] text to the error output, and false is
        /// returned.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var state = new ParserState();
            var properties = options.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<OptionAttribute>() != null).ToList();
            var given = new HashSet<PropertyInfo>();

            for (int i = 0; i < args.Length; i++)
            {
                PropertyInfo property = properties.FirstOrDefault(p => Names(p).Contains(args[i]));
                if (property == null)
                {
                    state.Errors.Add(string.Format("Option '{0}' is unknown.", args[i]));
                }
                else if (i + 1 == args.Length)
                {
                    state.Errors.Add(string.Format("Option '{0}' needs a value.", args[i]));
                }
                else
                {
                    property.SetValue(options, args[++i]);
                    given.Add(property);
                }
            }
            foreach (PropertyInfo property in properties)
            {
                if (property.GetCustomAttribute<OptionAttribute>().Required && !given.Contains(property))
                {
                    state.Errors.Add(string.Format("Required option '{0}' is missing.", Names(property)[1]));
                }
            }
            if (state.Errors.Count == 0)
            {
                return true;
            }

            PropertyInfo stateProperty = StateProperty(options);
            if (stateProperty != null)
            {
                stateProperty.SetValue(options, state);
            }
            MethodInfo help = options.GetType().GetMethods()
                .FirstOrDefault(m => m.GetCustomAttribute<HelpOptionAttribute>() != null);
            if (help != null)
            {
                Console.Error.WriteLine(help.Invoke(options, null));
            }
            return false;
        }

        /// <summary>
        /// The short and the long form of an [Option] property, as written on the command line.
        /// </summary>
        internal static string[] Names(PropertyInfo property)
        {
            var option = property.GetCustomAttribute<OptionAttribute>();
            return new[] { "-" + option.ShortName, "--" + option.LongName };
        }

        /// <summary>
        /// The options' [ParserState] property, or null.
        /// </summary>
        internal static PropertyInfo StateProperty(object options)
        {
            return options.GetType().GetProperties()
                .FirstOrDefault(p => p.GetCustomAttribute<ParserStateAttribute>() != null);
        }
    }
}
