/*
 * Installs, repairs or removes driver packages by running pnputil.exe and keeps an XML cache of
 * what it installed. Init reads the chosen action and its values from the command line, collects
 * the INF paths and checks that they exist; only then can Run dispatch on the action. An install
 * records each INF's published name in the cache file under the package ID. A plain uninstall
 * reads that cache back and removes a published INF only when its MD5 still matches the source
 * INF. A clean uninstall ignores the cache and instead removes every published INF whose catalog
 * file matches one of the given wildcard patterns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CommonUtils;
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using UWDBootstrapper_Common.InstalledInfs;

namespace PnPInstaller
{
    public class PnPInstaller : IPnPInstaller
    {
        private ILogger m_logger;
        private IFileSystem m_fileSystem;
        private IXmlDocumentWrapperProvider m_xmlDocumentWrapperProvider;
        private IOsExecute m_osExecute;

        /// <summary>
        /// Stays UNKNOWN until Init succeeds, so calling Run without a successful Init ends in the
        /// "Invalid mode" error branch.
        /// </summary>
        private InstallAction m_installAction;
        /// <summary>
        /// Collected by Init from the files value; directories are expanded into the INF files they
        /// contain. It stays empty when files is not given, which is allowed only for a clean
        /// uninstall.
        /// </summary>
        private List<string> m_infs;
        /// <summary>
        /// Null unless the catpatterns value was given; a clean uninstall requires it, so Run only
        /// reads it in that mode.
        /// </summary>
        private List<string> m_catPatterns;

        /// <summary>
        /// Path of the XML cache: install appends records to it, and a plain uninstall reads it
        /// back to find published names.
        /// </summary>
        private string m_infCachePath;
        /// <summary>
        /// Written into the ID element of every cache record this run adds.
        /// </summary>
        private string m_packageId;

        /// <summary>
        /// Folder a clean uninstall scans, top level only, for published INFs.
        /// </summary>
        private readonly string WINDOWS_INF_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"INF");

        private const int PNPUTIL_TIMEOUT = 60000; // 60 seconds, in MS

        /// <summary>
        /// Prefers the sysnative alias, which Windows exposes to 32-bit processes on 64-bit systems
        /// so they reach the native System32 rather than the redirected one. When the alias is
        /// absent, it falls back to SystemRoot\System32.
        /// </summary>
        public string System32Path
        {
            get
            {
                string systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
                string sysNativePath = Path.Combine(systemRoot, @"sysnative");

                if (Directory.Exists(sysNativePath))
                {
                    return sysNativePath;
                }
                else
                {
                    return Path.Combine(systemRoot, @"System32");
                }
            }
        }

        /// <summary>
        /// Init sets this when the dry-mode switch is present and never clears it. While it is
        /// true, pnputil is not started, the install and uninstall calls report exit code 0 with
        /// empty output, and Run skips its pause.
        /// </summary>
        public bool DryMode { get; set; }

        public PnPInstaller(ILogger logger, IFileSystem fileSystem, IXmlDocumentWrapperProvider xmlDocumentWrapperProvider, IOsExecute osExecute)
        {
            m_installAction = InstallAction.UNKNOWN;

            m_logger = logger;
            m_fileSystem = fileSystem;
            m_xmlDocumentWrapperProvider = xmlDocumentWrapperProvider;
            m_osExecute = osExecute;
            m_infs = new List<string>();
        }

        /// <summary>
        /// The four action switches are read first; if none of them is set, it fails before the
        /// dry-mode switch is read.
        /// </summary>
        private ReturnCode InitInstallMode(ICommandLineParser cmdParser)
        {
            m_logger.Log(LogLevel.VERBOSE, "InitInstallMode()");

            bool isInstall;
            CommandLineParserReturnCode cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_INSTALL_ID, out isInstall);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_INSTALL_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            bool isUninstall;
            cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_UNINSTALL_ID, out isUninstall);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_UNINSTALL_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            bool isCleanUninstall;
            cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_CLEAN_UNINSTALL_ID, out isCleanUninstall);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_CLEAN_UNINSTALL_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            bool isRepair;
            cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_REPAIR_ID, out isRepair);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_REPAIR_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            if (!isInstall && !isUninstall && !isCleanUninstall && !isRepair)
            {
                m_logger.Log(LogLevel.ERROR, "Need install/repair/uninstall argument (-i, -r, -u or -cu)");
                return ReturnCode.ERROR;
            }

            // When several action switches are given, the first in this chain wins: install, then
            // uninstall, then clean uninstall, then repair. For example, -u together with -r gives
            // UNINSTALL.
            if (isInstall)
            {
                m_installAction = InstallAction.INSTALL;
            }
            else if (isUninstall)
            {
                m_installAction = InstallAction.UNINSTALL;
            }
            else if (isCleanUninstall)
            {
                m_installAction = InstallAction.CLEAN_UNINSTALL;
            }
            else if (isRepair)
            {
                m_installAction = InstallAction.REPAIR;
            }

            bool isDryMode;
            cmdParserRes = cmdParser.IsSwitchSet(PnPInstallerDefs.CMD_DRY_MODE_ID, out isDryMode);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_DRY_MODE_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }

            if (isDryMode)
            {
                m_logger.Log(LogLevel.VERBOSE, "Running in dry mode");
                DryMode = true;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Relies on m_installAction already being set, because which values are required depends
        /// on it. A clean uninstall needs catpatterns, every other action needs files, install,
        /// uninstall and repair need infCachePath, and every action needs packageId. The presence
        /// checks all run before any value is read.
        /// </summary>
        private ReturnCode InitPnpInstallerValues(ICommandLineParser cmdParser)
        {
            m_logger.Log(LogLevel.VERBOSE, "InitPnpInstallerValues()");

            bool isCatPatterns;
            CommandLineParserReturnCode cmdParserRes = cmdParser.IsValueSet(PnPInstallerDefs.CMD_CAT_PATTERNS_ID, out isCatPatterns);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_CAT_PATTERNS_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }
            if (m_installAction == InstallAction.CLEAN_UNINSTALL && !isCatPatterns)
            {
                m_logger.Log(LogLevel.ERROR, "The value \"catpatterns\" is not set");
                return ReturnCode.ERROR;
            }

            bool isFiles;
            cmdParserRes = cmdParser.IsValueSet(PnPInstallerDefs.CMD_FILES_ID, out isFiles);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_FILES_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }
            if (m_installAction != InstallAction.CLEAN_UNINSTALL && !isFiles)
            {
                m_logger.Log(LogLevel.ERROR, "The value \"files\" is not set");
                return ReturnCode.ERROR;
            }

            bool isInfCachePath;
            cmdParserRes = cmdParser.IsValueSet(PnPInstallerDefs.CMD_INF_CACHE_PATH_ID, out isInfCachePath);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_INF_CACHE_PATH_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }
            // A clean uninstall may still pass infCachePath; it is read below whenever it is
            // present, but that mode never uses it.
            if (m_installAction == InstallAction.INSTALL || m_installAction == InstallAction.UNINSTALL || m_installAction == InstallAction.REPAIR)
            {
                if (!isInfCachePath)
                {
                    m_logger.Log(LogLevel.ERROR, "The value \"infCachePath\" is not set");
                    return ReturnCode.ERROR;
                }
            }

            if (isInfCachePath)
            {
                cmdParser.GetValue(PnPInstallerDefs.CMD_INF_CACHE_PATH_ID, out m_infCachePath);
                if (String.IsNullOrEmpty(m_infCachePath))
                {
                    m_logger.Log(LogLevel.ERROR, "m_infCachePath is empty");
                    return ReturnCode.ERROR;
                }
            }

            bool isPackageId;
            cmdParserRes = cmdParser.IsValueSet(PnPInstallerDefs.CMD_PACKAGE_ID_ID, out isPackageId);
            if (cmdParserRes != CommandLineParserReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, string.Format("Failed to get argument \"{0}\", error code: {1}", PnPInstallerDefs.CMD_PACKAGE_ID_ID, cmdParserRes));
                return ReturnCode.ERROR;
            }
            if (!isPackageId)
            {
                m_logger.Log(LogLevel.ERROR, "The value \"packageId\" is not set");
                return ReturnCode.ERROR;
            }

            if (isFiles)
            {
                string filesString;
                cmdParser.GetValue(PnPInstallerDefs.CMD_FILES_ID, out filesString);
                if (String.IsNullOrEmpty(filesString))
                {
                    m_logger.Log(LogLevel.ERROR, "filesString is empty");
                    return ReturnCode.ERROR;
                }

                // The value is split on commas and single quotes are stripped from both ends of
                // each entry. Directories are searched recursively for *.inf. Other entries are
                // kept only when their extension is .inf, compared case-insensitively. For
                // example, 'C:\drv',x.sys,A.INF gives every INF under C:\drv plus A.INF; x.sys is
                // dropped.
                List<string> files = new List<string>(filesString.Split(','));
                for (int i = 0; i < files.Count; i++)
                {
                    files[i] = files[i].Trim('\'');

                    if (m_fileSystem.DirectoryExists(files[i]))
                    {
                        // Directory

                        string[] directoryInfs = m_fileSystem.GetFilesFromDirectory(files[i], "*.inf", SearchOption.AllDirectories);
                        m_infs.AddRange(directoryInfs);
                    }
                    else if (String.Compare(Path.GetExtension(files[i]), ".inf", true, CultureInfo.InvariantCulture) == 0)
                    {
                        // INF
                        m_infs.Add(files[i]);
                    }
                }

                // Fails when nothing usable remains, for example when every entry was a non-INF
                // file or a directory with no INF in it.
                if (m_infs.Count() == 0)
                {
                    m_logger.Log(LogLevel.ERROR, "m_infs is empty");
                    return ReturnCode.ERROR;
                }
            }

            if (isCatPatterns)
            {
                string catPatternsString;
                cmdParser.GetValue(PnPInstallerDefs.CMD_CAT_PATTERNS_ID, out catPatternsString);
                if (String.IsNullOrEmpty(catPatternsString))
                {
                    m_logger.Log(LogLevel.ERROR, "catPatternsString is empty");
                    return ReturnCode.ERROR;
                }

                // The patterns are kept as wildcards here; UninstallRelatedInfs turns each one
                // into a regex when it matches catalog file names.
                m_catPatterns = new List<string>(catPatternsString.Split(','));
                if (m_catPatterns.Count() == 0)
                {
                    m_logger.Log(LogLevel.ERROR, "m_catPatterns is empty");
                    return ReturnCode.ERROR;
                }
            }

            // The packageId value has already been confirmed present above; this only rejects an
            // empty value.
            cmdParser.GetValue(PnPInstallerDefs.CMD_PACKAGE_ID_ID, out m_packageId);
            if (String.IsNullOrEmpty(m_packageId))
            {
                m_logger.Log(LogLevel.ERROR, "m_packageId is empty");
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// The three steps must run in this order: the mode decides which values are required, and
        /// validation checks the INF list that the second step builds. The first failing step's
        /// code is returned, and later steps are skipped.
        /// </summary>
        public ReturnCode Init(ICommandLineParser cmdParser)
        {
            m_logger.Log(LogLevel.VERBOSE, "Init()");

            ReturnCode initInstallModeRes = InitInstallMode(cmdParser);
            if (initInstallModeRes != ReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, "Failed to initialize installation mode, error code: " + initInstallModeRes);
                return initInstallModeRes;
            }

            ReturnCode initInfsRes = InitPnpInstallerValues(cmdParser);
            if (initInfsRes != ReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, "Failed to initialize infs array, error code: " + initInfsRes);
                return initInfsRes;
            }

            ReturnCode validateFilesRes = ValidateFiles();
            if (validateFilesRes != ReturnCode.SUCCESS)
            {
                m_logger.Log(LogLevel.ERROR, "Failed to validate files");
                return validateFilesRes;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Every collected INF path must exist. Any exception from the file system is logged and
        /// turned into ERROR rather than propagated.
        /// </summary>
        private ReturnCode ValidateFiles()
        {
            try
            {
                m_logger.Log(LogLevel.VERBOSE, "ValidateFiles()");

                for (int i = 0; i < m_infs.Count; i++)
                {
                    if (!m_fileSystem.FileExists(m_infs[i]))
                    {
                        m_logger.Log(LogLevel.ERROR, "File doesn't exist: " + m_infs[i]);
                        return ReturnCode.ERROR;
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Log(LogLevel.ERROR, e);
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Returns pnputil's exit code and passes its output back through result. The call is
        /// bounded by PNPUTIL_TIMEOUT.
        /// </summary>
        private int RunPnPUtil(string args, out string result)
        {
            return m_osExecute.Run(Path.Combine(System32Path, "pnputil.exe"), args, true, out result, PNPUTIL_TIMEOUT);
        }

        /// <summary>
        /// INSTALL and REPAIR take the same path. A clean uninstall works from the catalog
        /// patterns, so the INF list in its log line may be empty.
        /// </summary>
        public ReturnCode Run(bool sleep = true)
        {
            m_logger.Log(LogLevel.VERBOSE, "Run()");

            ReturnCode runRes;

            string allInfs = String.Join(", ", m_infs);

            if (m_installAction == InstallAction.INSTALL || m_installAction == InstallAction.REPAIR)
            {
                m_logger.Log(LogLevel.VERBOSE, "Installing: " + allInfs);
                runRes = InstallInfs(m_infs);
            }
            else if (m_installAction == InstallAction.UNINSTALL)
            {
                m_logger.Log(LogLevel.VERBOSE, "Uninstalling: " + allInfs);
                runRes = UninstallInfs(m_infs);
            }
            else if (m_installAction == InstallAction.CLEAN_UNINSTALL)
            {
                m_logger.Log(LogLevel.VERBOSE, "Uninstalling related INFs: " + allInfs);
                runRes = UninstallRelatedInfs(m_catPatterns);
            }
            else
            {
                m_logger.Log(LogLevel.ERROR, "Invalid mode: " + m_installAction.ToString());
                return ReturnCode.ERROR;
            }

            // The pause follows the action whatever its result, but not for an invalid mode, which
            // has already returned. Callers pass false to skip it.
            if (sleep && !DryMode)
            {
                Thread.Sleep(1000);
            }

            m_logger.Log(LogLevel.VERBOSE, "Finish");

            return runRes;
        }

        /// <summary>
        /// Empty or null output counts as success with an empty name; that is what InstallINF
        /// returns in dry mode, so nothing is then written to the cache. Otherwise the
        /// published-name wildcard is converted to a regex and the first case-insensitive match is
        /// taken.
        /// </summary>
        private ReturnCode GetPublishedName(string pnpUtilResult, out string publishedName)
        {
            publishedName = String.Empty;

            if (!String.IsNullOrEmpty(pnpUtilResult))
            {
                string pattern = StringUtils.WildCardToRegex(PnPInstallerDefs.PUBLISHED_NAME_WILDCARD);
                Match match = Regex.Match(pnpUtilResult, pattern, RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    m_logger.Log(LogLevel.ERROR, "Failed to find oem*.inf in PnPUtil result.");
                    return ReturnCode.ERROR;
                }

                publishedName = match.Value;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// Loads the cache file, appends an Inf record with ID, Name and PublishedName children
        /// under the Infs root element, and saves it back. A missing file, malformed XML or a
        /// missing Infs root all throw, and each is reported as ERROR. The Name written is the INF
        /// path exactly as given, and ContinueUninstallCheck later compares against it with plain
        /// string equality.
        /// </summary>
        private ReturnCode AddInfToInfCacheFile(string inf, string publishedName)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(m_infCachePath);

                XmlNode infsTag = xmlDoc.SelectSingleNode("Infs");
                if (infsTag == null)
                {
                    throw new ArgumentNullException("infsTag");
                }

                XmlElement infElement = xmlDoc.CreateElement("Inf");
                XmlElement idElement = xmlDoc.CreateElement("ID");
                XmlElement nameElement = xmlDoc.CreateElement("Name");
                XmlElement publishedNameElement = xmlDoc.CreateElement("PublishedName");

                idElement.InnerText = m_packageId;
                nameElement.InnerText = inf;
                publishedNameElement.InnerText = publishedName;

                infElement.AppendChild(idElement);
                infElement.AppendChild(nameElement);
                infElement.AppendChild(publishedNameElement);

                infsTag.AppendChild(infElement);

                xmlDoc.Save(m_infCachePath);
            }
            catch (Exception e)
            {
                m_logger.Log(LogLevel.ERROR, e);
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// The exit code starts at 0, so in dry mode the caller sees success with empty output.
        /// </summary>
        public int InstallINF(string inf, out string result)
        {
            int installRes = 0;
            result = String.Empty;

            // This goes to the shared Logger.Instance, not the ILogger passed to the constructor.
            Logger.Instance.Log(LogLevel.VERBOSE, "Installing INF: " + inf);

            // Install INF
            if (!DryMode)
            {
                // The INF path is wrapped in double quotes so that a path containing spaces stays
                // one argument.
                installRes = RunPnPUtil("/add-driver \"" + inf + "\" /install", out result);
            }

            return installRes;
        }

        /// <summary>
        /// Callers pass the published name of an INF in the Windows INF folder, not a source path,
        /// and it is passed to pnputil without quotes.
        /// </summary>
        public int UninstallINF(string inf, out string result)
        {
            int uninstallRes = 0;
            result = String.Empty;

            Logger.Instance.Log(LogLevel.VERBOSE, "Uninstalling INF: " + inf);

            // Uninstall INF
            if (!DryMode)
            {
                uninstallRes = RunPnPUtil("/delete-driver " + inf + " /uninstall /f", out result);
            }

            return uninstallRes;
        }

        /// <summary>
        /// INFs are handled in list order. A stop on failure leaves the earlier INFs installed and
        /// recorded. For example, with three INFs where the second returns REBOOT_REQUIRED and the
        /// third succeeds, all three are installed and the result is REBOOT_REQUIRED.
        /// </summary>
        public ReturnCode InstallInfs(List<string> infs)
        {
            ReturnCode ret = ReturnCode.SUCCESS;

            m_logger.Log(LogLevel.INFORMATION, "Installing Infs");
            foreach (string inf in infs)
            {
                m_logger.Log(LogLevel.INFORMATION, "Installing " + inf);

                string installResult;
                int retVal = InstallINF(inf, out installResult);
                // The exit code is compared with the integer values of ReturnCode. Both
                // reboot-type codes are folded into REBOOT_REQUIRED, and the loop goes on.
                if (retVal == (int)ReturnCode.MARKED_FOR_DELETION || retVal == (int)ReturnCode.REBOOT_REQUIRED)
                {
                    ret = ReturnCode.REBOOT_REQUIRED;
                }
                else if (retVal != (int)ReturnCode.SUCCESS &&
                         retVal != 259) // ERROR_NO_MORE_ITEMS - INF already installed
                {
                    m_logger.Log(LogLevel.ERROR, "Failed to install INF, error code: " + retVal);
                    return ReturnCode.ERROR;
                }

                string publishedName;
                // Code 259 also reaches this point, so its output is searched too. Failing to find
                // a published name is only logged, and that INF then goes unrecorded in the cache.
                ReturnCode publishInfNameRes = GetPublishedName(installResult, out publishedName);
                if (publishInfNameRes != ReturnCode.SUCCESS)
                {
                    m_logger.Log(LogLevel.ERROR, "Failed to get INF's published name, error code: " + publishInfNameRes);
                }

                if (!String.IsNullOrEmpty(publishedName))
                {
                    m_logger.Log(LogLevel.VERBOSE, "publishedName = " + publishedName);

                    // A cache write failure aborts the whole batch, even though pnputil has
                    // already installed this INF.
                    ReturnCode addInfRes = AddInfToInfCacheFile(inf, publishedName);
                    if (addInfRes != ReturnCode.SUCCESS)
                    {
                        m_logger.Log(LogLevel.ERROR, "Failed to get add INF to INF cache file, error code: " + addInfRes);
                        return ReturnCode.ERROR;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Answers whether the source INF may be uninstalled, and with which published name. It
        /// stays false when the cache file is missing, when no record's Name equals the path
        /// exactly, when the published file is gone, or when the MD5 hashes differ. Only the first
        /// record with a matching Name is examined. A thrown error, such as when the source INF
        /// cannot be hashed, gives ERROR.
        /// </summary>
        private ReturnCode ContinueUninstallCheck(string inf, out bool continueUninstall, out string publishedName)
        {
            m_logger.Log(LogLevel.VERBOSE, "ContinueUninstallCheck(" + inf + ", out, out)");

            continueUninstall = false;
            publishedName = String.Empty;
            try
            {
                // The source INF is hashed before the cache is opened, so a missing source INF
                // ends in ERROR even when the cache file does not exist.
                string infMd5 = m_fileSystem.CalculateMD5(inf);

                m_logger.Log(LogLevel.VERBOSE, "infMd5 = " + infMd5);

                if (m_fileSystem.FileExists(m_infCachePath))
                {
                    InstalledInfsSettings installedInfsSettings = new InstalledInfsSettings(m_infCachePath, m_xmlDocumentWrapperProvider.GetXmlDocumentWrapper());

                    foreach (InstalledInf installedInf in installedInfsSettings.InstalledInfs)
                    {
                        if (installedInf.Name == inf)
                        {
                            m_logger.Log(LogLevel.VERBOSE, "PublishedName = " + installedInf.PublishedName);

                            // The published file is looked up in the folder from
                            // InstalledInfsDefs, not in WINDOWS_INF_DIR.
                            string windowsPublshedInf = Path.Combine(InstalledInfsDefs.WINDOWS_INFS_DIR, installedInf.PublishedName);
                            if (!m_fileSystem.FileExists(windowsPublshedInf))
                            {
                                break;
                            }

                            string publishedNameMd5 = m_fileSystem.CalculateMD5(windowsPublshedInf);

                            m_logger.Log(LogLevel.VERBOSE, "publishedNameMd5 = " + publishedNameMd5);

                            // The original INF and the published INF have the same MD5, it means that the file wasn't updated by another package
                            if (infMd5 != publishedNameMd5)
                            {
                                break;
                            }

                            // No one overrode the INF, we can uninstall it!
                            publishedName = installedInf.PublishedName;
                            continueUninstall = true;

                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Log(LogLevel.ERROR, e);
                return ReturnCode.ERROR;
            }

            return ReturnCode.SUCCESS;
        }

        /// <summary>
        /// An INF whose check returns ERROR, or returns false, is skipped without failing the
        /// batch. Exit codes are handled as in InstallInfs: reboot codes give REBOOT_REQUIRED and
        /// the loop continues, and any other non-success code except 259 stops it.
        /// </summary>
        public ReturnCode UninstallInfs(List<string> infs)
        {
            ReturnCode ret = ReturnCode.SUCCESS;

            // Uninstall INFs only if nobody else
            // have changed the content of the INF files
            m_logger.Log(LogLevel.INFORMATION, "Uninstalling Infs if needed");
            foreach (string inf in infs)
            {
                string publishedName;
                bool continueUninstall;

                ReturnCode continueUninstallCheckRes = ContinueUninstallCheck(inf, out continueUninstall, out publishedName);

                if (continueUninstallCheckRes == ReturnCode.SUCCESS && continueUninstall)
                {
                    m_logger.Log(LogLevel.INFORMATION, "Uninstalling " + publishedName);

                    string uninstallResult;
                    // The published name from the cache is what gets deleted, not the source path.
                    int retVal = UninstallINF(publishedName, out uninstallResult);
                    if (retVal == (int)ReturnCode.MARKED_FOR_DELETION || retVal == (int)ReturnCode.REBOOT_REQUIRED)
                    {
                        ret = ReturnCode.REBOOT_REQUIRED;
                    }
                    else if (retVal != (int)ReturnCode.SUCCESS &&
                             retVal != 259) // ERROR_NO_MORE_ITEMS - INF already installed
                    {
                        m_logger.Log(LogLevel.ERROR, "Failed to uninstall INF, error code: " + retVal);
                        return ReturnCode.ERROR;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Names are collected in a first pass and deleted only afterwards, so the folder scan
        /// finishes before pnputil removes any file.
        /// </summary>
        public ReturnCode UninstallRelatedInfs(List<string> catPatterns)
        {
            ReturnCode ret = ReturnCode.SUCCESS;
            List<string> infNames = new List<string>();

            try
            {
                // Add all INFs that uses these catalog files into the list
                string[] allInfs = m_fileSystem.GetFilesFromDirectory(WINDOWS_INF_DIR, PnPInstallerDefs.PUBLISHED_NAME_WILDCARD, SearchOption.TopDirectoryOnly);
                foreach (var inf in allInfs)
                {
                    string catalogFile = m_fileSystem.GetCatalogFileFromINF(inf);

                    if (!String.IsNullOrEmpty(catalogFile))
                    {
                        // An INF is selected when at least one pattern matches its catalog file
                        // name; a regex is built for each pattern on each INF. INFs without a
                        // catalog file entry are skipped.
                        int matchCount = catPatterns
                            .Where(x => new Regex(StringUtils.WildCardToRegex(x)).IsMatch(catalogFile))
                            .Count();

                        if (matchCount > 0)
                        {
                            // Only the file name is kept, because pnputil identifies published
                            // INFs by name.
                            infNames.Add(Path.GetFileName(inf));
                        }
                    }
                } // END FOREACH

                // Do it!
                foreach (string infName in infNames)
                {
                    string uninstallResult;
                    // A failure after some deletions returns ERROR; the INFs already removed stay
                    // removed.
                    int retVal = UninstallINF(infName, out uninstallResult);
                    if (retVal == (int)ReturnCode.MARKED_FOR_DELETION || retVal == (int)ReturnCode.REBOOT_REQUIRED)
                    {
                        ret = ReturnCode.REBOOT_REQUIRED;
                    }
                    else if (retVal != (int)ReturnCode.SUCCESS &&
                             retVal != 259) // ERROR_NO_MORE_ITEMS - INF already installed
                    {
                        m_logger.Log(LogLevel.ERROR, "Failed to uninstall INF, error code: " + retVal);
                        return ReturnCode.ERROR;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the scan or the deletions are logged and turned into ERROR.
                m_logger.Log(LogLevel.ERROR, e);
                ret = ReturnCode.ERROR;
            }

            return ret;
        }
    }
}
