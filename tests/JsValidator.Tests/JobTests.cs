/*
 * Integration tests that drive Processor end to end. Each test writes JavaScript files into a
 * per-instance temp folder and builds a Processor from a settings string parsed by
 * Config.Deserialize. It captures what the Processor prints to standard output and compares those
 * lines with the expected build messages. The folder is created in the constructor and deleted
 * recursively in Dispose, so each test starts empty. Some tests also touch files beside the test
 * assembly, moving the compiler jar or writing extern files there, and one starts a local python
 * stub server that web requests reach through a proxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JsValidator.Tests
{
    /// <summary>
    /// Runs the real Processor, Reporter and closure compiler on JS files written to a temp folder.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Folder of the assembly that contains Processor; the compiler jar, local externs and the
        /// google download folder are found relative to it.
        /// </summary>
        private static readonly string ExeDir = Path.GetDirectoryName(typeof(Processor).Assembly.Location);
        /// <summary>
        /// A fresh GUID in "N" format (no dashes) gives each test instance its own folder, so runs
        /// don't share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jsv-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Creates any nested folders such as js/sub first, and returns the full path, which tests
        /// use as the prefix of expected messages.
        /// </summary>
        private string Js(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A null javaPath keeps the Processor's own default.
        /// </summary>
        private string[] Run(string settings, string javaPath = null)
        {
            var processor = new Processor(new Reporter(), Config.Deserialize(settings), _dir);
            processor.JavaPath = javaPath ?? processor.JavaPath;
            var output = new StringWriter();
            var console = Console.Out;
            // Console.Out is restored in finally so a throwing Process doesn't leave later tests
            // writing into this buffer.
            Console.SetOut(output);
            try
            {
                processor.Process();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Splitting on both CR and LF with empty entries removed yields one element per
            // message whatever the line ending.
            return output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void CheckReportsEachErrorOnceAndWritesTheOutput()
        {
            var bad = Js("js/sub/bad.js", "function g() { return nope; }\ng();\n");
            Assert.Equal(new[] { bad + "(1,23): error JS0000: variable nope is undeclared" },
                Run("{Inputs: ['js', 'js/sub/bad.js']}"));

            Js("clean.js", "window.alert('hi');\n");
            // OutputFile makes the compiled result land in out.js, checked by the next assertion.
            Assert.Empty(Run("{Inputs: ['clean.js'], OutputFile: '" + _dir + "/out.js'}"));
            Assert.Contains("alert", File.ReadAllText(Path.Combine(_dir, "out.js")));
        }

        [Fact]
        public void EveryMessageIsReportedAtItsCaretColumn()
        {
            var js = Js("a.js", "/** @param {number} n */\nfunction sq(n) { return n * n; }\nsq(\"x\");\n" +
                "var y = 1;\n    y.foo.bar = 2;\nfunction f() { return; var z = 1; }\nf();\n");
            Assert.Equal(new[]
            {
                js + "(3,4): warning JS0000: actual parameter 1 of sq does not match formal parameter",
                js + "(5,5): warning JS0000: Property foo never defined on Number",
                js + "(6,24): warning JS0000: unreachable code"
            }, Run("{Inputs: ['a.js']}"));
        }

        /// <summary>
        /// Warnings turns matching warnings into errors, IgnoreWarnings drops them, Warnings wins
        /// when both name the same one, and IgnoreAllWarnings drops the remaining warnings but
        /// keeps escalated ones.
        /// </summary>
        [Theory]
        [InlineData("Warnings: ['unreach']", "warning JS0000: Property foo never defined on Number|error JS0000: unreachable code")]
        [InlineData("IgnoreWarnings: ['unreach']", "warning JS0000: Property foo never defined on Number")]
        [InlineData("Warnings: ['unreach'], IgnoreWarnings: ['unreach']", "warning JS0000: Property foo never defined on Number|error JS0000: unreachable code")]
        [InlineData("Warnings: ['unreach'], IgnoreAllWarnings: true", "error JS0000: unreachable code")]
        public void WarningsAreEscalatedOrDropped(string settings, string expected)
        {
            Js("w.js", "var y = 1;\ny.foo.bar = 2;\nfunction f() { return; var z = 1; }\nf();\n");
            var output = Run("{Inputs: ['w.js'], " + settings + "}");
            // Cuts each line after the first "): " so only severity, code and text are compared,
            // joined with | in output order.
            Assert.Equal(expected, string.Join("|", output.Select(l => l.Substring(l.IndexOf("): ") + 3))));
        }

        [Theory]
        [InlineData("{Inputs: ['none']}", null, "error JS0000: no js files specified to process (or no files were found on disk). Check paths!")]
        [InlineData("{Inputs: ['a.js']}", "no-such-java", "error JS0000: Java not installed or not added to system PATH")]
        [InlineData("{Inputs: ['a.js'], TreatNoJavaAsWarning: true}", "no-such-java", "warning JS0000: Java not installed or not added to system PATH")]
        [InlineData("{Inputs: ['a.js'], OutputFile: '/no/such/dir/out.js'}", null, "error JS0000: java.io.FileNotFoundException: /no/such/dir/out.js")]
        public void ProblemsAreReportedAsBuildMessages(string settings, string javaPath, string expected)
        {
            Js("a.js", "window.alert(1);\n");
            // Only the first message is checked, and StartsWith allows text after the expected
            // part.
            Assert.StartsWith(expected, Run(settings, javaPath)[0]);
        }

        [Fact]
        public void MissingJarIsReported()
        {
            var jar = Path.Combine(ExeDir, "lib", "closure-compiler.jar");
            // The jar is renamed and moved back in finally so later tests still find it; the input
            // '.' is the temp folder itself.
            File.Move(jar, jar + ".away");
            try
            {
                Assert.Equal(new[] { "error JS0000: closure-compiler.jar not found at " + jar }, Run("{Inputs: ['.']}"));
            }
            finally
            {
                File.Move(jar + ".away", jar);
            }
        }

        [Fact]
        public void UnreadableSettingsPrintTheMessageAndExitZero()
        {
            var error = new StringWriter();
            var console = Console.Error;
            Console.SetError(error);
            try
            {
                // Calls the program's entry point through reflection with a settings path that
                // does not exist, expecting return code 0 and the file name on standard error.
                var code = typeof(Processor).Assembly.EntryPoint.Invoke(null, new object[] { new[] { Path.Combine(_dir, "missing.js") } });
                Assert.Equal(0, code);
            }
            finally
            {
                Console.SetError(console);
            }
            Assert.Contains("missing.js", error.ToString());
        }

        [Fact]
        public void ExternsComeFromLocalFilesAndTheDownloadedRepository()
        {
            Js("use.js", "localLib.run();\nremoteLib.go();\n");
            // Without externs both globals are reported as undeclared.
            Assert.Equal(2, Run("{Inputs: ['use.js']}").Count(l => l.Contains("is undeclared")));

            File.WriteAllText(Path.Combine(ExeDir, "local-externs.js"), "var localLib = {};\nlocalLib.run = function() {};\n");
            var served = Js("served/remote-externs.js", "var remoteLib = {};\nremoteLib.go = function() {};\n");
            var saved = Path.Combine(ExeDir, "google", "remote-externs.js");
            // Removing the saved copy means the later File.Exists check passes only if the '//'
            // extern is fetched and saved again.
            File.Delete(saved);

            // Port 0 lets the OS choose a free port; the listener is stopped at once so the stub
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var stub = ExeDir;
            // Walks up from ExeDir until a folder holding stubs/externs_server.py is found.
            while (File.Exists(Path.Combine(stub, "stubs", "externs_server.py")) == false)
                stub = Path.GetDirectoryName(stub);
            using (var server = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(stub, "stubs", "externs_server.py"), port, Path.GetDirectoryName(served))) { UseShellExecute = false }))
            {
                try
                {
                    // Polls up to 50 times at 100 ms, about five seconds, for the stub to accept
                    // connections.
                    for (var i = 0; i < 50 && PortOpen(port) == false; i++)
                        Thread.Sleep(100);
                    // Routes WebRequest traffic through the stub as a proxy, so the download hits
                    // the served folder.
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
                    Assert.Empty(Run("{Inputs: ['use.js'], Externs: ['local-externs.js', '//remote-externs.js']}"));
                    Assert.True(File.Exists(saved));
                }
                finally
                {
                    // Killed in finally so the python process doesn't outlive a failed assertion.
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// A successful connection means something is listening; a SocketException means not yet.
        /// </summary>
        private static bool PortOpen(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
