// Stand-in for the help-text half of the CommandLineParser 1.9 library (namespace
// CommandLine.Text), which NuGet no longer serves: only the members that the two programs call.
using System;
using System.Reflection;
using System.Text;

namespace CommandLine.Text
{
    public class HelpText
    {
        private readonly StringBuilder text = new StringBuilder();

        /// <summary>
        /// The errors that onError adds, then one line for each [Option] property: its names and
        /// its HelpText.
        /// </summary>
        public static HelpText AutoBuild(object options, Action<HelpText> onError)
        {
            var help = new HelpText();
            onError(help);
            foreach (PropertyInfo property in options.GetType().GetProperties())
            {
                var option = property.GetCustomAttribute<OptionAttribute>();
                if (option != null)
                {
                    help.text.AppendFormat("  {0}\t{1}", string.Join(", ", Parser.Names(property)), option.HelpText)
                        .AppendLine();
                }
            }
            return help;
        }

        /// <summary>
        /// Adds the errors that the parser left in the options' [ParserState] property.
        /// </summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            PropertyInfo stateProperty = Parser.StateProperty(options);
            var state = stateProperty == null ? null : (IParserState)stateProperty.GetValue(options);
            if (state != null && state.Errors.Count > 0)
            {
                current.text.AppendLine("ERROR(S):");
                foreach (string error in state.Errors)
                {
                    current.text.AppendLine("  " + error);
                }
                current.text.AppendLine();
            }
        }

        public override string ToString()
        {
            return text.ToString();
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
