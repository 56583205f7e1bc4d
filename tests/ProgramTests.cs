/*
 * Tests the helper end to end by copying it, plus any requested companion files, into a fresh
 * folder and running it there under mono with HOME pointed at another fresh folder. Each test then
 * checks the exit code and either the folders created under that home or the lines written to
 * launched.log in the app folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace InstallHelper.Tests {
    // Runs the built InstallHelper.exe as an installer does: its own process under mono, from a copy in a fresh folder.
    public class ProgramTests {
        static string NewTempDir() {
            // A new GUID per call gives each test its own folder, so tests never see each other's
            // files or logs.
            string dir = Path.Combine(Path.GetTempPath(), "InstallHelperTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string NewAppDir(params string[] standInNames) {
            string appDir = NewTempDir();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "InstallHelper.exe"), Path.Combine(appDir, "InstallHelper.exe"));
            foreach (var name in standInNames) {
                // Every given name receives a copy of the same installed-program file, so only the
                // name differs between programs.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "installed-program"), Path.Combine(appDir, name));
            }
            return appDir;
        }

        static int RunHelper(string appDir, string home, params string[] args) {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = appDir };
            info.ArgumentList.Add(Path.Combine(appDir, "InstallHelper.exe"));
            foreach (var arg in args) {
                info.ArgumentList.Add(arg);
            }
            // Anything the helper creates under the user's home lands in this throwaway folder,
            // which is where the /NEW tests look for Backup.
            info.Environment["HOME"] = home;
            using (var process = Process.Start(info)) {
                // A 60-second limit turns a hung helper into a failed assertion rather than a
                // stalled test run.
                Assert.True(process.WaitForExit(60000), "the helper did not end");
                return process.ExitCode;
            }
        }

        // Process.Start does not wait for the started program: poll for its log line, a few seconds at most.
        static string[] WaitForLaunchLog(string appDir) {
            string log = Path.Combine(appDir, "launched.log");
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000) {
                // Waiting for a trailing newline avoids reading a log line that is still being
                // written.
                if (File.Exists(log) && File.ReadAllText(log).EndsWith("\n")) {
                    return File.ReadAllLines(log);
                }
                Thread.Sleep(50);
            }
            // On timeout an empty array makes the caller's Assert.Equal fail with a readable
            // difference.
            return new string[0];
        }

        [Theory]
        [InlineData("/NEW_DK", "Key Navigator")]
        [InlineData("/NEW_KM", "KeyMagic pro")]
        public void NewFlagCreatesProductFolderWithBackupInDocuments(string flag, string productDir) {
            string home = NewTempDir();
            Assert.Equal(0, RunHelper(NewAppDir(), home, flag));
            Assert.True(Directory.Exists(Path.Combine(home, productDir, "Backup")));
        }

        [Fact]
        public void OldStartsKeyMagicWithBmpCode() {
            string appDir = NewAppDir("KeyMagic.exe");
            Assert.Equal(0, RunHelper(appDir, NewTempDir(), "/OLD"));
            Assert.Equal(new[] { "KeyMagic.exe /BMP_CODE" }, WaitForLaunchLog(appDir));
        }

        [Fact]
        public void NoFlagStartsFirstProgramFoundInListOrder() {
            string appDir = NewAppDir("KeyNav.exe", "KeyMagPro.exe");
            Assert.Equal(0, RunHelper(appDir, NewTempDir()));
            // Both programs are present but only KeyMagPro.exe is expected, which fixes the
            // helper's search order.
            Assert.Equal(new[] { "KeyMagPro.exe" }, WaitForLaunchLog(appDir));
        }

        [Fact]
        public void NoFlagWithNoProgramBesideEndsQuietly() {
            string appDir = NewAppDir();
            Assert.Equal(0, RunHelper(appDir, NewTempDir()));
            Assert.False(File.Exists(Path.Combine(appDir, "launched.log")));
        }
    }
}
