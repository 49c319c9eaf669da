/*
 * Wraps a Mono.Options OptionSet so callers register switches and values under an id, parse the
 * arguments once, then read results back by that id. Registering stores a default in one of two
 * dictionaries (false for a switch, null for a value) and hooks a callback that overwrites that
 * entry when Parse meets the option. Every method except Help reports its outcome through a return
 * code instead of throwing. Options must be added before Parse, and reads made before Parse return
 * the defaults.
 */
using System;
using System.Collections.Generic;
using Mono.Options;

namespace CommonUtils.OsCommandLine
{
    public class CommandLineParser : ICommandLineParser
    {
        private OptionSet m_optionSet;
        /// <summary>
        /// Maps each switch id to whether it was seen. AddOption checks both dictionaries, so an id
        /// lives in only one of them.
        /// </summary>
        private Dictionary<string, bool> m_switches;
        /// <summary>
        /// Maps each value id to its parsed text, which stays null until Parse assigns it.
        /// </summary>
        private Dictionary<string, string> m_values;

        private string m_name;
        private string m_description;
        private string m_version;

        public CommandLineParser()
        {
            m_optionSet = new OptionSet();
            m_switches = new Dictionary<string, bool>();
            m_values = new Dictionary<string, string>();
        }

        /// <summary>
        /// Only stores the texts that Help prints, and always returns SUCCESS.
        /// </summary>
        public CommandLineParserReturnCode InitCommandLineParser(string name, string description, string version)
        {
            m_name = name;
            m_description = description;
            m_version = version;

            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode AddSwitch(string id, string prototype, string description)
        {
            // For a switch, Mono.Options passes null to the callback when it is written as "-x-",
            // so that form records false; any other form records true.
            return AddOption(id, prototype, description, value => m_switches[id] = value != null, () => m_switches.Add(id, false));
        }

        public CommandLineParserReturnCode AddValue(string id, string prototype, string description)
        {
            // A Mono.Options prototype ending with "=" takes a required value
            return AddOption(id, prototype + "=", description, value => m_values[id] = value, () => m_values.Add(id, null));
        }

        /// <summary>
        /// Rejects an id already used by either kind, then registers the prototype. OptionSet.Add
        /// throws ArgumentException for a malformed or duplicate prototype, such as "f|files"
        /// registered twice, and that is reported as INVALID_PROTOTYPE.
        /// </summary>
        private CommandLineParserReturnCode AddOption(string id, string prototype, string description, Action<string> setOption, Action registerId)
        {
            if (m_switches.ContainsKey(id) || m_values.ContainsKey(id))
            {
                return CommandLineParserReturnCode.PARAMETER_ALREADY_EXISTS;
            }

            try
            {
                m_optionSet.Add(prototype, description, setOption);
            }
            catch (ArgumentException)
            {
                return CommandLineParserReturnCode.INVALID_PROTOTYPE;
            }

            // Runs only after OptionSet accepted the prototype, so a rejected one leaves the id
            // free to use again.
            registerId();

            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode Parse(string[] args)
        {
            List<string> unknownArguments;
            try
            {
                unknownArguments = m_optionSet.Parse(args);
            }
            catch (OptionException)
            {
                // An option without its value, or with a value it doesn't take
                return CommandLineParserReturnCode.INVALID_ARGUMENT;
            }

            // Leftover arguments that no option consumed, such as "stray" after "-l log.txt", make
            // the result UNKNOWN_ARGUMENT. The callbacks have still written results for the
            // options that were recognised.
            if (unknownArguments.Count > 0)
            {
                return CommandLineParserReturnCode.UNKNOWN_ARGUMENT;
            }

            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode IsSwitchSet(string id, out bool isSet)
        {
            // When the id is unknown, TryGetValue sets isSet to false.
            if (!m_switches.TryGetValue(id, out isSet))
            {
                return CommandLineParserReturnCode.PARAMETER_NOT_FOUND;
            }

            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Built on GetValue. An unregistered id and a registered value that was never given both
        /// yield isSet false, and only the return code tells them apart.
        /// </summary>
        public CommandLineParserReturnCode IsValueSet(string id, out bool isSet)
        {
            string value;
            CommandLineParserReturnCode getValueRes = GetValue(id, out value);
            isSet = value != null;

            return getValueRes;
        }

        public CommandLineParserReturnCode GetValue(string id, out string value)
        {
            if (!m_values.TryGetValue(id, out value))
            {
                return CommandLineParserReturnCode.PARAMETER_NOT_FOUND;
            }

            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Writes to Console.Out, so output redirected with Console.SetOut captures it. The option
        /// list comes from the descriptions given when options were added.
        /// </summary>
        public void Help()
        {
            Console.WriteLine(m_name + " version " + m_version);
            Console.WriteLine(m_description);
            Console.WriteLine();
            Console.WriteLine("Options:");
            m_optionSet.WriteOptionDescriptions(Console.Out);
        }
    }
}
