using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(FentaLix.MelbelixApp))]

namespace FentaLix
{
    /// <summary>
    /// The plug-in's start: AutoCAD calls Initialize when it loads the assembly. It starts what the
    /// commands expect to be running from load.
    /// </summary>
    public class MelbelixApp : IExtensionApplication
    {
        /// <summary>True when there is no interactive AutoCAD UI (the core console, tests).</summary>
        public static bool Headless { get; private set; }

        public void Initialize()
        {
            Headless = NoMainWindow();
            MainThread.Capture();
            MelbelixTypes.RegisterAll();
            WallReactor.Start();
            RefEditFlow.Start();
            ProjectWatcher.Start();
            IndexTracker.Start();
            SwapUi.Register();
        }

        public void Terminate() { }

        static bool NoMainWindow()
        {
            // The core console has no acmgd and so no main window; reaching for it fails there.
            try { return Autodesk.AutoCAD.ApplicationServices.Application.MainWindow == null; }
            catch (System.Exception) { return true; }
        }
    }
}
