/*
 * Takes the config path from the first argument, or JsValidator.js in the working directory, then
 * runs Processor with the config's directory as base path. Results appear only as console lines;
 * exit code is always 0.
 */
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

            try
            {
                var config = Config.Deserialize(File.ReadAllText(configFilePath));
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
