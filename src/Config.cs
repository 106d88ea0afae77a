/*
 * Reads the validator settings from JSON text. Deserialize fills the properties by name with
 * JavaScriptSerializer, then CheckDefaults fills any missing values, so later code can loop over
 * every list and read every string without null checks.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace JsValidator
{
    public class Config
    {
        public List<string> Inputs { get; set; }
        public List<string> Externs { get; set; }
        public string CompilationLevel { get; set; }
        public string WarningLevel { get; set; }
        public string OutputFile { get; set; }
        public bool TreatNoJavaAsWarning { get; set; }
        public string Ccargs { get; set; }
        public bool IgnoreAllWarnings { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> IgnoreWarnings { get; set; }

        public static Config Deserialize(string json)
        {
            var serializer = new JavaScriptSerializer();
            var config = serializer.Deserialize<Config>(json);
            config.CheckDefaults();
            return config;
        }

        /// <summary>
        /// Runs only after deserialization. An empty list in the JSON is kept as given; only a null
        /// value is replaced.
        /// </summary>
        private void CheckDefaults()
        {
            // If OutputFile is null or empty, the compiled output goes to compiled.js in the
            // user's temp directory.
            OutputFile = string.IsNullOrEmpty(OutputFile) ? Path.Combine(Path.GetTempPath(), "compiled.js") : OutputFile;
            Ccargs = Ccargs ?? "";
            Warnings = Warnings ?? new List<string>();
            Inputs = Inputs ?? new List<string>();
            Externs = Externs ?? new List<string>();
            IgnoreWarnings = IgnoreWarnings ?? new List<string>();
            CompilationLevel = CompilationLevel ?? "ADVANCED_OPTIMIZATIONS";
            WarningLevel = WarningLevel ?? "VERBOSE";
        }
    }
}
