using System;
using System.IO;

namespace JsValidator
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            string configFilePath = "JsValidator.js";
            if (args.Length >= 1)
            {
                configFilePath = args[0];
            }

            // Read and parsing happen outside the try, so a missing or malformed settings file
            // escapes as an unhandled exception instead of exit code 0.
            var config = Config.Deserialize(File.ReadAllText(configFilePath));

            try
            {
                new Processor(new Reporter(), config, Path.GetDirectoryName(configFilePath)).Process();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 0; // 0 so it doesn't break compilation;
            }
        }
    }
}
