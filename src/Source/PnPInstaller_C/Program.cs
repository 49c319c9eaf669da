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
        public static ReturnCode RunPnPInstaller(IPnPInstaller pnpInstaller, ICommandLineParser cmdParser, ILogger logger)
        {
            bool isHelp;
            CommandLineParserReturnCode cmdParserRes = cmdParser.IsSwitchSet("help", out isHelp);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", "help", cmdParserRes));
                return ReturnCode.ERROR;
            }

            if (isHelp)
            {
                cmdParser.Help();
                return ReturnCode.SUCCESS;
            }

            bool isIgnoreReboot;
            cmdParserRes = cmdParser.IsSwitchSet("ignorereboot", out isIgnoreReboot);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", "ignorereboot", cmdParserRes));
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

            if (pnpInstallerRes == ReturnCode.REBOOT_REQUIRED && isIgnoreReboot)
            {
                logger.Log(LogLevel.VERBOSE, "IgnoreReboot is set, returning: " + ReturnCode.SUCCESS.ToString());
                pnpInstallerRes = ReturnCode.SUCCESS;
            }

            if (pnpInstallerRes != ReturnCode.SUCCESS &&
                pnpInstallerRes != ReturnCode.REBOOT_REQUIRED)
            {
                logger.Log(LogLevel.ERROR, "Failed to run PnPInstaller, error code: " + pnpInstallerRes);
            }

            return pnpInstallerRes;
        }

        public static ReturnCode ParseCMD(string[] args, ILogger logger, ref ICommandLineParser cmdParser)
        {
            try
            {
                string fullVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                cmdParser.InitCommandLineParser("PnPInstaller",
                                                "This program is a wrapper for pnputil, it can install, uninstall or repair an INF installation.\n" +
                                                "PnPInstaller {-i | -u | -r} -f Files -l LogPath [-h]",
                                                fullVersion);

                if (cmdParser.AddSwitch("install", "i|install", "Install INF") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("install");
                if (cmdParser.AddSwitch("repair", "r|repair", "Repair INF") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("repair");
                if (cmdParser.AddSwitch("uninstall", "u|uninstall", "Uninstall INF") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("uninstall");
                if (cmdParser.AddSwitch("cleanuninstall", "cu|cleanuninstall", "Uninstall all related INFs") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("cleanuninstall");
                if (cmdParser.AddValue("catpatterns", "cat|catpatterns", "Catalog patterns for clean uninstall") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("catpatterns");
                if (cmdParser.AddValue("files", "f|files", "INF files / Directories that contain INFs / ZIPs that contain INFs") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("files");
                if (cmdParser.AddValue("logPath", "l|logpath", "Path to log file") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("logPath");
                if (cmdParser.AddValue("infCachePath", "ic|infcachepath", "INF cache file path") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("infCachePath");
                if (cmdParser.AddValue("packageId", "pi|packageid", "Package ID") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("packageId");
                if (cmdParser.AddSwitch("drymode", "dry|drymode", "Don't install/uninstall INFs") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("drymode");
                if (cmdParser.AddSwitch("ignorereboot", "ignorereboot", "Don't return reboot request if needed") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("ignorereboot");
                if (cmdParser.AddSwitch("help", "h|help", "Show this help message") != CommandLineParserReturnCode.SUCCESS) throw new AddParameterException("help");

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

        static int Main(string[] args)
        {
            int ret = 0;
            try
            {
                ICommandLineParser cmdParser = new CommandLineParser();
                ReturnCode parseRes = ParseCMD(args, Logger.Instance, ref cmdParser);
                if (parseRes != ReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.ERROR, "Failed to parse command line");
                    return (int)parseRes;
                }

                string logPath;
                cmdParser.GetValue("logPath", out logPath);
                if (string.IsNullOrEmpty(logPath))
                {
                    throw new MissingArgumentException("LogPath argument is missing (-l)");
                }
                Logger.Instance.LogFilePath = logPath;

                ReturnCode runRes = RunPnPInstaller(new PnPInstaller(Logger.Instance,new FileSystem(new DirectoryInfoWrapper()), new XmlDocumentWrapperProvider(), new OsExecute()), cmdParser, Logger.Instance);
                if (runRes != ReturnCode.SUCCESS &&
                    runRes != ReturnCode.REBOOT_REQUIRED)
                {
                    Logger.Instance.Log(LogLevel.ERROR, "Failed to run PnPInstaller");
                }

                ret = (int)runRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.ERROR, e);
                ret = (int)ReturnCode.ERROR;
            }    

            return ret;
        }
    }
}
