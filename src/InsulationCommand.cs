/*
 * Revit command that runs the base-class setup steps, makes sure a saved project is open, and
 * collects elements from the current selection or, if that gives none, from an interactive pick.
 * When some of the chosen elements already carry insulation, it asks for confirmation. It then
 * opens the InsulationBrowser dialog on those elements. Afterwards it restores the view that was
 * active when the command started and refreshes it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Insulation.Utils;
using System;
using System.Collections.Generic;

namespace Insulation
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command, so any model
    /// change must open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class InsulationCommand : BaseCommand, IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            InitVersion();
            // These setup calls run before any dialog below reads InsulationApp.UIProperties for
            // its title and text.
            UpdateData(true);           
            InitIpCountry();
            InitSelectedCountry();
            InitUIProperties(commandData);
            if (commandData.Application.ActiveUIDocument == null)
            {
                TaskDialog.Show(InsulationApp.UIProperties["tip.title"].ToString(), InsulationApp.UIProperties["tip.project.open"].ToString());
                return Result.Succeeded;
            }
            // PathName is empty for a project that has never been saved, so the user is asked to
            // save first.
            if (string.IsNullOrEmpty(commandData.Application.ActiveUIDocument.Document.PathName))
            {
                TaskDialog.Show(InsulationApp.UIProperties["tip.title"].ToString(), InsulationApp.UIProperties["tip.project.save"].ToString());
                return Result.Succeeded;
            }
            // The active view is captured here so it can be restored after the dialog, which may
            // switch views.
            var view = commandData.Application.ActiveUIDocument.ActiveView;
            Selection selection = commandData.Application.ActiveUIDocument.Selection;
            ICollection<ElementId> elementIds = selection.GetElementIds();
            List<Autodesk.Revit.DB.Element> elementList = new List<Autodesk.Revit.DB.Element>();
            // Only the resulting element count matters here; hasInsulation is computed again
            // below.
            bool hasInsulation = GetSelectedElementsForInsulation(elementList, elementIds, commandData);
            if (elementList.Count == 0)
            {
                try
                {
                    // PickObjects throws when the user cancels the pick, and that is treated as a
                    // normal end of the command.
                    IList<Reference> references = selection.PickObjects(ObjectType.Element);
                    foreach (var reference in references)
                    {
                        elementIds.Add(reference.ElementId);
                    }
                }
                catch (Exception)
                {
                    return Result.Succeeded;
                }
            }
            // The list is rebuilt because elementIds may now hold picked ids; with an existing
            // selection this pass repeats the same filtering.
            elementList = new List<Autodesk.Revit.DB.Element>();
            hasInsulation = GetSelectedElementsForInsulation(elementList, elementIds, commandData);
            if (elementList.Count == 0)
            {
                return Result.Succeeded;
            }
            if (hasInsulation)
            {
                // Ok opens the browser and Cancel ends the command; any other result skips the
                // browser but still restores the view.
                var result = TaskDialog.Show(InsulationApp.UIProperties["tip.title"].ToString(), InsulationApp.UIProperties["tip.duplicate"].ToString(), TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);
                if (result == TaskDialogResult.Ok)
                {
                    InsulationBrowser insulationBrowser = new InsulationBrowser(commandData.Application, elementList);
                    insulationBrowser.ShowDialog();
                }
                else if (result == TaskDialogResult.Cancel)
                {
                    return Result.Succeeded;
                }
            }
            else
            {
                InsulationBrowser insulationBrowser = new InsulationBrowser(commandData.Application, elementList);
                insulationBrowser.ShowDialog();
            }
            // Setting ActiveView can throw, and the failure is ignored so the refresh still runs.
            try
            {
                commandData.Application.ActiveUIDocument.ActiveView = view;
            }catch(Exception)
            {

            }
            commandData.Application.ActiveUIDocument.RefreshActiveView();
            return Result.Succeeded;
        }
    }
}
