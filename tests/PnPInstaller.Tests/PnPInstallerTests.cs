/*
 * End-to-end tests that drive the installer along the same parse-then-run path as the program's
 * entry point. They check return codes, the log file, the files left in the scratch INF store and
 * the entries in the XML cache. The constructor gives each test its own temporary root, and
 * Dispose restores the shared Logger, the current directory and SystemRoot before deleting that
 * root. The assertions expect the stub to publish each INF into the store as oemN.inf, numbered
 * from 1. The reboot tests replace the stub with a fake IOsExecute.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using Xunit;

namespace PnPInstaller.Tests
{
    // Runs the program as Main joins it, in a scratch SystemRoot that is also the current directory, with
    // System32/pnputil.exe copied from stubs/. The tests of this one class never run in parallel.
    public class PnPInstallerTests : IDisposable
    {
        /// <summary>
        /// Restored in Dispose, because SetCurrentDirectory changes the directory for the whole
        /// process.
        /// </summary>
        private readonly string m_previousDirectory;
        private readonly string m_root;
        /// <summary>
        /// The store folder where published INFs are expected. It may not exist until something is
        /// published, and Store handles that case.
        /// </summary>
        private readonly string m_storePath;
        private readonly string m_cachePath;
        private readonly string m_logPath;

        public PnPInstallerTests()
        {
            m_root = Directory.CreateTempSubdirectory("PnPInstallerTests").FullName;
            m_storePath = Path.Combine(m_root, "INF");
            m_cachePath = Path.Combine(m_root, "cache.xml");
            m_logPath = Path.Combine(m_root, "log.txt");

            string repository = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until it finds stubs/pnputil.exe. If no
            // ancestor has the stub, the walk ends in an exception after passing the root.
            while (!File.Exists(Path.Combine(repository, "stubs", "pnputil.exe")))
            {
                // TrimEnd removes a trailing separator first, because GetDirectoryName("x/y/")
                // returns "x/y" and the loop would otherwise never climb.
                repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar));
            }
            Directory.CreateDirectory(Path.Combine(m_root, "System32"));
            File.Copy(Path.Combine(repository, "stubs", "pnputil.exe"), Path.Combine(m_root, "System32", "pnputil.exe"));
            // Every test starts with an empty cache, so published names and cache contents depend
            // only on that test's own runs.
            File.WriteAllText(m_cachePath, "<Infs />");

            m_previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(m_root);
            Environment.SetEnvironmentVariable("SystemRoot", m_root);
        }

        public void Dispose()
        {
            // Logger is a process-wide singleton, so clearing the path stops later tests from
            // writing into this test's deleted folder.
            Logger.Instance.LogFilePath = null;
            Environment.SetEnvironmentVariable("SystemRoot", null);
            Directory.SetCurrentDirectory(m_previousDirectory);
            // The current directory was moved away first, because Windows refuses to delete a
            // folder that is a process's current directory.
            Directory.Delete(m_root, true);
        }

        /// <summary>
        /// Mirrors the entry point: it parses first and stops on failure, and only then runs the
        /// installer with the real file system and XML helpers and the given executor.
        /// </summary>
        private ReturnCode Run(IOsExecute osExecute, params string[] args)
        {
            ICommandLineParser cmdParser = new CommandLineParser();
            ReturnCode parseRes = PnPInstallerProgram.ParseCMD(args, Logger.Instance, ref cmdParser);
            if (parseRes != ReturnCode.SUCCESS)
            {
                return parseRes;
            }

            // Set here rather than from the parsed -l value, so every run logs into this test's
            // scratch file; InitFailsAndLogsWhy reads that file.
            Logger.Instance.LogFilePath = m_logPath;
            PnPInstaller pnpInstaller = new PnPInstaller(Logger.Instance, new FileSystem(new DirectoryInfoWrapper()), new XmlDocumentWrapperProvider(), osExecute);
            return PnPInstallerProgram.RunPnPInstaller(pnpInstaller, cmdParser, Logger.Instance);
        }

        private ReturnCode Run(params string[] args)
        {
            return Run(new OsExecute(), args);
        }

        /// <summary>
        /// Builds the usual argument list for an action, with extra flags last. For example,
        /// ActionArgs("-u", "a.inf", "-dry") gives -u -f a.inf -l &lt;log&gt; -ic &lt;cache&gt; -pi
        /// package -dry.
        /// </summary>
        private string[] ActionArgs(string action, string files, params string[] more)
        {
            return new[] { action, "-f", files, "-l", m_logPath, "-ic", m_cachePath, "-pi", "package" }.Concat(more).ToArray();
        }

        private ReturnCode RunAction(string action, string files, params string[] more)
        {
            return Run(ActionArgs(action, files, more));
        }

        /// <summary>
        /// Writes a minimal INF whose [Version] section holds the given catalog line, creating any
        /// parent folders, and returns the full path for use in -f lists.
        /// </summary>
        private string WriteInf(string path, string catalogLine)
        {
            string fullPath = Path.Combine(m_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, "[Version]\nSignature=\"$Windows NT$\"\n" + catalogLine + "\n");
            return fullPath;
        }

        /// <summary>
        /// Returns the store's file names in sorted order, or none when the folder was never
        /// created, so tests can compare exact arrays.
        /// </summary>
        private string[] Store()
        {
            return Directory.Exists(m_storePath) ? Directory.GetFiles(m_storePath).Select(Path.GetFileName).OrderBy(name => name).ToArray() : new string[0];
        }

        private string[] CachedInfs()
        {
            // Returns each cache entry as "Name -> PublishedName" in document order. A missing
            // child casts to null and is concatenated as empty text.
            return XDocument.Load(m_cachePath).Root.Elements("Inf").Select(inf => (string)inf.Element("Name") + " -> " + (string)inf.Element("PublishedName")).ToArray();
        }

        /// <summary>
        /// Fake executor that never starts a process. It reports the published name oem7.inf and
        /// exit code 3010, so the reboot path can be tested without the stub.
        /// </summary>
        private class RebootRequiredExecute : IOsExecute
        {
            public int Run(string fileName, string arguments, bool hideWindow, out string output, int timeoutMs)
            {
                output = "Published Name: oem7.inf";
                return 3010;
            }
        }

        [Fact]
        public void HelpPrintsEveryOption()
        {
            // Captures Console.Out because Help writes there, and the finally block restores it
            // even when the assertion fails.
            StringWriter console = new StringWriter();
            TextWriter previousConsole = Console.Out;
            Console.SetOut(console);
            try
            {
                Assert.Equal(ReturnCode.SUCCESS, Run("-h", "-l", m_logPath));
            }
            finally
            {
                Console.SetOut(previousConsole);
            }

            // Entries ending in "=" are value options as Mono.Options lists them; the others are
            // switches.
            foreach (string option in new[] { "--install", "--repair", "--uninstall", "--cleanuninstall", "--catpatterns=", "--files=", "--logpath=",
                                              "--infcachepath=", "--packageid=", "--drymode", "--ignorereboot", "--help", "Show this help message" })
            {
                Assert.Contains(option, console.ToString());
            }
        }

        [Theory]
        [InlineData("-l")]
        [InlineData("-l", "log.txt", "stray")]
        public void ParseFailsOnMissingValueOrUnknownArgument(params string[] args)
        {
            // A lone -l lacks its value and fails inside the OptionSet, while "-l log.txt stray"
            // leaves "stray" unconsumed. Both cases map to the program's ERROR.
            Assert.Equal(ReturnCode.ERROR, Run(args));
        }

        [Fact]
        public void ParserRefusesAnIdThatWasNeverAdded()
        {
            ICommandLineParser cmdParser = new CommandLineParser();
            // "-i" parses on its own. Asking for a value id as a switch, or a switch id as a
            // value, must fail, because each lookup searches only its own kind's dictionary.
            Assert.Equal(ReturnCode.SUCCESS, PnPInstallerProgram.ParseCMD(new[] { "-i" }, Logger.Instance, ref cmdParser));

            bool isSet;
            Assert.NotEqual(CommandLineParserReturnCode.SUCCESS, cmdParser.IsSwitchSet("files", out isSet));
            Assert.NotEqual(CommandLineParserReturnCode.SUCCESS, cmdParser.IsValueSet("install", out isSet));
        }

        /// <summary>
        /// Each case pairs arguments with the text the run must log. missing.inf is never created,
        /// and the last two cases leave out -ic or -cat to reach the unset-value checks.
        /// </summary>
        [Theory]
        [InlineData("Need install/repair/uninstall argument", "-l", "log.txt")]
        [InlineData("File doesn't exist: missing.inf", "-i", "-f", "missing.inf", "-l", "log.txt", "-ic", "cache.xml", "-pi", "package")]
        [InlineData("The value \"infCachePath\" is not set", "-i", "-f", "missing.inf", "-l", "log.txt", "-pi", "package")]
        [InlineData("The value \"catpatterns\" is not set", "-cu", "-l", "log.txt", "-pi", "package")]
        public void InitFailsAndLogsWhy(string logged, params string[] args)
        {
            Assert.Equal(ReturnCode.ERROR, Run(args));
            Assert.Contains(logged, File.ReadAllText(m_logPath));
        }

        [Theory]
        [InlineData("-i")]
        [InlineData("-r")]
        public void InstallPublishesInfsAndFoldersIntoStoreAndCache(string action)
        {
            // One INF is passed directly and one sits two folders below the passed folder, so the
            // folder's subfolders must be searched too.
            string inf = WriteInf("a.inf", "CatalogFile=a.cat");
            string folderInf = WriteInf(Path.Combine("drivers", "x64", "b.inf"), "CatalogFile=b.cat");

            Assert.Equal(ReturnCode.SUCCESS, RunAction(action, inf + "," + Path.Combine(m_root, "drivers")));

            // Published names follow the -f order: the direct INF is oem1 and the folder's INF is
            // oem2. oem2 must hold the folder INF's exact text.
            Assert.Equal(new[] { "oem1.inf", "oem2.inf" }, Store());
            Assert.Equal(File.ReadAllText(folderInf), File.ReadAllText(Path.Combine(m_storePath, "oem2.inf")));
            Assert.Equal(new[] { inf + " -> oem1.inf", folderInf + " -> oem2.inf" }, CachedInfs());
        }

        [Fact]
        public void DryModeChangesNeitherStoreNorCache()
        {
            // With -dry the run still returns SUCCESS, but it neither publishes nor records the
            // INF.
            Assert.Equal(ReturnCode.SUCCESS, RunAction("-i", WriteInf("a.inf", "CatalogFile=a.cat"), "-dry"));

            Assert.Empty(Store());
            Assert.Empty(CachedInfs());
        }

        [Theory]
        [InlineData(ReturnCode.REBOOT_REQUIRED)]
        [InlineData(ReturnCode.SUCCESS, "-ignorereboot")]
        public void ExitCode3010AsksForRebootUnlessIgnored(ReturnCode expected, params string[] more)
        {
            // Exit code 3010 from the executor becomes REBOOT_REQUIRED, or SUCCESS with
            // -ignorereboot. In both cases the published name taken from the output is still
            // cached.
            Assert.Equal(expected, Run(new RebootRequiredExecute(), ActionArgs("-i", WriteInf("a.inf", "CatalogFile=a.cat"), more)));
            Assert.Equal(new[] { Path.Combine(m_root, "a.inf") + " -> oem7.inf" }, CachedInfs());
        }

        [Fact]
        public void UninstallRemovesInstalledInfs()
        {
            string infs = WriteInf("a.inf", "CatalogFile=a.cat") + "," + WriteInf("b.inf", "CatalogFile=b.cat");
            Assert.Equal(ReturnCode.SUCCESS, RunAction("-i", infs));

            // Uninstalling the same list removes both oem files that the install created.
            Assert.Equal(ReturnCode.SUCCESS, RunAction("-u", infs));

            Assert.Empty(Store());
        }

        [Fact]
        public void UninstallKeepsOverriddenInfsAndSkipsUncachedOnes()
        {
            string infs = WriteInf("a.inf", "CatalogFile=a.cat") + "," + WriteInf("b.inf", "CatalogFile=b.cat");
            Assert.Equal(ReturnCode.SUCCESS, RunAction("-i", infs));
            // Altering oem1.inf makes its content differ from a.inf, so the uninstall keeps it.
            // c.inf was never installed, has no cache entry, and is skipped without failing the
            // run.
            File.AppendAllText(Path.Combine(m_storePath, "oem1.inf"), "; changed by another package\n");

            Assert.Equal(ReturnCode.SUCCESS, RunAction("-u", infs + "," + WriteInf("c.inf", "CatalogFile=c.cat")));

            Assert.Equal(new[] { "oem1.inf" }, Store());
        }

        [Fact]
        public void CleanUninstallRemovesInfsWhoseCatalogMatches()
        {
            // Three catalog spellings: spaces around "=", a lowercase decorated key with a
            // trailing comment, and a plain key. Installed in this order, they become oem1, oem2
            // and oem3.
            string infs = WriteInf("a.inf", "CatalogFile = a.cat") + "," +
                          WriteInf("b.inf", "catalogfile.NTamd64=b.cat ; 64-bit") + "," +
                          WriteInf("c.inf", "CatalogFile=c.cat");
            Assert.Equal(ReturnCode.SUCCESS, RunAction("-i", infs));

            // The patterns a*.cat and b.cat match a.cat and b.cat but not c.cat, so only oem3.inf,
            // the copy of c.inf, remains. This run passes neither -f nor -ic.
            Assert.Equal(ReturnCode.SUCCESS, Run("-cu", "-cat", "a*.cat,b.cat", "-l", m_logPath, "-pi", "package"));

            Assert.Equal(new[] { "oem3.inf" }, Store());
        }
    }
}
