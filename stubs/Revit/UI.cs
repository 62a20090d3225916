// Stand-in for the Revit API's UI side (Autodesk.Revit.UI and .UI.Selection): Revit is a CAD host that
// can't be had here. Only the members the add-in calls; what Revit asks in its own UI is asked on the
// console: TaskDialog prints its text and, with Ok/Cancel, reads "ok" (anything else is Cancel);
// PickObjects reads element ids, and an empty answer cancels as Revit's pick does.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Cancel = 2 }

    public enum TaskDialogResult { None, Ok, Cancel, Close }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        // Settable: stand-in's own.
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        // Stand-in's own: ActiveUIDocument stays null while no project is open.
        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
        }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public View ActiveView { get; set; } = new View();
        public Selection.Selection Selection { get; } = new Selection.Selection();

        public void RefreshActiveView()
        {
        }
    }

    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}] {mainInstruction}");
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Console.WriteLine($"[{title}] {mainInstruction} ({buttons})");
            var answer = Console.ReadLine()?.Trim();
            return string.Equals(answer, "ok", StringComparison.OrdinalIgnoreCase) ? TaskDialogResult.Ok : TaskDialogResult.Cancel;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(ids);

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            ids = elementIds;
        }

        public IList<Reference> PickObjects(ObjectType objectType)
        {
            Console.WriteLine("Pick elements (ids, an empty answer cancels):");
            var picked = (Console.ReadLine() ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (picked.Length == 0)
            {
                throw new OperationCanceledException("The user cancelled the pick.");
            }
            return picked.Select(p => new Reference(new ElementId(int.Parse(p)))).ToList();
        }
    }
}
