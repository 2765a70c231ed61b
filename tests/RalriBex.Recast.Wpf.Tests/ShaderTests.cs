/*
 * Finds the repository root by walking up from the test output folder to RalriBex.Recast.sln. Then
 * it collects every string literal ending in .fx from the app's C# sources. Each shader must exist
 * and must compile with glslangValidator. The tool must be on PATH, and /dev/null must exist.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    public class ShaderTests
    {
        /// <summary>
        /// Every shader path named in the app's code is a file that glslangValidator's HLSL front
        /// end compiles as a compute shader with entry point CS.
        /// </summary>
        [Fact]
        public void EveryShaderTheCodeNamesCompiles()
        {
            var root = FindRepositoryRoot();
            var source = Path.Combine(root, "RalriBex.Recast.Wpf", "src");
            // The pattern matches quoted strings that end in .fx, with an optional @ for verbatim
            // literals, and group 1 holds the path. A regular literal in the source spells each
            // backslash as two, so both spellings are turned into '/': a\\b.fx and a\b.fx both
            // become a/b.fx, and Distinct then keeps a single copy.
            var paths = Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "@?\"([^\"]+\\.fx)\"").Select(m => m.Groups[1].Value))
                .Select(path => path.Replace("\\\\", "/").Replace('\\', '/'))
                .Distinct()
                .ToList();

            // Requires at least 30 paths, so a pattern that matches nothing cannot pass with no
            // shaders checked. The failure message lists the paths found.
            Assert.True(paths.Count >= 30, string.Join(", ", paths));
            foreach (var path in paths)
            {
                var file = Path.Combine(source, path);
                Assert.True(File.Exists(file), $"missing shader {path}");
                var (exitCode, output) = Compile(file);
                Assert.True(exitCode == 0, $"{path}: {output}");
            }
        }

        private static (int ExitCode, string Output) Compile(string file)
        {
            // -D reads the file as HLSL, -V compiles it to SPIR-V, -S comp sets the compute stage
            // and -e CS names the entry point. The output goes to /dev/null.
            var start = new ProcessStartInfo("glslangValidator", $"-D -V -S comp -e CS -o /dev/null \"{file}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(start);
            // Standard output is read to its end before standard error.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(System.AppContext.BaseDirectory);
            // If no folder above holds the solution file, Parent becomes null and the next check
            // throws NullReferenceException.
            while (!File.Exists(Path.Combine(directory.FullName, "RalriBex.Recast.sln")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }
    }
}
