using System;

namespace LegendOnlineCefClient
{
    internal static class Program
    {
        /// <summary>
        /// Usage: [output-dir] [--proxy]. Runs the probe once and writes its report to output-dir
        /// (the current directory when none is given).
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool useProxy = Array.IndexOf(args, "--proxy") >= 0;
            string outputDir = args.Length > 0 && args[0] != "--proxy" ? args[0] : Environment.CurrentDirectory;
            CloudflareProbe.RunAndReport(outputDir, useProxy);
        }
    }
}
