/*
 * Runs the launcher through the dotnet host with a Python -c script and checks that the script's
 * arguments and its exit code come back unchanged. The script joins every argument after the
 * script text with '|' into a UTF-8 file and exits with 7, so both asserts compare against values
 * chosen here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SuperExt4Reader.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherRunsPythonWithArgumentsAndReturnsItsExitCode()
        {
            // Single throws if the LauncherPath metadata entry is missing or appears twice.
            string launcher = typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "LauncherPath").Value;
            string output = Path.Combine(TestImages.NewDir(), "args.txt");
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardError = true };
            // Non-ASCII arguments, one beyond the BMP (a UTF-16 surrogate pair), cross both stand-ins intact.
            foreach (var a in new[] { launcher, "-c", "import sys; open(sys.argv[1], 'w', encoding='utf-8').write('|'.join(sys.argv[1:])); sys.exit(7)",
                output, "héllo-✓", "x😀y" })
            {
                psi.ArgumentList.Add(a);
            }
            using var p = Process.Start(psi);
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 7, "exit code " + p.ExitCode + ": " + err);
            Assert.Equal(output + "|héllo-✓|x😀y", File.ReadAllText(output));
        }
    }
}
