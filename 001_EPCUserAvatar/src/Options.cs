using CommandLine;
using CommandLine.Text;

/// <summary>
/// Command-line options; user and folder are required, so parsing fails and Main returns when
/// either is missing. The provider is RenveTra's alone.
/// </summary>
class Options
{
    [Option('u', "username", Required = true,
        HelpText = "The local username to obtain an image from")]
    public string UserName { get; set; }
    [Option('o', "outputdir", Required = true,
        HelpText = "The directory the user's image files should be written to")]
    public string OutputDirectory { get; set; }
    [Option('p', "provider", Required = false,
        HelpText = "RenveTra's picture source: linkedin (the default), google, salesforce, or specify for the webcam")]
    public string Provider { get; set; }
    /// <summary>
    /// Filled in by the parser so the help text built in GetUsage can list the parsing errors.
    /// </summary>
    [ParserState]
    public IParserState LastParserState { get; set; }

    [HelpOption]
    public string GetUsage()
    {
        return HelpText.AutoBuild(this,
              (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
    }
}
