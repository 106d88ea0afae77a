/*
 * Runs closure-compiler.jar under java over the configured JavaScript inputs and turns its stderr
 * into per-file reports. ValidateJsAssets finds the jar beside the executing assembly and gathers
 * the inputs relative to the base path. It then resolves the externs, downloading any given as //
 * names into a local cache, builds one command line and runs it. The stderr text is rewritten by
 * the Warnings and IgnoreWarnings patterns before WriteJsAssetsErrors matches its header lines and
 * hands them to the reporter. Process catches any exception and reports its message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace JsValidator
{
    internal class Processor
    {
        private readonly IReporter _reporter;
        private readonly Config _config;
        private readonly string _basePath;

        internal string JavaPath { get; set; }

        public Processor(IReporter reporter, Config config, string basePath)
        {
            _reporter = reporter;
            _config = config;
            _basePath = basePath;

            JavaPath = "java"; // hope java is on path env variable
        }

        /// <summary>
        /// Exceptions thrown while validating, such as I/O or download failures, are reported as
        /// one error carrying the exception message instead of propagating.
        /// </summary>
        public void Process()
        {
            try
            {
                ValidateJsAssets();
            }
            catch (Exception ex)
            {
                _reporter.ReportError(ex.Message);
            }
        }

        private void ValidateJsAssets()
        {
            // The jar and the cached externs are found relative to the assembly's directory, not
            // the working directory or the config file.
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var closureCompilerPath = Path.Combine(assemblyPath, "lib", "closure-compiler.jar");
            if (File.Exists(closureCompilerPath) == false)
            {
                _reporter.ReportError("closure-compiler.jar not found at " + closureCompilerPath);
                return;
            }

            var sbArgs = new StringBuilder(1000);

            var jsAssetsPaths = GatherJsAssets(_config);
            // This also stops here when inputs are listed but none exists on disk or ends in .js,
            // so java is never started.
            if (jsAssetsPaths.Count == 0)
            {
                _reporter.ReportError("no js files specified to process (or no files were found on disk). Check paths!");
                return;
            }

            foreach (var path in jsAssetsPaths)
                sbArgs.AppendFormat("--js \"{0}\" ", path);

            foreach (var externName in _config.Externs)
            {
                // A plain extern name resolves against the assembly directory.
                var pathToExtern = Path.Combine(assemblyPath, externName);

                // is a link i.e.
                if (externName.StartsWith(@"//"))
                {
                    var externsDir = Path.Combine(assemblyPath, "google");
                    // Trimming removes leading and trailing slashes, so "//es3.js" becomes
                    // "es3.js" and is cached as google/es3.js. The download happens only while
                    // that file is absent.
                    var url = externName.Trim(new[] {'/'});
                    var savePath = Path.Combine(externsDir, url);
                    if (File.Exists(savePath) == false)
                    {
                        Directory.CreateDirectory(externsDir);
                        DownloadExtern(url, savePath);
                    }

                    pathToExtern = savePath;
                }

                sbArgs.AppendFormat("--externs \"{0}\" ", pathToExtern);
            }

            // The level values are passed through EscapeArg, but Ccargs is appended unchanged
            // after them, so it must already be valid command-line text.
            sbArgs.AppendFormat("--warning_level {0} ", EscapeArg(_config.WarningLevel));
            sbArgs.AppendFormat("--compilation_level {0} ", EscapeArg(_config.CompilationLevel));
            sbArgs.Append(_config.Ccargs);

            // UseShellExecute must be false for stderr to be redirected. Stdout is not redirected,
            // so it goes straight to the console.
            ProcessStartInfo start = new ProcessStartInfo(JavaPath)
            {
                Arguments = string.Format("-jar \"{0}\" {1} --js_output_file \"{2}\" ", closureCompilerPath, sbArgs, _config.OutputFile),
                UseShellExecute = false,
                RedirectStandardError = true
            };

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = start;
                    process.Start();
                    // Stderr is read to the end before WaitForExit, so a full pipe buffer cannot
                    // leave both processes waiting.
                    var res = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    bool errorsFound;
                    WriteJsAssetsErrors(res, out errorsFound);
                    // A nonzero exit code with no parsed error, for example an unknown flag,
                    // reports the whole stderr text as a single error.
                    if (process.ExitCode != 0 && errorsFound == false)
                    {
                        _reporter.ReportError(res);
                    }
                }
            }
            catch (Win32Exception)
            {
                // Only a java that can't be started is reported as Java being unavailable; any
                // other failure reaches Process and is reported with its own message.
                _reporter.Report("Java not installed or not added to system PATH", _config.TreatNoJavaAsWarning ? ReportEntryType.Warning : ReportEntryType.Error);
            }
        }

        /// <summary>
        /// The file name is appended to a fixed base address. Any download failure throws up to
        /// Process.
        /// </summary>
        private void DownloadExtern(string url, string saveTo)
        {
            using (var wc = new WebClient())
                wc.DownloadFile("http://closure-compiler.googlecode.com/svn/trunk/contrib/externs/" + url, saveTo);
        }

        /// <summary>
        /// Escapes input argument by wrapping it into quotes if it has any whitespace
        /// </summary>
        /// <returns>escaped argument</returns>
        private string EscapeArg(string arg)
        {
            // For example, "SIMPLE OPTIMIZATIONS" becomes "\"SIMPLE OPTIMIZATIONS\"". Only a space
            // triggers quoting. CheckDefaults guarantees arg is not null here.
            return arg.Contains(' ') ? '"' + arg + '"' : arg;
        }

        private List<string> GatherJsAssets(Config config)
        {
            var list = new List<string>();
            foreach (var input in config.Inputs)
            {
                // Path.Combine returns a rooted input unchanged. When the config path has no
                // directory part, the base path is empty and inputs resolve against the working
                // directory.
                var p = Path.Combine(_basePath, input); // relative to js file, not working directory
                p = Path.GetFullPath(p);
                if (Directory.Exists(p))
                {
                    // A directory input contributes every *.js file in it and in all its
                    // subdirectories.
                    foreach (var jsFile in Directory.GetFiles(p, "*.js", SearchOption.AllDirectories))
                    {
                        list.Add(jsFile);
                    }
                }
                else if(File.Exists(p) && p.EndsWith(".js"))
                {
                    // A file input is kept only if its path ends in lowercase ".js".
                    list.Add(p);
                }
            }

            // Distinct drops paths repeated by overlapping inputs, keeps the first-seen order and
            // compares the strings exactly.
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Parses google closure compiler errors and converts any warning or error message into format that can be
        /// consumed by Visual Studio build log parser
        /// </summary>
        /// <param name="errorMessages">Error messages from google closure compiler</param>
        /// <param name="errorsFound">Returns true if the compiler reported any errors</param>
        private void WriteJsAssetsErrors(string errorMessages, out bool errorsFound)
        {
            errorsFound = false;
            // For example, "C:\app\a.js:12: WARNING - unused var" gives fullPath "C:\app\a.js" and
            // lineNumber "12". The greedy fullPath backtracks, so the drive colon stays in the
            // path.
            var regex = new Regex(@"^(?<fullPath>.+):(?<lineNumber>\d+): (?<level>WARNING|ERROR) \- (?<message>.+)");

            // write original closure compiler errors
            var tempLog = Path.GetTempPath() + "JsValidator.log";
            // Both logs sit in the temp directory and are overwritten on each run: the raw text
            // here, the rewritten text in JsValidator.log_.
            File.WriteAllText(tempLog, errorMessages);

            // Promotion runs before removal, so a pattern listed in both Warnings and
            // IgnoreWarnings ends up reported as an error.
            errorMessages = PostProcessErrorMessages(errorMessages);
            errorMessages = PostProcessWarnings(errorMessages);

            // write post-processed closure compiler errors
            File.WriteAllText(tempLog + "_", errorMessages);

            var lines = errorMessages.Split('\n');
            // Every header line is a message, whatever lines (found/required, source, caret)
            // follow it.
            for (int i = 0; i < lines.Length; i++)
            {
                var match = regex.Match(lines[i]);
                if (match.Success == false)
                    continue;

                var typeString = match.Groups["level"].Value.ToLower();
                ReportEntryType type;
                switch (typeString)
                {
                    case "warning":
                        type = ReportEntryType.Warning;
                        break;
                    case "error":
                        type = ReportEntryType.Error;
                        break;
                    default:
                        continue;
                }

                // This check sees warnings after promotion, so promoted ones are still reported
                // when all warnings are ignored.
                if (type == ReportEntryType.Warning && _config.IgnoreAllWarnings)
                    continue;

                // The message's own caret line, the blanks and ^ under its source line, before the
                // next header; none gives column 1.
                var caretLine = lines.Skip(i + 1).TakeWhile(l => regex.IsMatch(l) == false)
                    .FirstOrDefault(l => l.Trim() == "^") ?? "";
                // A caret line "    ^" has its last blank at index 3, giving column 5, the 1-based
                // position of ^. An empty caretLine gives -1 + 2 = 1.
                var column = caretLine.LastIndexOfAny(new[] { ' ', '\t' }) + 2;
                // The caller uses errorsFound to decide whether to dump the raw stderr.
                if (type == ReportEntryType.Error)
                    errorsFound = true;

				_reporter.Report(
						type,
						match.Groups["message"].Value,
						match.Groups["fullPath"].Value,
						match.Groups["lineNumber"].Value,
						column);
            }
        }

        private string PostProcessWarnings(string errorMessages)
        {
            foreach (var rw in _config.IgnoreWarnings)
            {
                errorMessages = RemoveWarning(errorMessages, rw);
            }
            return errorMessages;
        }

        private string PostProcessErrorMessages(string errorMessages)
        {
            foreach (var rw in _config.Warnings)
            {
                errorMessages = ReplaceWarningWithError(errorMessages, rw);
            }
            return errorMessages;
        }

        private string ReplaceWarningWithError(string res, string warningRegex)
        {
            // The configured string is inserted as a regex. With "unused", "a.js:3: WARNING -
            // unused var x" becomes "a.js:3: ERROR - unused var x". Because the trailing .*? is
            // lazy, the rest of the line is left untouched.
            return Regex.Replace(res, string.Format("WARNING - (?<text>.*?{0}.*?)", warningRegex), "ERROR - ${text}");
        }

        private string RemoveWarning(string res, string warningRegex)
        {
            // With "unused", the header becomes "a.js:3:  var x". That no longer matches the
            // header regex, so the message and its trailing lines are skipped.
            return Regex.Replace(res, string.Format("WARNING - (?<text>.*?{0}.*?)", warningRegex), "");
        }
    }
}
