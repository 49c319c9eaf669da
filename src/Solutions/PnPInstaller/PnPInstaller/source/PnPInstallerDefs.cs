/*
 * Keeps the fixed strings for the command line: the program name and usage text, and for each
 * option an ID, a switch spec and a help text. Each of the twelve options has one constant in
 * every group under a shared stem, so CMD_X_ID, CMD_X_PARAMS and CMD_X_DESC describe the same
 * option. ReturnCode then gives the numeric results the program works with.
 */
namespace PnPInstaller
{
    public static class PnPInstallerDefs
    {
        public const string PROGRAM_NAME = "PnPInstaller";
        /// <summary>
        /// The embedded \n splits the text into a one-line summary followed by a usage line.
        /// </summary>
        public const string PROGRAM_DESC = "This program is a wrapper for pnputil, it can install, uninstall or repair an INF installation.\nPnPInstaller {-i | -u | -r} -f Files -l LogPath [-h]";

        //Command IDs
        public const string CMD_INSTALL_ID = "install";
        public const string CMD_REPAIR_ID = "repair";
        public const string CMD_UNINSTALL_ID = "uninstall";
        public const string CMD_CLEAN_UNINSTALL_ID = "cleanuninstall";
        public const string CMD_CAT_PATTERNS_ID = "catpatterns";
        public const string CMD_FILES_ID = "files";
        /// <summary>
        /// The ID is camel-cased while its switch spec is lowercase (logPath, logpath), so the two
        /// strings differ under a case-sensitive comparison; infCachePath and packageId follow the
        /// same pattern.
        /// </summary>
        public const string CMD_LOG_PATH_ID = "logPath";
        public const string CMD_INF_CACHE_PATH_ID = "infCachePath";
        public const string CMD_PACKAGE_ID_ID = "packageId";
        public const string CMD_DRY_MODE_ID = "drymode";
        public const string CMD_IGNORE_REBOOT_ID = "ignorereboot";
        public const string CMD_HELP_ID = "help";

        //Command Parameters
        public const string CMD_INSTALL_PARAMS = "i|install";
        /// <summary>
        /// Each spec lists alternative switch names separated by '|', with the short form first;
        /// the ignorereboot spec has a single name and so no short form.
        /// </summary>
        public const string CMD_REPAIR_PARAMS = "r|repair";
        public const string CMD_UNINSTALL_PARAMS = "u|uninstall";
        public const string CMD_CLEAN_UNINSTALL_PARAMS = "cu|cleanuninstall";
        public const string CMD_CAT_PATTERNS_PARAMS = "cat|catpatterns";
        public const string CMD_FILES_PARAMS = "f|files";
        public const string CMD_LOG_PATH_PARAMS = "l|logpath";
        public const string CMD_INF_CACHE_PATH_PARAMS = "ic|infcachepath";
        public const string CMD_PACKAGE_ID_PARAMS = "pi|packageid";
        public const string CMD_DRY_MODE_PARAMS = "dry|drymode";
        public const string CMD_IGNORE_REBOOT_PARAMS = "ignorereboot";
        public const string CMD_HELP_PARAMS = "h|help";

        //Command Description
        public const string CMD_INSTALL_DESC = "Install INF";
        public const string CMD_REPAIR_DESC = "Repair INF";
        public const string CMD_UNINSTALL_DESC = "Uninstall INF";
        public const string CMD_CLEAN_UNINSTALL_DESC = "Uninstall all related INFs";
        public const string CMD_CAT_PATTERNS_DESC = "Catalog patterns for clean uninstall";
        public const string CMD_FILES_DESC = "INF files / Directories that contain INFs / ZIPs that contain INFs";
        public const string CMD_LOG_PATH_DESC = "Path to log file";
        public const string CMD_INF_CACHE_PATH_DESC = "INF cache file path";
        public const string CMD_PACKAGE_ID_DESC = "Package ID";
        public const string CMD_DRY_MODE_DESC = "Don't install/uninstall INFs";
        public const string CMD_IGNORE_REBOOT_DESC = "Don't return reboot request if needed";
        public const string CMD_HELP_DESC = "Show this help message";

        /// <summary>
        /// File-name wildcard for the names pnputil gives INFs it adds to the driver store, such as
        /// oem12.inf.
        /// </summary>
        public const string PUBLISHED_NAME_WILDCARD = "oem*.inf";
    }
    /// <summary>
    /// In decimal the hex members are 259, 1072, 1641 and 3010.
    /// </summary>
    public enum ReturnCode
    {
        SUCCESS = 0,
        ERROR = 1,
        PNPUTIL_STILL_RUNNING = 0x103,
        MARKED_FOR_DELETION = 0x430,
        REBOOT_INITIATED = 0x669,
        REBOOT_REQUIRED = 0xBC2
    }
}
