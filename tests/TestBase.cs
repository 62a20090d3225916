/*
 * Config keeps its state in static members that outlive a test, so the constructor resets the ones
 * these tests touch before capturing the console. Answer feeds the lines that dialogs and picks
 * read, and Dispose restores standard output and deletes the folder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Insulation.Model;
using Insulation.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Insulation.Tests
{
    /// <summary>
    /// A new session for each test: Config's paths in a folder of its own, nothing read from the
    /// server yet, the console captured and answered from Answer.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// A new GUID per instance keeps tests from sharing a data folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "insulation-tests", Guid.NewGuid().ToString());

        protected TestBase()
        {
            Config.InsulationData = folder;
            Config.PluginInstallPath = "";
            Config.InstallDataPath = "";
            Config.HasCheckPluginVersion = false;
            Config.ServerVersion = null;
            Config.CurrentVersion = new VersionModel();
            Config.MarketArea = new List<MarketAreaModel>();
            Console.SetOut(Output);
            // With nothing queued, ReadLine returns null, so an Ok/Cancel dialog counts as Cancel
            // and a pick cancels.
            Answer();
        }

        protected static void Answer(params string[] lines)
        {
            // Each line answers one ReadLine in turn.
            Console.SetIn(new StringReader(string.Join("\n", lines)));
        }

        protected static UIApplication NoProject()
        {
            return new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        }

        protected static ElementId IdOf(UIApplication application, string name)
        {
            // First throws when no element has that name.
            return new FilteredElementCollector(application.ActiveUIDocument.Document).First(e => e.Name == name).Id;
        }

        public void Dispose()
        {
            // AutoFlush makes later console writes appear without an explicit flush.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
