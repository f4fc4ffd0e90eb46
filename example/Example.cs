// Does the host's part: loads the plug-in with the settings file named, imports, and prints the rows.
using PelsaRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Example
{
    public static class TExample
    {
        public static int Main(string[] aArgs)
        {
            TDatasourceSharpspring datasource = new TDatasourceSharpspring();
            datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(aLevel + ": " + aMessage);

            // The first argument is the path of the settings file; rows are asked for in pages of
            // 1000. With no argument this throws before anything is loaded.
            List<string[]> rows = datasource.Import(File.ReadAllText(aArgs[0]), 1000);

            // Fields is filled during Import, so the header can only be printed after it.
            Console.WriteLine(string.Join("\t", datasource.Fields.Select(aField => aField.FieldLabel)));
            foreach (string[] row in rows)
            {
                Console.WriteLine(string.Join("\t", row));
            }
            // A failure the plug-in reports gives exit code 1, even when some rows were printed.
            return datasource.Failed ? 1 : 0;
        }
    }
}
