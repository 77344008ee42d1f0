/*
 * Opens the installer assembly's embedded payload.zip as a zip archive and checks that
 * QuickMute.exe sits at the archive's root.
 */
using System.IO.Compression;
using QuickMute.Installer.Shared;
using Xunit;

namespace QuickMute.Installer.Tests;

public class PayloadTests
{
    [Fact]
    public void InstallerEmbedsPayloadWithAppAtItsRoot()
    {
        // The name that App.PerformInstallation asks for first.
        using var payload = typeof(InstallerCommon).Assembly.GetManifestResourceStream("payload.zip");
        Assert.NotNull(payload);

        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        // FullName must match exactly, so an entry nested in a folder, such as
        // "bin/QuickMute.exe", fails.
        Assert.Contains(archive.Entries, entry => entry.FullName == "QuickMute.exe");
    }
}
