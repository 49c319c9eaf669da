/*
 * Entry point of the command-line tool. Main registers every switch and value, parses the
 * arguments, directs logging to the file given by the log-path value, then builds a PnPInstaller
 * with its file system, XML and process dependencies. RunPnPInstaller handles help, calls Init and
 * then Run, and can turn REBOOT_REQUIRED into SUCCESS when reboot is to be ignored. The resulting
 * ReturnCode becomes the process exit code, and any uncaught exception becomes ERROR.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsExecute;

namespace PnPInstaller
{
    public class PnPInstallerProgram
    {
        /// <summary>
        /// Takes the installer and parser as interfaces, so any implementation can be passed in.
        /// The parser must already hold parsed arguments from ParseCMD.
        /// </summary>
        public static ReturnCode RunPnPInstaller(IPnPInstaller pnpInstaller, ICommandLineParser cmdParser, ILogger logger)
        {
            bool isHelp;
            CommandLineParserReturnCode cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_HELP_ID, out isHelp);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_HELP_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            // Help short-circuits everything else: Init is never called, so no other argument is
            // needed, and the exit code is SUCCESS.
            if (isHelp)
            {
                cmdParser.Help();
                return ReturnCode.SUCCESS;
            }

            // The ignore-reboot switch is read before Init, so a parser error here ends the run
            // before anything is installed.
            bool isIgnoreReboot;
            cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_IGNORE_REBOOT_ID, out isIgnoreReboot);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_IGNORE_REBOOT_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            logger.Log(LogLevel.VERBOSE, "RunPnPInstaller()");

            // Init PnPInstaller values.
            ReturnCode parseRes = pnpInstaller.Init(cmdParser);
            if (parseRes != ReturnCode.SUCCESS)
            {
                logger.Log(LogLevel.ERROR, "Failed to initialize PnPInstaller, error code: " + parseRes);
                return parseRes;
            }

            logger.Log(LogLevel.VERBOSE, "CurrentDirectory = " + Directory.GetCurrentDirectory());

            // Run action! Install / RepairInstall / Uninstall
            ReturnCode pnpInstallerRes = pnpInstaller.Run();

            // With the ignore-reboot switch, a run that needs a reboot reports SUCCESS. All other
            // results pass through unchanged.
            if (pnpInstallerRes == ReturnCode.REBOOT_REQUIRED && isIgnoreReboot)
            {
                logger.Log(LogLevel.VERBOSE, "IgnoreReboot is set, returning: " + ReturnCode.SUCCESS.ToString());
                pnpInstallerRes = ReturnCode.SUCCESS;
            }

            // Failures are only logged here; the failing code is still returned to Main as is.
            if (pnpInstallerRes != ReturnCode.SUCCESS &&
                pnpInstallerRes != ReturnCode.REBOOT_REQUIRED)
            {
                logger.Log(LogLevel.ERROR, "Failed to run PnPInstaller, error code: " + pnpInstallerRes);
            }

            return pnpInstallerRes;
        }

        /// <summary>
        /// Every switch and value must be registered before Parse, because the parser only knows
        /// the IDs added here. A failed registration throws AddParameterException, which the catch
        /// below turns into ERROR. The parser passed in is configured in place.
        /// </summary>
        public static ReturnCode ParseCMD(string[] args, ILogger logger, ref ICommandLineParser cmdParser)
        {
            try
            {
                // The file version of the running assembly is handed to the parser along with the
                // program name and description.
                string fullVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                cmdParser.InitCommandLineParser(PnPInstallerDefs.PROGRAM_NAME, PnPInstallerDefs.PROGRAM_DESC, fullVersion);

                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_INSTALL_ID, PnPInstallerDefs.CMD_INSTALL_PARAMS, PnPInstallerDefs.CMD_INSTALL_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_INSTALL_ID);
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_REPAIR_ID, PnPInstallerDefs.CMD_REPAIR_PARAMS, PnPInstallerDefs.CMD_REPAIR_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_REPAIR_ID);
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_UNINSTALL_ID, PnPInstallerDefs.CMD_UNINSTALL_PARAMS, PnPInstallerDefs.CMD_UNINSTALL_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_UNINSTALL_ID);
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_CLEAN_UNINSTALL_ID, PnPInstallerDefs.CMD_CLEAN_UNINSTALL_PARAMS, PnPInstallerDefs.CMD_CLEAN_UNINSTALL_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_CLEAN_UNINSTALL_ID);
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_CAT_PATTERNS_ID, PnPInstallerDefs.CMD_CAT_PATTERNS_PARAMS, PnPInstallerDefs.CMD_CAT_PATTERNS_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_CAT_PATTERNS_ID);
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_FILES_ID, PnPInstallerDefs.CMD_FILES_PARAMS, PnPInstallerDefs.CMD_FILES_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_FILES_ID);
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_LOG_PATH_ID, PnPInstallerDefs.CMD_LOG_PATH_PARAMS, PnPInstallerDefs.CMD_LOG_PATH_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_LOG_PATH_ID);
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_INF_CACHE_PATH_ID, PnPInstallerDefs.CMD_INF_CACHE_PATH_PARAMS, PnPInstallerDefs.CMD_INF_CACHE_PATH_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_INF_CACHE_PATH_ID);
                if (cmdParser.AddValue(PnPInstallerDefs.CMD_PACKAGE_ID_ID, PnPInstallerDefs.CMD_PACKAGE_ID_PARAMS, PnPInstallerDefs.CMD_PACKAGE_ID_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_PACKAGE_ID_ID);
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_DRY_MODE_ID, PnPInstallerDefs.CMD_DRY_MODE_PARAMS, PnPInstallerDefs.CMD_DRY_MODE_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_DRY_MODE_ID);
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_IGNORE_REBOOT_ID, PnPInstallerDefs.CMD_IGNORE_REBOOT_PARAMS, PnPInstallerDefs.CMD_IGNORE_REBOOT_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_IGNORE_REBOOT_ID);
                if (cmdParser.AddSwitch(PnPInstallerDefs.CMD_HELP_ID, PnPInstallerDefs.CMD_HELP_PARAMS, PnPInstallerDefs.CMD_HELP_DESC) != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException(PnPInstallerDefs.CMD_HELP_ID);

                // Runs after all registrations, including the log-path and help entries that Main
                // and RunPnPInstaller read later.
                CommandLineParserReturnCode retValue = cmdParser.Parse(args);
                if (retValue != CommandLineParserReturnCode.SUCCESS)
                {
                    logger.Log(LogLevel.ERROR, "Failed to parse arguments, error code: " + retValue.ToString());
                    return ReturnCode.ERROR;
                }
            }
            catch(Exception e)
            {
                logger.Log(LogLevel.ERROR, e);
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Returns the integer value of a ReturnCode, so REBOOT_REQUIRED and the error codes reach
        /// the caller as the process exit code.
        /// </summary>
        static int Main(string[] args)
        {
            int ret = 0;
            try
            {
                ICommandLineParser cmdParser = new CommandLineParser();
                ReturnCode parseRes = ParseCMD(args, Logger.Instance, ref cmdParser);
                // A parse failure returns before the log file path is set.
                if (parseRes != ReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.ERROR, "Failed to parse command line");
                    return (int)parseRes;
                }

                string logPath;
                // The log path is required in every mode, help included; a missing or empty value
                // throws and ends as ERROR.
                cmdParser.GetValue(PnPInstallerDefs.CMD_LOG_PATH_ID, out logPath);
                if (string.IsNullOrEmpty(logPath))
                {
                    throw new MissingArgumentException("LogPath argument is missing (-l)");
                }
                Logger.Instance.LogFilePath = logPath;

                // The concrete file system, XML wrapper provider and process runner are built
                // here; PnPInstaller itself only sees the interfaces.
                ReturnCode runRes = RunPnPInstaller(new PnPInstaller(Logger.Instance,new FileSystem(new DirectoryInfoWrapper()), new XmlDocumentWrapperProvider(), new OsExecute()), cmdParser, Logger.Instance);
                // REBOOT_REQUIRED is not treated as a failure here either, and it is still
                // returned as its own exit code.
                if (runRes != ReturnCode.SUCCESS &&
                    runRes != ReturnCode.REBOOT_REQUIRED)
                {
                    Logger.Instance.Log(LogLevel.ERROR, "Failed to run PnPInstaller");
                }

                ret = (int)runRes;
            }
            catch (Exception e)
            {
                // Exceptions anywhere in setup or the run, including the missing log path, are
                // logged and mapped to ERROR.
                Logger.Instance.Log(LogLevel.ERROR, e);
                ret = (int)ReturnCode.ERROR;
            }    

            return ret;
        }
    }
}
