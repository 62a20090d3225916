/*
 * Runs the add-in's command through Program.RunAddin and checks the console and the page. Dialogs
 * appear in Output as "[title] text", and Answer queues the console lines that Ok/Cancel dialogs
 * and element picks read. A window is seen through the callback to which RunAddin passes the view,
 * and that view's GetSelections returns the entries as JSON; a callback that never runs means no
 * window opened.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Host;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace Insulation.Tests
{
    public class CommandTests : TestBase
    {
        [Fact]
        public void Revit_starts_the_command_of_the_manifest_and_without_a_project_it_asks_for_one()
        {
            // Without an ActiveUIDocument the guard only shows a dialog, and the command still
            // reports Succeeded.
            Assert.Equal(Result.Succeeded, Program.RunAddin(NoProject()));
            Assert.Contains("[Insulation] Please open a project first.", Output.ToString());
        }

        [Fact]
        public void An_unsaved_project_asks_to_be_saved()
        {
            var application = NoProject();
            // A freshly constructed Document passes the open-project guard and is expected to stop
            // at the save guard.
            application.ActiveUIDocument = new UIDocument(new Document());
            Assert.Equal(Result.Succeeded, Program.RunAddin(application));
            Assert.Contains("[Insulation] Please save the project first.", Output.ToString());
        }

        [Fact]
        public void The_UI_strings_follow_Revits_language_and_fall_back_to_English()
        {
            var application = NoProject();
            application.Application.Language = LanguageType.Chinese_Simplified;
            Program.RunAddin(application);
            // German is expected to fall back to English; both runs write to one Output, so both
            // messages are checked at the end.
            application.Application.Language = LanguageType.German;
            Program.RunAddin(application);
            Assert.Contains("[保温] 请先打开一个项目。", Output.ToString());
            Assert.Contains("[Insulation] Please open a project first.", Output.ToString());
        }

        [Fact]
        public void The_selection_keeps_only_pipes_ducts_and_fittings()
        {
            var application = Program.BuildModel();
            var chair = application.ActiveUIDocument.Document.Add(new FamilyInstance(BuiltInCategory.OST_GenericModel, "Chair"));
            // GetElementIds returns a copy, so the chair joins the selection only through
            // SetElementIds.
            var ids = application.ActiveUIDocument.Selection.GetElementIds();
            ids.Add(chair.Id);
            application.ActiveUIDocument.Selection.SetElementIds(ids);
            JArray selections = null;
            Program.RunAddin(application, v => selections = JArray.Parse((string)v.CallObjectForScripting("GetSelections")));
            Assert.Equal(8, selections.Count);
            Assert.DoesNotContain(selections, s => (int)s["id"] == chair.Id.IntegerValue);
        }

        [Fact]
        public void Without_a_selection_the_user_picks_and_an_empty_pick_ends_the_command()
        {
            var application = Program.BuildModel();
            application.ActiveUIDocument.Selection.SetElementIds(new ElementId[0]);
            var opened = false;
            // An empty answer makes PickObjects throw OperationCanceledException, yet the command
            // returns Succeeded without opening the window.
            Answer("");
            Assert.Equal(Result.Succeeded, Program.RunAddin(application, v => opened = true));
            Assert.False(opened);
            // The ids go space-separated on one line, as PickObjects splits them; the two pipes
            // are expected to collapse into one entry.
            Answer($"{IdOf(application, "Pipe 1")} {IdOf(application, "Pipe 2")}");
            JArray selections = null;
            Program.RunAddin(application, v => selections = JArray.Parse((string)v.CallObjectForScripting("GetSelections")));
            Assert.Single(selections);
        }

        [Fact]
        public void An_insulated_pipe_asks_first_and_Cancel_opens_no_window()
        {
            var application = Program.BuildModel();
            // A type of InvalidElementId and a thickness of 0.1 give Pipe 1 insulation, which
            // brings up the Ok/Cancel question.
            PipeInsulation.Create(application.ActiveUIDocument.Document, IdOf(application, "Pipe 1"), ElementId.InvalidElementId, 0.1);
            var opened = false;
            Answer("cancel");
            Assert.Equal(Result.Succeeded, Program.RunAddin(application, v => opened = true));
            Assert.False(opened);
            Assert.Contains("already have insulation or lining", Output.ToString());
            Answer("ok");
            Program.RunAddin(application, v => opened = true);
            Assert.True(opened);
        }

        [Fact]
        public void GetSelections_gives_one_entry_per_size_and_shape_in_millimetres()
        {
            JArray selections = null;
            Program.RunAddin(Program.BuildModel(), v => selections = JArray.Parse((string)v.CallObjectForScripting("GetSelections")));
            var pipes = selections.Where(s => (int)s["type"] == (int)InsulationBrowser.ElementEnumType.Pipe).ToList();
            Assert.Equal(new[] { 20.0, 32.0 }, pipes.Select(s => (double)s["diameter"]));
            Assert.Equal(22.0, (double)pipes[0]["outerDiameter"]);
            var ducts = selections.Where(s => (int)s["type"] == (int)InsulationBrowser.ElementEnumType.Duct).ToList();
            // Each duct string is shape, diameter, height, width: shape 1 carries only a diameter
            // (250), and shapes 2 and 3 only height and width (300 by 400, 200 by 300).
            Assert.Equal(new[] { "1 250 0 0", "2 0 300 400", "3 0 200 300" }, ducts.Select(s => $"{s["shape"]} {s["diameter"]} {s["height"]} {s["width"]}"));
        }
    }
}
