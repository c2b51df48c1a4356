/*
 * Tests OzMain.ReplaceOldFilesWithNewOnes on files the test creates itself. ProgramW6432 is
 * pointed at a temp root so that OzFileManager.InstallDir resolves inside it. Each line of
 * install.txt names a quoted source and a quoted target. The first call must move the first file
 * and keep only the line whose target folder does not exist yet. A second call, made after that
 * folder is created, must finish the move and remove the install folder.
 */
using System;
using System.IO;
using Ozeki;
using Xunit;

namespace VelveFen.Tests
{
    public class PendingInstallTests
    {
        [Fact]
        public void InstallTxtMovesEachTempFileAndKeepsTheLinesThatFail()
        {
            string root = Path.Combine(Path.GetTempPath(), "velvefen." + Path.GetRandomFileName());
            string saved = Environment.GetEnvironmentVariable("ProgramW6432");
            // This environment variable belongs to the whole process, so the finally block below
            // restores the saved value.
            Environment.SetEnvironmentVariable("ProgramW6432", root);
            try
            {
                string install = OzFileManager.InstallDir();
                Directory.CreateDirectory(install);
                File.WriteAllText(Path.Combine(install, "app.new"), "new");
                File.WriteAllText(Path.Combine(install, "lib.new"), "lib");
                File.WriteAllText(Path.Combine(root, "app.exe"), "old");
                string later = Path.Combine(root, "later");
                // The folder "later" is not created yet, so this line is the one expected to fail
                // on the first call.
                string failing = "\"" + Path.Combine(install, "lib.new") + "\" \"" + Path.Combine(later, "lib.dll") + "\"";
                string installTxt = Path.Combine(install, "install.txt");
                File.WriteAllLines(installTxt, new[] { "\"" + Path.Combine(install, "app.new") + "\" \"" + Path.Combine(root, "app.exe") + "\"", failing });

                OzMain.ReplaceOldFilesWithNewOnes();

                Assert.Equal("new", File.ReadAllText(Path.Combine(root, "app.exe")));
                // After the first call, install.txt must hold exactly the failing line and nothing
                // else.
                Assert.Equal(new[] { failing }, File.ReadAllLines(installTxt));

                Directory.CreateDirectory(later);
                OzMain.ReplaceOldFilesWithNewOnes();

                Assert.Equal("lib", File.ReadAllText(Path.Combine(later, "lib.dll")));
                // Once every line has succeeded, the whole install folder is expected to be gone.
                Assert.False(Directory.Exists(install));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramW6432", saved);
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
