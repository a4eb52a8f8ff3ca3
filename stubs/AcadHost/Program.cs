// Stand-in for AutoCAD (acad.exe) and its core console (accoreconsole.exe, with --headless):
//   AcadHost.exe [--headless] [--script FILE] [FentaLix.dll]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using AcStub;

namespace AcadHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool headless = false; string script = null;
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FentaLix.dll");
            // Any argument other than the two switches becomes the plug-in path, so a later one
            // replaces an earlier. AutoCAD takes no assembly path on its command line; it loads
            // .NET plug-ins through NETLOAD or autoloading.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--headless") headless = true;
                else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else plugin = args[i];
            }
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            CommandLine.Echo = script != null || Console.IsInputRedirected;

            System.Windows.Forms.Form window = null;
            if (!headless)
            {
                // The UI thread: dialogs and palettes are real windows; waiting for input keeps them alive.
                System.Windows.Forms.Application.EnableVisualStyles();
                window = new System.Windows.Forms.Form { Text = "AutoCAD stand-in", Width = 480, Height = 120 };
                window.Show();
                Session.HasWindow = true;
                var lines = new BlockingCollection<string>();
                var reader = new Thread(() =>
                {
                    string l;
                    while ((l = input.ReadLine()) != null) lines.Add(l);
                    lines.CompleteAdding();
                }) { IsBackground = true };
                reader.Start();
                CommandLine.Source = () =>
                {
                    string l;
                    while (true)
                    {
                        if (lines.TryTake(out l, 20)) return l;
                        if (lines.IsCompleted) return null;
                        System.Windows.Forms.Application.DoEvents();
                    }
                };
            }
            else CommandLine.Source = input.ReadLine;

            var host = new Host();
            host.Load(plugin);
            CommandLine.Write("\nAutoCAD stand-in" + (headless ? " (core console)" : "") + ": " + Path.GetFileName(plugin) + " loaded.");
            host.Run();
            host.Unload();
            window?.Close();
            return 0;
        }
    }
}
