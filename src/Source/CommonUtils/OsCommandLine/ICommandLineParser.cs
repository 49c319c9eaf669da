/*
 * Declares the parser contract and its result codes. Callers add options, parse, then query by id,
 * and each step reports success or a failure reason through CommandLineParserReturnCode.
 */
namespace CommonUtils.OsCommandLine
{
    /// <summary>
    /// Values are set explicitly, with SUCCESS as zero.
    /// </summary>
    public enum CommandLineParserReturnCode
    {
        SUCCESS = 0,
        PARAMETER_ALREADY_EXISTS = 1,
        INVALID_PROTOTYPE = 2,
        PARAMETER_NOT_FOUND = 3,
        INVALID_ARGUMENT = 4,
        UNKNOWN_ARGUMENT = 5
    }

    public interface ICommandLineParser
    {
        CommandLineParserReturnCode InitCommandLineParser(string name, string description, string version);

        CommandLineParserReturnCode AddSwitch(string id, string prototype, string description);

        CommandLineParserReturnCode AddValue(string id, string prototype, string description);

        CommandLineParserReturnCode Parse(string[] args);

        CommandLineParserReturnCode IsSwitchSet(string id, out bool isSet);

        /// <summary>
        /// isSet tells whether a value option received text during Parse.
        /// </summary>
        CommandLineParserReturnCode IsValueSet(string id, out bool isSet);

        CommandLineParserReturnCode GetValue(string id, out string value);

        void Help();
    }
}
