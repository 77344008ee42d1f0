using System.Diagnostics;
using System.IO;
using QuickMute.Installer.Shared;
using Xunit;

namespace QuickMute.Installer.Tests;

public class InstallerCommonTests
{
    [Fact]
    public void CloseRunningInstancesEndsProcessesNamedQuickMute()
    {
        // A copy of sleep under the app's name stands for a running QuickMute.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string exe = Path.Combine(dir, "QuickMute");
        File.Copy("/bin/sleep", exe);
        using var running = Process.Start(exe, "60");

        InstallerCommon.CloseRunningInstances();

        Assert.True(running.WaitForExit(5000));
        Directory.Delete(dir, true);
    }
}
