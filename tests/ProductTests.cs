/*
 * Checks product insertion and the bridge between the page and Revit. InsertedModel builds the
 * example model and lets Program.PlayPage choose a product per group while a United Kingdom
 * service runs. As a class fixture, xUnit creates it once and hands it to every ProductTests
 * instance, so the insertion facts read one shared model through Program.Describe. The other facts
 * build their own model and call bridge methods by name with CallObjectForScripting.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Host;
using Insulation.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Form = System.Windows.Forms.Form;

namespace Insulation.Tests
{
    /// <summary>
    /// The example's model after the example's page has chosen a product for each group.
    /// </summary>
    public class InsertedModel : TestBase
    {
        public InsertedModel()
        {
            // The service lives only for this constructor; facts that need it start their own.
            using (Program.StartService("United Kingdom"))
            {
                Application = Program.BuildModel();
                Program.RunAddin(Application, Program.PlayPage);
            }
        }

        public UIApplication Application { get; }

        public string Insulation(string name)
        {
            return Program.Describe(Application.ActiveUIDocument.Document, IdOf(Application, name));
        }
    }

    public class ProductTests : TestBase, IClassFixture<InsertedModel>
    {
        /// <summary>
        /// The product whose thickness and code the facts expect to come from its Spec table.
        /// </summary>
        private const string Tube = "ArmaFlex Class 1 - Tube";
        private readonly InsertedModel model;

        public ProductTests(InsertedModel model)
        {
            this.model = model;
        }

        [Fact]
        public void InsertProduct_puts_the_templates_type_on_the_pipes_with_the_chosen_thickness_and_the_code_from_Spec()
        {
            // PS-30-035 equals what GetCode returns for Pipe Section, 30 mm and an outer diameter
            // of 35 in the last fact.
            Assert.Equal(" OST_PipeInsulations Pipe Section, 30 mm, Product Code PS-30-035, Acoustic Rating B (Insulation Maker, https://insulation.example)", model.Insulation("Pipe 3"));
        }

        [Fact]
        public void A_lining_group_gets_duct_lining()
        {
            Assert.StartsWith(" OST_DuctLinings Duct Liner, 25 mm, Product Code DL-25,", model.Insulation("Rectangular duct"));
        }

        [Fact]
        public void The_tube_product_takes_thickness_and_code_from_its_Spec_table_by_outer_diameter()
        {
            Assert.StartsWith(" OST_PipeInsulations Class 1 Tube, 9 mm, Product Code T-A-022,", model.Insulation("Pipe 1"));
            // Both pipes are expected to resolve to the same Spec row, so their whole descriptions
            // match.
            Assert.Equal(model.Insulation("Pipe 1"), model.Insulation("Pipe 2"));
        }

        [Fact]
        public void A_fitting_takes_the_thickest_insulation_of_the_pipes_joined_to_it()
        {
            Assert.StartsWith(" OST_PipeInsulations Pipe Section, 30 mm, Product Code PS-20,", model.Insulation("Reducer"));
        }

        [Fact]
        public void A_failed_insertion_shows_its_error_and_leaves_the_earlier_insulation()
        {
            var application = Program.BuildModel();
            var pipe = IdOf(application, "Pipe 1");
            // Pipe 1 is already insulated, so the queued "ok" answers the replace question and
            // lets the window open.
            var earlier = PipeInsulation.Create(application.ActiveUIDocument.Document, pipe, ElementId.InvalidElementId, 0.1).Id;
            Answer("ok");
            using (Program.StartService("United Kingdom"))
            {
                Program.RunAddin(application, v =>
                {
                    var selection = (JObject)JArray.Parse((string)v.CallObjectForScripting("GetSelections"))[0];
                    // Merge adds the product fields to the first entry; T-X is the variant this
                    // fact expects insertion to fail on.
                    selection.Merge(JObject.FromObject(new { productCode = Tube, productName = "Class 1 Tube", variantCode = "T-X", insulationOrLining = 1 }));
                    v.CallObjectForScripting("InsertProduct", new JObject { ["country"] = "United Kingdom", ["variantProperties"] = new JObject(), ["selections"] = new JArray(selection) }.ToString());
                });
            }
            // Only the earlier insulation may remain, so the failed insertion must leave none of
            // its own.
            Assert.Equal(new[] { earlier }, InsulationLiningBase.GetInsulationIds(application.ActiveUIDocument.Document, pipe));
            Assert.Contains("[Insulation] The given key", Output.ToString());
        }

        [Fact]
        public void The_page_reaches_Revit_and_the_settings_through_the_bridge()
        {
            var answers = new List<object>();
            using (Program.StartService("United Kingdom"))
            {
                Program.RunAddin(Program.BuildModel(), v =>
                {
                    v.CallObjectForScripting("RevitPluginAvailable");
                    v.CallObjectForScripting("SetUserToken", "token-1");
                    v.CallObjectForScripting("SetPluginCountry", "China");
                    answers.AddRange(new[] { "revitVersion", "GetIpCountry", "GetUserToken" }.Select(m => v.CallObjectForScripting(m)));
                });
            }
            // revitVersion gives "2024", GetIpCountry gives the service's country, and
            // GetUserToken gives the token set above.
            Assert.Equal(new object[] { "2024", "United Kingdom", "token-1" }, answers);
            // SetPluginCountry is expected to persist its country in the temp-path file that is
            // read back under Config.SelectedCountry.
            Assert.Equal("China", ExtMethod.GetTextInTempPath(Config.SelectedCountry));
        }

        [Fact]
        public void The_pop_up_opens_in_the_login_form_and_its_Closed_closes_it()
        {
            var seen = new List<object>();
            Program.RunAddin(Program.BuildModel(), v =>
            {
                var e = v.OpenNewWindow("https://insulation.example/login");
                // The null-conditional turns a missing Sign in form into a failed comparison
                // instead of an exception.
                var login = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == "Sign in");
                seen.AddRange(new object[] { e.Accepted, login?.Visible });
                e.WebView.Close(false);
                seen.Add(System.Windows.Forms.Application.OpenForms.Cast<Form>().Contains(login));
            });
            // The pop-up is accepted and shown in the visible Sign in form, and closing its
            // WebView removes that form from OpenForms.
            Assert.Equal(new object[] { true, true, false }, seen);
        }

        [Fact]
        public void The_Spec_lookups_take_the_first_row_below_it_the_last_above_it_and_the_next_row_within_3_mm()
        {
            var found = new List<string>();
            using (Program.StartService("United Kingdom"))
            {
                Program.RunAddin(Program.BuildModel(), v =>
                {
                    foreach (var od in new[] { 10.0, 15, 24, 26, 50 })
                    {
                        found.Add($"{v.CallObjectForScripting("GetThickness", Tube, "T-A", od)} {v.CallObjectForScripting("GetCodeSpecial", Tube, "T-A", od)}");
                    }
                    found.Add(v.CallObjectForScripting("GetThickness", Tube, "T-B", 30.0).ToString());
                    foreach (var od in new[] { 10.0, 24, 26, 35 })
                    {
                        found.Add((string)v.CallObjectForScripting("GetCode", "Pipe Section", 30.0, od, "PS-30"));
                    }
                    found.Add((string)v.CallObjectForScripting("GetCode", "Missing", 30.0, 24.0, "MS-30"));
                });
            }
            // Traced: T-A at 10 and 15 gives 9 mm with T-A-015, at 24 gives 9 mm with bare T-A, at
            // 26 gives 10 mm with T-A-028, and at 50 gives 12 mm with bare T-A; T-B at 30 gives
            // 14. GetCode for Pipe Section at 10, 24, 26 and 35 gives PS-30-022, bare PS-30,
            // PS-30-028 and PS-30-035, and an unknown product returns its base code MS-30.
            Assert.Equal(new[] { "9 T-A-015", "9 T-A-015", "9 T-A", "10 T-A-028", "12 T-A", "14", "PS-30-022", "PS-30", "PS-30-028", "PS-30-035", "MS-30" }, found);
        }
    }
}
