/*
 * Runs the built setup apphost as a child process twice: once as a copy with an engine and
 * metadata appended, and once bare. The packed copy must exit with 0, print its version and arch,
 * and write the engine to the path given as its argument. The bare one must exit with 1 and report
 * damage on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using Xunit;

namespace V2pnSetup.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Runs the Unix apphost that the build copies here, so it does not run on Windows.
        /// </summary>
        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void PackedExecutableWritesItsEngineAndBareOneIsRefused()
        {
            string setup = Path.Combine(AppContext.BaseDirectory, "V2pnSetup");
            string packed = Path.Combine(AppContext.BaseDirectory, "V2pnSetup-packed");
            byte[] engine = Packed.Bytes(5000);
            // The apphost bytes serve as the prefix, so the copy runs as the same program with a
            // payload after it.
            Packed.Write(packed, File.ReadAllBytes(setup), engine,
                "version=1.2.3\narch=arm64\nsha256=" + Packed.Sha256(engine));
            // Copies the execute bits, which the new file needs before Process.Start can run it.
            File.SetUnixFileMode(packed, File.GetUnixFileMode(setup));
            string target = Path.GetTempFileName();

            string output, error;
            // The test expects a uk_UA locale to select the Russian strings.
            Assert.Equal(0, Run(packed, target, "uk_UA.UTF-8", out output, out error));
            Assert.Contains("Установка V2pn 1.2.3 arm64", output);
            Assert.Equal(engine, File.ReadAllBytes(target));

            Assert.Equal(1, Run(setup, target, "en_US.UTF-8", out output, out error));
            Assert.Contains("The installer file is damaged. Download it again.", error);
        }

        private static int Run(string exe, string target, string lang, out string output, out string error)
        {
            var start = new ProcessStartInfo(exe, target)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // LC_ALL and LC_MESSAGES take precedence over LANG, so both are removed to let lang
            // decide the language.
            start.Environment.Remove("LC_ALL");
            start.Environment.Remove("LC_MESSAGES");
            start.Environment["LANG"] = lang;
            using (Process process = Process.Start(start))
            {
                error = process.StandardError.ReadToEnd();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
