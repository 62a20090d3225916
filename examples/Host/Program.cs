// The host's part, played here because Revit and the vendor's product page can't be had: a saved model
// in the Revit stand-in, with all of it selected; the vendor service replacement with the Config URL
// fields pointed at it; the command that Insulation.addin names, run as Revit runs it; and, while the
// product window is up, the page's script calling the window's bridge object.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using EO.WebBrowser;
using Insulation;
using Insulation.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Type = Insulation.InsulationBrowser.ElementEnumType;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            using (StartService("United Kingdom"))
            {
                var application = BuildModel();
                Console.WriteLine("Command: " + RunAddin(application, PlayPage));
                var document = application.ActiveUIDocument.Document;
                foreach (var id in application.ActiveUIDocument.Selection.GetElementIds())
                {
                    Console.WriteLine($"{document.GetElement(id).Name}:{Describe(document, id)}");
                }
            }
        }

        /// <summary>
        /// The insulation and lining on an element: type, thickness in mm, Product Code, Acoustic Rating,
        /// and the manufacturer and URL on the type.
        /// </summary>
        public static string Describe(Document document, ElementId id)
        {
            return string.Concat(InsulationLiningBase.GetInsulationIds(document, id).Concat(InsulationLiningBase.GetLiningIds(document, id)).Select(document.GetElement).Cast<InsulationLiningBase>().Select(hosted =>
            {
                var type = document.GetElement(hosted.GetTypeId());
                return $" {hosted.Category.Name} {type.Name}, {hosted.Thickness * 304.8:0.##} mm, Product Code {hosted.LookupParameter("Product Code").AsString()}, Acoustic Rating {hosted.LookupParameter("Acoustic Rating").AsString()}"
                    + $" ({type.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsString()}, {type.get_Parameter(BuiltInParameter.ALL_MODEL_URL).AsString()})";
            }));
        }

        /// <summary>
        /// Starts the service replacement on its own files and points the Config URL fields at it.
        /// </summary>
        public static VendorService.Service StartService(string country, string folder = null)
        {
            var service = new VendorService.Service(folder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorFiles"), country);
            Config.GetCurrentCountryUrl = service.Url + "/api/getcurrentcountry";
            Config.GetVersionUrl = service.Url + "/api/getversion";
            Config.GetConfigUrl = service.Url + "/api/GetConfig?appName=insulation";
            return service;
        }

        /// <summary>
        /// A saved model: two pipes of one size and one of another, a flex pipe, a round, a rectangular
        /// and an oval duct, a duct fitting joined to two of the ducts, a pipe fitting joined to two
        /// pipes; all selected.
        /// </summary>
        public static UIApplication BuildModel()
        {
            var document = new Document(Path.Combine(Path.GetTempPath(), "Example.rvt"));
            var pipe1 = AddPipe(document, new Pipe(), "Pipe 1", 20, 22);
            var pipe2 = AddPipe(document, new Pipe(), "Pipe 2", 20, 22);
            var pipe3 = AddPipe(document, new Pipe(), "Pipe 3", 32, 35);
            AddPipe(document, new FlexPipe(), "Flex pipe", 25, 28);
            var round = AddDuct(document, "Round duct", "Round Duct", 250, 0, 0);
            var rect = AddDuct(document, "Rectangular duct", "Rectangular Duct", 0, 300, 400);
            AddDuct(document, "Oval duct", "Oval Duct", 0, 200, 300);
            Join(document.Add(new FamilyInstance(BuiltInCategory.OST_DuctFitting, "Transition")).MEPModel.ConnectorManager, round.ConnectorManager, rect.ConnectorManager);
            Join(document.Add(new FamilyInstance(BuiltInCategory.OST_PipeFitting, "Reducer")).MEPModel.ConnectorManager, pipe2.ConnectorManager, pipe3.ConnectorManager);
            var uiDocument = new UIDocument(document);
            uiDocument.Selection.SetElementIds(new FilteredElementCollector(document).Where(e => !(e is ElementType)).Select(e => e.Id).ToList());
            return new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = uiDocument };
        }

        private static MEPCurve AddPipe(Document document, MEPCurve pipe, string name, double diameter, double outerDiameter)
        {
            pipe.Name = name;
            pipe.Diameter = diameter / 304.8;
            pipe.AddParameter(BuiltInParameter.FABRICATION_DUCT_OUTER_DIA_LABEL_VAR, outerDiameter / 304.8);
            pipe.AddParameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM, "Copper");
            return document.Add(pipe);
        }

        private static Duct AddDuct(Document document, string name, string familyName, double diameter, double height, double width)
        {
            var ductType = document.Add(new DuctType("Default", familyName));
            return document.Add(new Duct(ductType) { Name = name, Diameter = diameter / 304.8, Height = height / 304.8, Width = width / 304.8 });
        }

        private static void Join(ConnectorManager fitting, params ConnectorManager[] curves)
        {
            foreach (var curve in curves)
            {
                fitting.Add(ConnectorType.End).ConnectTo(curve.Add(ConnectorType.End));
            }
        }

        /// <summary>
        /// Runs the command that Insulation.addin names, as Revit does; page plays the product page
        /// once the product window is up, and the windows still open after it are closed.
        /// </summary>
        public static Result RunAddin(UIApplication application, Action<WebView> page = null)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var addIn = XDocument.Load(Path.Combine(folder, "Insulation.addin")).Root.Element("AddIn");
            var assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
            var command = (IExternalCommand)assembly.CreateInstance(addIn.Element("FullClassName").Value);
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                var window = System.Windows.Forms.Application.OpenForms.OfType<InsulationBrowser>().FirstOrDefault();
                if (window != null)
                {
                    System.Windows.Forms.Application.Idle -= idle;
                    page?.Invoke(window.Controls.OfType<EO.WinForm.WebControl>().First().WebView);
                    foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                    {
                        form.Close();
                    }
                }
            };
            System.Windows.Forms.Application.Idle += idle;
            try
            {
                var message = "";
                return command.Execute(new ExternalCommandData { Application = application }, ref message, new ElementSet());
            }
            finally
            {
                System.Windows.Forms.Application.Idle -= idle;
            }
        }

        /// <summary>
        /// What the product page's script does: the bridge calls, the login pop-up, then a product for
        /// each group of the selection.
        /// </summary>
        public static void PlayPage(WebView view)
        {
            Console.WriteLine("Page: " + view.Url);
            view.CallObjectForScripting("RevitPluginAvailable");
            Console.WriteLine($"Revit {view.CallObjectForScripting("revitVersion")}, IP country {view.CallObjectForScripting("GetIpCountry")}");
            view.CallObjectForScripting("SetUserToken", "token-of-the-signed-in-user");
            Console.WriteLine("User token: " + view.CallObjectForScripting("GetUserToken"));
            view.CallObjectForScripting("SetPluginCountry", "United Kingdom");
            view.OpenNewWindow("https://insulation.example/login").WebView.Close(false);
            var selections = JArray.Parse((string)view.CallObjectForScripting("GetSelections"));
            Console.WriteLine("Selections: " + selections.ToString(Newtonsoft.Json.Formatting.None));
            foreach (JObject selection in selections)
            {
                var type = (Type)(int)selection["type"];
                if (type == Type.Pipe && (double)selection["outerDiameter"] == 22)
                {
                    Choose(selection, "ArmaFlex Class 1 - Tube", "Class 1 Tube", "T-A", "", 1);
                }
                else if (type == Type.Pipe || type == Type.PipeFlex)
                {
                    Choose(selection, "Pipe Section", "Pipe Section", "PS-30", "30", 1);
                }
                else if (type == Type.PipeFitting)
                {
                    Choose(selection, "Pipe Section", "Pipe Section", "PS-20", "20", 1);
                }
                else if (type == Type.Duct && (int)selection["shape"] == 2)
                {
                    Choose(selection, "Duct Liner", "Duct Liner", "DL-25", "25", 2);
                }
                else
                {
                    Choose(selection, "Duct Wrap", "Duct Wrap", "DW-25", "25", 1);
                }
            }
            view.CallObjectForScripting("InsertProduct", new JObject
            {
                ["manufactureName"] = "Insulation Maker",
                ["country"] = "United Kingdom",
                ["website"] = "https://insulation.example",
                ["variantProperties"] = new JObject { ["AcousticRating"] = "B" },
                ["selections"] = selections
            }.ToString());
        }

        private static void Choose(JObject selection, string productCode, string productName, string variantCode, string thickness, int insulationOrLining)
        {
            selection["productCode"] = productCode;
            selection["productName"] = productName;
            selection["variantCode"] = variantCode;
            selection["thickness"] = thickness;
            selection["insulationOrLining"] = insulationOrLining;
        }
    }
}
