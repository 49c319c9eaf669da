/*
 * Declares the install actions and the contract a driver installer exposes: configure it once from
 * parsed command-line switches, then run the chosen action, or install or uninstall INF files
 * directly.
 */
using CommonUtils.OsCommandLine;
using System.Collections.Generic;

namespace PnPInstaller
{
    public enum InstallAction
    {
        UNKNOWN = -1,
        INSTALL = 0,
        UNINSTALL = 1,
        CLEAN_UNINSTALL = 2,
        REPAIR = 3
    }

    public interface IPnPInstaller
    {
        ReturnCode Init(ICommandLineParser cmdParser);

        ReturnCode Run(bool sleep = true);

        int InstallINF(string inf, out string result);

        int UninstallINF(string inf, out string result);

        ReturnCode InstallInfs(List<string> infs);

        ReturnCode UninstallInfs(List<string> infs);
    }
}
