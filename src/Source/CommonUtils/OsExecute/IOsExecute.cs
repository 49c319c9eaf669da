/*
 * Contract for running a program and returning its exit code together with its captured output.
 */
namespace CommonUtils.OsExecute
{
    public interface IOsExecute
    {
        int Run(string fileName, string arguments, bool hideWindow, out string output, int timeoutMs);
    }
}
