/*
 * Runs the built program as a separate mono process, each run with its own data folder, and reads
 * what it writes to the --test-out file. Run adds --exit-after 1 so every run ends by itself, and
 * it requires exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace OvpnKlient.Tests
{
    /// The program as a user starts it: mono OvpnKlient.exe with options, in a data folder of its own.
    public class ScriptTests
    {
        static string Run(string data, params string[] args)
        {
            var o = Path.Combine(App.Temp(), "out.txt");
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(App.Root, "src", "bin", "Debug", "net48", "OvpnKlient.exe") + "\" "
                                           + string.Join(" ", args) + " --test-out \"" + o + "\" --exit-after 1") { UseShellExecute = false };
            // Mono takes the application data folder from XDG_CONFIG_HOME, so each test's data
            // stays apart.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = data;
            // ProgramW6432 points at the stub folder, where the program then looks for OpenVPN.
            psi.EnvironmentVariables["ProgramW6432"] = App.Stubs;
            using (var p = Process.Start(psi))
            {
                // A run that hangs past 150000 ms is killed and failed, so one stuck process
                // cannot stall the suite.
                if (!p.WaitForExit(150000)) { p.Kill(); Assert.Fail("the program did not exit"); }
                Assert.Equal(0, p.ExitCode);
            }
            return File.ReadAllText(o);
        }

        [Fact]
        public void ScriptedRun_ImportsConnectsTakesPicturesAndExits()
        {
            using (var s = new Server())
            {
                var dir = App.Temp();
                var file = Path.Combine(dir, "Home.ovpn");
                File.WriteAllText(file, App.Cfg("localhost"));
                string shot = Path.Combine(dir, "main.png"), shot2 = Path.Combine(dir, "settings.png");
                var res = Run(App.Temp(), "--lang", "tm", "--import-file", file, "--import-sub", s.Serve("/s", App.Cfg("127.0.0.1")),
                              "--connect", "--shot", shot, "--shot-settings", shot2);
                // The reported counts are 1 after the file import and 2 after the subscription
                // import.
                Assert.Contains("import-file: 1 profiles", res);
                Assert.Contains("import-sub: OK profiles=2", res);
                Assert.Contains("CONNECT_OK", res);
                Assert.Contains("after stop: Off", res);
                // Both screenshots must be files that are not empty.
                Assert.True(new FileInfo(shot).Length > 0 && new FileInfo(shot2).Length > 0);
            }
        }

        [Fact]
        public void Restart_KeepsTheProfileTheLastChoiceAndTheLanguage()
        {
            var data = App.Temp();
            var file = Path.Combine(App.Temp(), "Kept.ovpn");
            File.WriteAllText(file, App.Cfg("localhost"));
            // The first run saves the language and the imported profile in data, and the second
            // run reuses that folder.
            Assert.Contains("import-file: 1 profiles", Run(data, "--lang", "ru", "--import-file", file));
            // No --lang now: without the saved language the first-start dialog would hold the run.
            var res = Run(data, "--connect");
            Assert.Contains("CONNECT_OK", res);
        }
    }
}
