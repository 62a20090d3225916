/*
 * Hosts a web page inside a Revit dialog and lets that page read the user's selected ducts, pipes
 * and fittings, then write insulation or lining onto them. The form's constructor loads the page
 * and hands it an InsertProductScripting object, and the page's script calls that object's public
 * methods. GetSelections must run first: it groups the selected elements by kind, size and
 * material, keeps the groups in two dictionaries, and returns one representative per group as
 * JSON. InsertProduct then reads the page's chosen products and spreads each one over its group.
 * It copies missing insulation types from a template project and creates the insulation inside one
 * transaction before closing the form.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using EO.WebBrowser;
using Insulation.Utils;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IWin32Window = System.Windows.Forms.IWin32Window;
using Bitmap = System.Drawing.Bitmap;
using DockStyle = System.Windows.Forms.DockStyle;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Insulation
{
    /// <summary>
    /// Form holding one EO web control that fills the window; popup windows opened by the page are
    /// shown in a separate child form.
    /// </summary>
    public class InsulationBrowser : Form
    {
        /// <summary>
        /// Child form for the most recent popup window; each NewWindow event replaces it, and
        /// WebView_Closed and the popup's own NewWindow handler close whichever form it refers to
        /// at that moment.
        /// </summary>
        private Form loginForm;

        /// <summary>
        /// Browser control built by InitializeComponent; the constructor docks it to fill the form
        /// and loads the page through its WebView.
        /// </summary>
        private EO.WinForm.WebControl webControl1;

        /// <summary>
        /// WebView created in InitializeComponent and attached to webControl1, so
        /// webControl1.WebView in the constructor is this same object.
        /// </summary>
        private EO.WebBrowser.WebView webView1;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Builds the browser form for one set of selected Revit elements. InitializeComponent must
        /// run first because the rest of the constructor works through webControl1.
        /// </summary>
        public InsulationBrowser(Autodesk.Revit.UI.UIApplication application, List<Element> selectedElement)
        {
            InitializeComponent();
            // Registers the browser runtime license before any page is loaded.
            EO.WebBrowser.Runtime.AddLicense("YOUR-EO-LICENSE-KEY");

            // Reads the country text stored in the temp-path file named by Config.IPCountry; if it
            // lowercases to "china" the first site address is used, otherwise the second. ToLower
            // is called on the stored text, so GetTextInTempPath has to return a string here.
            string url = Utils.ExtMethod.GetTextInTempPath(Config.IPCountry).ToLower() == "china" ? "https://insulation-cn.example" : "https://insulation.example";

            // A new GUID is appended as the v query value, so every opening of the form requests a
            // different address from the one before.
            webControl1.WebView.LoadUrl($"{url}/?v={Guid.NewGuid()}");
            // Popups the page requests, such as a sign-in window, are routed to WebView_NewWindow
            // instead of opening by themselves.
            webControl1.WebView.NewWindow += WebView_NewWindow;
            webControl1.Dock = DockStyle.Fill;
            // The scripting object keeps this form so InsertProduct can close it once insulation
            // is written, and keeps the selection list for GetSelections.
            InsertProductScripting insertProduct = new InsertProductScripting(this, selectedElement);
            // The Revit application objects are assigned after construction; revitVersion,
            // GetSelections and InsertProduct read them, so both must be set before the page calls
            // in.
            insertProduct.m_uiApplication = application;
            insertProduct.m_application = application.Application;
            // Exposes the public methods of InsertProductScripting to the page's JavaScript, which
            // is the only path from the page into Revit.
            webControl1.WebView.ObjectForScripting = insertProduct;
        }

        /// <summary>
        /// Shows a popup requested by the page in a 400 by 500 child form owned by this form,
        /// reusing the WebView the event supplies so the popup stays tied to the page that opened
        /// it.
        /// </summary>
        private void WebView_NewWindow(object sender, EO.WebBrowser.NewWindowEventArgs e)
        {
            loginForm = new Form();
            loginForm.Width = 400;
            loginForm.Height = 500;
            loginForm.MaximizeBox = false;
            loginForm.MinimizeBox = false;
            loginForm.ShowIcon = false;
            // The caption is looked up under login.title in InsulationApp.UIProperties.
            loginForm.Text = InsulationApp.UIProperties["login.title"].ToString();
            EO.WinForm.WebControl webcontrol = new EO.WinForm.WebControl();
            loginForm.Controls.Add(webcontrol);
            webcontrol.Dock = DockStyle.Fill;
            // Hosting e.WebView, the browser's own view for the new window, is what makes the
            // popup display the requested page.
            webcontrol.WebView = e.WebView;
            // Any further window the popup asks for is not shown in the plugin. An absolute http
            // or https target is passed to Process.Start, which hands it to the system's default
            // handler. The popup form is then closed whether or not the address qualified.
            webcontrol.WebView.NewWindow += new NewWindowHandler((sender1, e1) =>
            {
                Uri targetUri;
                if (TryGetWebUri(e1.TargetUrl, out targetUri))
                {
                    Process.Start(targetUri.AbsoluteUri);
                }
                loginForm.Close();
            });
            // Show(this) keeps the popup modeless but owned by the browser form, so it stays in
            // front of it.
            loginForm.Show(this);
            // Accepted tells the browser that the new window has been handled here.
            e.Accepted = true;
            // When the popup page closes itself, WebView_Closed closes the hosting form as well.
            webcontrol.WebView.Closed += WebView_Closed;
        }

        /// <summary>
        /// Closes the current popup form; loginForm always refers to the latest popup, which
        /// WebView_NewWindow sets before subscribing this handler.
        /// </summary>
        private void WebView_Closed(object sender, WebViewClosedEventArgs e)
        {
            loginForm.Close();
        }

        /// <summary>
        /// Accepts only absolute addresses with the http or https scheme. A relative path such as
        /// /help fails, and so does an absolute address using the file or mailto scheme; uri is
        /// still set by TryCreate in that case, but the method returns false.
        /// </summary>
        private static bool TryGetWebUri(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Releases designer components when disposing, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.webControl1 = new EO.WinForm.WebControl();
            this.webView1 = new EO.WebBrowser.WebView();


            this.SuspendLayout();
            // 
            // webControl1
            // 
            this.webControl1.BackColor = System.Drawing.Color.White;
            this.webControl1.Location = new System.Drawing.Point(-1, -1);
            this.webControl1.Name = "webControl1";
            this.webControl1.Size = new System.Drawing.Size(1133, 643);
            this.webControl1.TabIndex = 0;
            this.webControl1.Text = "webControl1";
            this.webControl1.WebView = this.webView1;
            this.webView1.ObjectForScripting = null;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1132, 640);
            this.Controls.Add(this.webControl1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InsulationBrowser";
            this.ShowIcon = false;
            this.Text = "Insulation";
            this.ResumeLayout(false);

        }



        #endregion

        /// <summary>
        /// Shape of the JSON that InsertProduct receives from the page: product-wide manufacturer,
        /// country and website, a free-form variantProperties object, and one Selection per group
        /// carrying the chosen product.
        /// </summary>
        public class ConnectData
        {
            public string manufactureName { get; set; }
            /// <summary>
            /// country is passed to ExtMethod.GetLanguage to choose both the template folder and
            /// the shared parameter language.
            /// </summary>
            public string country { get; set; }
            /// <summary>
            /// website and manufactureName are written to the manufacturer and URL type parameters
            /// of every insulation and lining type in the active document.
            /// </summary>
            public string website { get; set; }
            /// <summary>
            /// Deserialized without a fixed type, so AcousticRating is resolved at run time;
            /// InsertProduct writes it only when it is non-null.
            /// </summary>
            public dynamic variantProperties { get; set; }
            /// <summary>
            /// The representatives the page returns; their ids must be ones GetSelections handed
            /// out, since InsertProduct looks each one up in elementToGroupMap.
            /// </summary>
            public List<Selection> selections { get; set; }
        }

        /// <summary>
        /// Element kinds exchanged with the page. JsonConvert writes enums as their integer
        /// positions by default, so All is 0, Pipe is 2 and PipeFlex is 8; reordering or inserting
        /// members changes the numbers the page receives.
        /// </summary>
        public enum ElementEnumType
        {
            /// <summary>
            /// A family instance whose category matches none of the four fitting and accessory
            /// categories keeps this default value.
            /// </summary>
            All,
            Duct,
            Pipe,
            DuctAndPipe,
            DuctFitting,
            DuctAccessory,
            PipeFitting,
            PipeAccessory,
            PipeFlex
        }

        /// <summary>
        /// One element, or one group representative, exchanged with the page. GetSelections fills
        /// the sizes from the Revit values passed through ConvertFeetToMM and Round(2). The page
        /// fills the product fields, and InsertProduct copies them onto the whole group.
        /// </summary>
        public class Selection
        {
            /// <summary>
            /// Revit elementId
            /// </summary>
            public int id { get; set; }
            public ElementEnumType type { get; set; }
            public double diameter { get; set; }
            public double innerDiameter { get; set; }
            public double outerDiameter { get; set; }
            public string productCode { get; set; }
            public string productName { get; set; }
            public string variantCode { get; set; }
            public string thickness { get; set; }
            /// <summary>
            /// Set by GetSelections: 1 for pipes, flex pipes and round ducts, 2 for rectangular, 3
            /// for oval, and 4 for any other duct and for every family instance.
            /// </summary>
            public int shape { get; set; }
            public double height { get; set; }
            public double width { get; set; }
            public string material { get; set; }
            /// <summary>
            /// The value 2 selects duct lining in InsertProduct, and any other value creates
            /// insulation; pipes, pipe fittings and pipe accessories ignore it.
            /// </summary>
            public int insulationOrLining { get; set; }
        }

        /// <summary>
        /// Object exposed to the page's script. It keeps per-form state: the selected elements, the
        /// groups built by GetSelections, and the active document that InsertProduct captures for
        /// the connector walk in GetMaxThickness.
        /// </summary>
        private class InsertProductScripting : BaseCommand
        {
            /// <summary>
            /// Assigned by the form's constructor; InsertProduct and GetSelections use it to reach
            /// the active document.
            /// </summary>
            public UIApplication m_uiApplication;
            public Autodesk.Revit.ApplicationServices.Application m_application;
            /// <summary>
            /// The owning form, closed at the end of InsertProduct.
            /// </summary>
            private InsulationBrowser externalForm;
            /// <summary>
            /// Elements chosen in Revit when the form opened; GetSelections reads them in this
            /// order, and that order decides which element of a group becomes its representative.
            /// </summary>
            private List<Element> selectedElement;

            // Contains the Document that is currently active in the Revit user interface.
            public Autodesk.Revit.DB.Document ActiveUIDocumentDocument = null;
            /// <summary>
            /// Maps each group key to every Selection in that group, in selection order; the first
            /// entry of each list is the one returned to the page.
            /// </summary>
            private Dictionary<string, List<Selection>> groupMap  = new Dictionary<string, List<Selection>>();
            /// <summary>
            /// Maps each element id to its group key, so a representative id coming back from the
            /// page leads to its whole group. Add throws on a repeated id, so each element can
            /// appear only once, and GetSelections can run only once per instance.
            /// </summary>
            private Dictionary<int, string>  elementToGroupMap = new Dictionary<int, string>();


            public InsertProductScripting(InsulationBrowser form, List<Element> selectedElement)
            {
                this.externalForm = form;
                this.selectedElement = selectedElement;
            }

            public void RevitPluginAvailable()
            {
            }

            /// <summary>
            /// Returns the Revit version string, or null while m_application has not been assigned.
            /// </summary>
            public string revitVersion()
            {
                return this.m_application?.VersionNumber;
            }

            /// <summary>
            /// Reads the stored country text from the temp-path file named by Config.IPCountry, the
            /// same value the constructor uses to choose the site.
            /// </summary>
            public string GetIpCountry()
            {
                return Utils.ExtMethod.GetTextInTempPath(Config.IPCountry);
            }

            /// <summary>
            /// The page reads its session token from the temp-path file named by Config.UserToken,
            /// so a token stored by one form is available to the next one.
            /// </summary>
            public String GetUserToken()
            {
                return Utils.ExtMethod.GetTextInTempPath(Config.UserToken);
            }

            /// <summary>
            /// Writes the token the page supplies to the same temp-path file that GetUserToken
            /// reads.
            /// </summary>
            public void SetUserToken(string token)
            {
                Utils.ExtMethod.SetTextToTempPath(Config.UserToken, token);
            }

            /// <summary>
            /// Builds one Selection per selected element and groups elements whose key, made from
            /// kind, rounded size and material, is equal. It returns only the first Selection of
            /// each group as a JSON array. For example, two pipes with diameter 50, inner diameter
            /// 45, no outer-diameter parameter and material Steel both get the key
            /// pipe_50_45_0_Steel, so the page sees one entry while groupMap holds both.
            /// </summary>
            public string GetSelections()
            {
                List<Selection> selections = new List<Selection>();
                foreach(var element in selectedElement)
                {
                    // Elements that match none of the four branches keep this empty key and a
                    // default Selection, so they all fall into one group whose representative has
                    // id 0.
                    string key = "";
                    Selection selection = new Selection();
                    if (element is Pipe)
                    {
                        Pipe pipe = element as Pipe;
                        selection.id = pipe.Id.IntegerValue;
                        selection.type = ElementEnumType.Pipe;
                        selection.shape = 1;
                        selection.diameter = pipe.Diameter.ConvertFeetToMM().Round(2);
                        selection.material = GetMaterial(element);
                        // A parameter the element lacks comes back null and leaves the field at 0,
                        // which then appears as 0 in the key.
                        var innerDiameterParam = element.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM);
                        if(innerDiameterParam != null)
                        {
                            selection.innerDiameter = innerDiameterParam.AsDouble().ConvertFeetToMM().Round(2);
                        }
                        // Read through FABRICATION_DUCT_OUTER_DIA_LABEL_VAR; when the pipe has no
                        // such parameter, outerDiameter stays 0.
                        var outerDiameterParam = element.get_Parameter(BuiltInParameter.FABRICATION_DUCT_OUTER_DIA_LABEL_VAR);
                        if (outerDiameterParam != null)
                        {
                            selection.outerDiameter = outerDiameterParam.AsDouble().ConvertFeetToMM().Round(2);
                        }
                        // The key uses the rounded values, so two pipes whose sizes differ only
                        // after the second decimal share a group.
                        key = "pipe_" + selection.diameter + "_" + selection.innerDiameter + "_" + selection.outerDiameter + "_" + selection.material;
                    }
                    else if (element is FlexPipe)
                    {
                        FlexPipe pipe = element as FlexPipe;
                        selection.id = pipe.Id.IntegerValue;
                        selection.type = ElementEnumType.PipeFlex;
                        selection.shape = 1;
                        selection.diameter = pipe.Diameter.ConvertFeetToMM().Round(2);
                        // Flex pipes get an empty material and the same pipe_ key prefix, so a
                        // flex pipe and a pipe with identical sizes and an empty material share a
                        // group.
                        selection.material = "";
                        var innerDiameterParam = element.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM);
                        if (innerDiameterParam != null)
                        {
                            selection.innerDiameter = innerDiameterParam.AsDouble().ConvertFeetToMM().Round(2);
                        }
                        var outerDiameterParam = element.get_Parameter(BuiltInParameter.FABRICATION_DUCT_OUTER_DIA_LABEL_VAR);
                        if (outerDiameterParam != null)
                        {
                            selection.outerDiameter = outerDiameterParam.AsDouble().ConvertFeetToMM().Round(2);
                        }
                        key = "pipe_" + selection.diameter + "_" + selection.innerDiameter + "_" + selection.outerDiameter + "_" + selection.material;
                    }
                    else if (element is Duct)
                    {
                        Duct duct = element as Duct;
                        selection.id = duct.Id.IntegerValue;
                        selection.type = ElementEnumType.Duct;
                        // The duct type's family name decides the shape. CheckShape is tried with
                        // the round, rectangular and oval tip keys, in that order, and the first
                        // match wins.
                        var familyName = duct.DuctType.FamilyName;

                        selection.material = GetMaterial(element);
                        if (CheckShape("tip.duct.shape.round", familyName))
                        {
                            selection.shape = 1;
                            selection.diameter = duct.Diameter.ConvertFeetToMM().Round(2);
                            // Round ducts are keyed by diameter only; for example, a 400 round
                            // duct in Steel gets duct_1_400_Steel.
                            key = "duct_" + 1 + "_" + selection.diameter + "_" + selection.material;

                        }
                        else if (CheckShape("tip.duct.shape.rect", familyName))
                        {
                            selection.shape = 2;
                            selection.height = duct.Height.ConvertFeetToMM().Round(2);
                            selection.width = duct.Width.ConvertFeetToMM().Round(2);
                            // Rectangular keys put height before width, so 300 by 500 and 500 by
                            // 300 form separate groups.
                            key = "duct_" + 2 + "_" + selection.height + "_" + selection.width + "_" + selection.material;
                        }
                        else if (CheckShape("tip.duct.shape.oval", familyName))
                        {
                            selection.shape = 3;
                            selection.height = duct.Height.ConvertFeetToMM().Round(2);
                            selection.width = duct.Width.ConvertFeetToMM().Round(2);
                            key = "duct_" + 3 + "_" + selection.height + "_" + selection.width + "_" + selection.material;
                        }
                        else
                        {
                            // Ducts that match no shape get no size at all, so every such duct
                            // with the same material shares one group.
                            selection.shape = 4;
                            key = "duct_" + 4 + "_" + selection.material;
                        }
                    }
                    else if (element is FamilyInstance)
                    {
                        selection.id = element.Id.IntegerValue;
                        FamilyInstance familyInstance = element as FamilyInstance;
                        // The category ids are fetched from the active document, so they are
                        // compared with the instance's family category id.
                        var ductFittingCategoryId = Category.GetCategory(m_uiApplication.ActiveUIDocument.Document, BuiltInCategory.OST_DuctFitting).Id;
                        var ductAccessoryCategoryId = Category.GetCategory(m_uiApplication.ActiveUIDocument.Document, BuiltInCategory.OST_DuctAccessory).Id;
                        var pipeAccessoryCategoryId = Category.GetCategory(m_uiApplication.ActiveUIDocument.Document, BuiltInCategory.OST_PipeAccessory).Id;
                        var pipeFittingCategoryId = Category.GetCategory(m_uiApplication.ActiveUIDocument.Document, BuiltInCategory.OST_PipeFitting).Id;
                        var categoryId = familyInstance.Symbol.Family.FamilyCategory.Id;
                        // A category that matches none of the four leaves type at its default,
                        // All.
                        if (categoryId == ductFittingCategoryId)
                        {
                            selection.type = ElementEnumType.DuctFitting;
                        }
                        else if (categoryId == ductAccessoryCategoryId)
                        {
                            selection.type = ElementEnumType.DuctAccessory;
                        }
                        if(categoryId == pipeAccessoryCategoryId)
                        {
                            selection.type = ElementEnumType.PipeAccessory;
                        }
                        if (categoryId == pipeFittingCategoryId)
                        {
                            selection.type = ElementEnumType.PipeFitting;
                        }
                        selection.shape = 4;
                        selection.material = GetMaterial(element);
                        // Instances are grouped by kind and material only, whatever their size.
                        key = "instance_" + selection.type + "_" + selection.material;
                    }
                    // Only the first element with a new key becomes a representative in the
                    // returned list; later elements with that key join its group without appearing
                    // in the JSON.
                    if(!groupMap.ContainsKey(key))
                    {
                        groupMap.Add(key, new List<Selection>());
                        selections.Add(selection);
                    }
                    // The first element is also added to its own group list, so every group list
                    // contains its representative.
                    groupMap[key].Add(selection);
                    elementToGroupMap.Add(element.Id.IntegerValue,key);
                }

                // Serialized with default settings, so enum fields are sent as numbers.
                var result = JsonConvert.SerializeObject(selections);
                return result;
            }

            /// <summary>
            /// Stores the country the page chose in the temp-path file named by
            /// Config.SelectedCountry.
            /// </summary>
            public void SetPluginCountry(string country)
            {
                Utils.ExtMethod.SetTextToTempPath(Config.SelectedCountry, country);
            }

            /// <summary>
            /// Resolves a parameter display name through the string's GetInstanceParameterName
            /// extension.
            /// </summary>
            private string GetInstanceParameterName(string language, string name)
            {
                return name.GetInstanceParameterName();
            }

            /// <summary>
            /// Applies the products chosen on the page. It spreads each returned choice over its
            /// group and copies missing insulation and lining types from a template project. Then,
            /// inside one transaction, it replaces the insulation or lining on every grouped
            /// element and evens out fittings with SetMaxThickness. GetSelections must already have
            /// run on this instance, because its group maps are the only link from the returned ids
            /// to elements.
            /// </summary>
            public void InsertProduct(string products)
            {
                var product = JsonConvert.DeserializeObject<ConnectData>(products);
                var selections = product.selections;

                HashSet<string> productNames = new HashSet<string>();
                HashSet<ElementEnumType> types = new HashSet<ElementEnumType>();
                bool hasLining = false;
                List<Selection> allSelections = new List<Selection>();
                foreach (var selection in selections)
                {
                    // An id that GetSelections did not hand out throws KeyNotFoundException here,
                    // before the try block, so that exception leaves the method instead of
                    // reaching the dialog.
                    string key = elementToGroupMap[selection.id];
                    var currentSelections = groupMap[key];
                    // The types come from the returned selections, so which type categories get
                    // copied depends on the page sending back the type it received.
                    types.Add(selection.type);
                    // Every member of the group, including the representative itself, receives the
                    // same product, variant, thickness and lining choice.
                    foreach(var currentSelection in currentSelections)
                    {
                        currentSelection.productCode = selection.productCode;
                        currentSelection.productName = selection.productName;
                        currentSelection.variantCode = selection.variantCode;
                        currentSelection.thickness = selection.thickness;
                        currentSelection.insulationOrLining = selection.insulationOrLining;
                        // A single lining choice anywhere is enough to turn on lining type copying
                        // below.
                        if(selection.insulationOrLining == 2)
                        {
                            hasLining = true;
                        }
                        allSelections.Add(currentSelection);
                        // Product names double as type names: only template types whose name
                        // matches one of these are copied.
                        productNames.Add(selection.productName);
                    }
                }

                // The template path is InstallDataPath/template/<language for the
                // country>/insulation-<Revit version>.rvt, so each Revit version needs its own
                // template file. The opened document is closed in the finally block below.
                var doc = m_application.OpenDocumentFile(Path.Combine(Config.InstallDataPath, "template", ExtMethod.GetLanguage(product.country),"insulation-"+ m_application.VersionNumber +".rvt"));
                UIDocument sourceDoc = m_uiApplication.ActiveUIDocument;
                ActiveUIDocumentDocument = sourceDoc.Document;
                // Names of the insulation types already in the active document; types with these
                // names are not copied again. Dictionary.Add throws if two types in one category
                // share a name.
                Dictionary<string, ElementType> pipeInsulationTypes = new Dictionary<string, ElementType>();
                FilteredElementCollector collector = new FilteredElementCollector(sourceDoc.Document);
                collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_PipeInsulations);
                foreach (ElementType elementType in collector)
                {
                    pipeInsulationTypes.Add(elementType.Name, elementType);
                }

                Dictionary<string, ElementType> ductInsulationTypes = new Dictionary<string, ElementType>();
                collector = new FilteredElementCollector(sourceDoc.Document);
                collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_DuctInsulations);
                foreach (ElementType elementType in collector)
                {
                    ductInsulationTypes.Add(elementType.Name, elementType);
                }
                Dictionary<string, ElementType> liningTypes = new Dictionary<string, ElementType>();
                collector = new FilteredElementCollector(sourceDoc.Document);
                collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_DuctLinings);
                foreach (ElementType elementType in collector)
                {
                    liningTypes.Add(elementType.Name, elementType);
                }

                List<ElementId> pipeTypeIdsToCopy = new List<ElementId>();
                List<ElementId> ductTypeIdsToCopy = new List<ElementId>();
                List<ElementId> liningTypeIdsToCopy = new List<ElementId>();
                // Pipe insulation types are copied only when a returned selection is a pipe, flex
                // pipe, pipe fitting or pipe accessory.
                if (types.Contains(ElementEnumType.Pipe) || types.Contains(ElementEnumType.PipeFlex) || types.Contains(ElementEnumType.PipeFitting) || types.Contains(ElementEnumType.PipeAccessory))
                {
                    collector = new FilteredElementCollector(doc);
                    collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_PipeInsulations);
                    foreach (ElementType elementType in collector)
                    {
                        if (!pipeInsulationTypes.ContainsKey(elementType.Name) && productNames.Contains(elementType.Name))
                        {
                            pipeTypeIdsToCopy.Add(elementType.Id);
                        }
                    }
                }
                // Duct insulation types are looked for only when a returned selection is a duct,
                // duct fitting or duct accessory.
                if (types.Contains(ElementEnumType.Duct) || types.Contains(ElementEnumType.DuctFitting) || types.Contains(ElementEnumType.DuctAccessory))
                {
                    collector = new FilteredElementCollector(doc);
                    collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_DuctInsulations);
                    foreach (ElementType elementType in collector)
                    {
                        if (!ductInsulationTypes.ContainsKey(elementType.Name) && productNames.Contains(elementType.Name))
                        {
                            ductTypeIdsToCopy.Add(elementType.Id);
                        }
                    }

                }
                // Lining types are looked for only when at least one selection asked for lining.
                if (hasLining)
                {
                    collector = new FilteredElementCollector(doc);
                    collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_DuctLinings);
                    foreach (ElementType elementType in collector)
                    {
                        if (!liningTypes.ContainsKey(elementType.Name) && productNames.Contains(elementType.Name))
                        {
                            liningTypeIdsToCopy.Add(elementType.Id);

                        }
                    }
                }
                // Every model change, including shared parameter setup and type copying, happens
                // in this one transaction, so a failure anywhere rolls all of it back.
                Transaction trans = new Transaction(sourceDoc.Document, "t");
                try
                {

                    trans.Start();
                    // Shared parameters are set up before any insulation is created, ahead of the
                    // Product Code and Acoustic Rating lookups on the new elements.
                    SetSharedParametersFilename(m_application, ExtMethod.GetLanguage(product.country),sourceDoc);
                    // Each copy runs only when there is something to copy, and uses no transform
                    // and default copy options.
                    if (pipeTypeIdsToCopy.Count > 0)
                    {
                        ElementTransformUtils.CopyElements(doc, pipeTypeIdsToCopy, sourceDoc.Document, null, null);
                    }
                    if (ductTypeIdsToCopy.Count > 0)
                    {
                        ElementTransformUtils.CopyElements(doc, ductTypeIdsToCopy, sourceDoc.Document, null, null);
                    }
                    if (liningTypeIdsToCopy.Count > 0)
                    {
                        ElementTransformUtils.CopyElements(doc, liningTypeIdsToCopy, sourceDoc.Document, null, null);
                    }
                    // After copying, every pipe insulation type in the active document, old or
                    // new, receives this product's manufacturer and website, and is mapped by name
                    // to its id for the creation step below.
                    collector = new FilteredElementCollector(sourceDoc.Document);
                    collector.OfClass(typeof(ElementType)).OfCategory(BuiltInCategory.OST_PipeInsulations);
                    Dictionary<string, ElementId> pipeInsulationTypeIds = new Dictionary<string, ElementId>();
                    foreach (ElementType elementType in collector)
                    {
                        Parameter parameter = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                        if (parameter != null)
                            parameter.Set(product.manufactureName);
                        parameter = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_URL);
                        if (parameter != null)
                            parameter.Set(product.website);
                        pipeInsulationTypeIds.Add(elementType.Name, elementType.Id);
                    }
                    // The same pass is done for duct insulation types.
                    collector = new FilteredElementCollector(sourceDoc.Document);
                    collector.OfClass(typeof(ElementType));
                    collector.OfCategory(BuiltInCategory.OST_DuctInsulations);
                    Dictionary<string, ElementId> ductInsulationTypeIds = new Dictionary<string, ElementId>();
                    foreach (ElementType elementType in collector)
                    {
                        Parameter parameter = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                        if (parameter != null)
                            parameter.Set(product.manufactureName);
                        parameter = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_URL);
                        if (parameter != null)
                            parameter.Set(product.website);
                        ductInsulationTypeIds.Add(elementType.Name, elementType.Id);
                    }
                    // The same pass is done for lining types.
                    collector = new FilteredElementCollector(sourceDoc.Document);
                    collector.OfClass(typeof(ElementType));
                    collector.OfCategory(BuiltInCategory.OST_DuctLinings);
                    Dictionary<string, ElementId> liningTypeIds = new Dictionary<string, ElementId>();
                    foreach (ElementType elementType in collector)
                    {
                        Parameter parameter = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                        if (parameter != null)
                            parameter.Set(product.manufactureName);
                        parameter = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_URL);
                        if (parameter != null)
                            parameter.Set(product.website);
                        liningTypeIds.Add(elementType.Name, elementType.Id);
                    }
                    // Each grouped element loses its previous insulation or lining before a new
                    // one is created, so it never carries two. Thickness values are in
                    // millimetres, and dividing by 304.8 turns them into feet; for example, 25 mm
                    // becomes about 0.082.
                    foreach (Selection s in allSelections)
                    {
                        if (s.type == ElementEnumType.Pipe || s.type == ElementEnumType.PipeFlex)
                        {
                            ICollection<ElementId> previousPipeInsulationsIds = InsulationLiningBase.GetInsulationIds(sourceDoc.Document, new ElementId(s.id));
                            if (previousPipeInsulationsIds.Count > 0)
                            {
                                sourceDoc.Document.Delete(previousPipeInsulationsIds);
                            }
                            // For this one product code the thickness does not come from the page:
                            // GetThickness picks it from the product's spreadsheet by outer
                            // diameter, and GetCodeSpecial picks the matching product code.
                            if ("ArmaFlex Class 1 - Tube".Equals(s.productCode))
                            {
                                // The name lookup throws when no type named after the product
                                // exists, and the catch below then rolls back the whole
                                // transaction.
                                var pipeInsulation = PipeInsulation.Create(sourceDoc.Document, new ElementId(s.id), pipeInsulationTypeIds[s.productName], this.GetThickness(s.productCode, s.variantCode, s.outerDiameter) / 304.8);
                                var pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (pipe_para != null)
                                {
                                    pipe_para.Set(this.GetCodeSpecial(s.productCode, s.variantCode, s.outerDiameter));
                                }
                                pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                // AcousticRating is read from the dynamic variantProperties, so
                                // every element in this call gets the same rating.
                                if (pipe_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    pipe_para.Set(product.variantProperties.AcousticRating.ToString());
                                }
                            }
                            else
                            {
                                // Other products use the thickness text from the page, which must
                                // parse as a number. GetCode maps that thickness and the outer
                                // diameter to a code through the product's spreadsheet when one
                                // exists.
                                var pipeInsulation = PipeInsulation.Create(sourceDoc.Document, new ElementId(s.id), pipeInsulationTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                var pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (pipe_para != null)
                                {
                                    pipe_para.Set(this.GetCode(s.productCode,Convert.ToDouble(s.thickness),s.outerDiameter, s.variantCode));
                                }
                                pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                if (pipe_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    pipe_para.Set(product.variantProperties.AcousticRating.ToString());
                                }
                            }

                        }
                        else if (s.type == ElementEnumType.Duct)
                        {
                            ICollection<ElementId> previousDuctLiningIds;
                            // The value 2 means lining: existing lining is removed and a
                            // DuctLining is created. Otherwise existing insulation is removed and
                            // a DuctInsulation is created. In both cases the variant code is
                            // written directly as the product code.
                            if (s.insulationOrLining == 2)
                            {
                                previousDuctLiningIds = InsulationLiningBase.GetLiningIds(sourceDoc.Document, new ElementId(s.id));
                                if (previousDuctLiningIds.Count > 0)
                                {
                                    sourceDoc.Document.Delete(previousDuctLiningIds);
                                }

                                var ductLining = DuctLining.Create(sourceDoc.Document, new ElementId(s.id), liningTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                var duct_para = ductLining.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (duct_para != null)
                                {
                                    duct_para.Set(s.variantCode);
                                }
                                duct_para = ductLining.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                if (duct_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    duct_para.Set(product.variantProperties.AcousticRating.ToString());
                                }
                            }
                            else
                            {
                                previousDuctLiningIds = InsulationLiningBase.GetInsulationIds(sourceDoc.Document, new ElementId(s.id));
                                if (previousDuctLiningIds.Count > 0)
                                {
                                    sourceDoc.Document.Delete(previousDuctLiningIds);
                                }
                                var ductInsulation = DuctInsulation.Create(sourceDoc.Document, new ElementId(s.id), ductInsulationTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                var duct_para = ductInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (duct_para != null)
                                {
                                    duct_para.Set(s.variantCode);
                                }
                                duct_para = ductInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                if (duct_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    duct_para.Set(product.variantProperties.AcousticRating.ToString());
                                }

                            }
                        }
                        else if (s.type == ElementEnumType.DuctFitting || s.type == ElementEnumType.DuctAccessory)
                        {

                            // Duct fittings and duct accessories follow the same
                            // lining-or-insulation choice as straight ducts.
                            if (s.insulationOrLining == 2)
                            {
                                ICollection<ElementId> previousDuctLiningIds = InsulationLiningBase.GetLiningIds(sourceDoc.Document, new ElementId(s.id));
                                if (previousDuctLiningIds.Count > 0)
                                {
                                    sourceDoc.Document.Delete(previousDuctLiningIds);
                                }

                                var ductLining = DuctLining.Create(sourceDoc.Document, new ElementId(s.id), liningTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                var duct_para = ductLining.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (duct_para != null)
                                {
                                    duct_para.Set(s.variantCode);
                                }
                                duct_para = ductLining.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                if (duct_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    duct_para.Set(product.variantProperties.AcousticRating.ToString());
                                }

                            }
                            else
                            {
                                ICollection<ElementId> previousInsulationIds = InsulationLiningBase.GetInsulationIds(sourceDoc.Document, new ElementId(s.id));
                                if (previousInsulationIds.Count > 0)
                                {
                                    sourceDoc.Document.Delete(previousInsulationIds);
                                }
                                var ductInsulation = DuctInsulation.Create(sourceDoc.Document, new ElementId(s.id), ductInsulationTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                var duct_para = ductInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (duct_para != null)
                                {
                                    duct_para.Set(s.variantCode);
                                }
                                duct_para = ductInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                if (duct_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    duct_para.Set(product.variantProperties.AcousticRating.ToString());
                                }
                            }
                        }
                        else if (s.type == ElementEnumType.PipeFitting || s.type == ElementEnumType.PipeAccessory)
                        {
                            // Pipe fittings and pipe accessories always get pipe insulation, and
                            // insulationOrLining is not consulted.
                            ICollection<ElementId> previousInsulationIds = InsulationLiningBase.GetInsulationIds(sourceDoc.Document, new ElementId(s.id));
                            if (previousInsulationIds.Count > 0)
                            {
                                sourceDoc.Document.Delete(previousInsulationIds);
                            }
                            if ("ArmaFlex Class 1 - Tube".Equals(s.productCode))
                            {
                                // A range such as 13-19 keeps only 13. A dash in first position is
                                // not treated as a range, because IndexOf must be above 0. The
                                // trimmed value is written back into the Selection.
                                if (s.thickness.IndexOf('-') > 0)
                                {
                                    s.thickness = s.thickness.Substring(0, s.thickness.IndexOf('-'));
                                    var pipeInsulation = PipeInsulation.Create(sourceDoc.Document, new ElementId(s.id), pipeInsulationTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                    var pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                    if (pipe_para != null)
                                    {
                                        pipe_para.Set(s.variantCode);
                                    }
                                    pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                    if (pipe_para != null && product.variantProperties.AcousticRating != null)
                                    {
                                        pipe_para.Set(product.variantProperties.AcousticRating.ToString());
                                    }
                                }
                                else
                                {
                                    var pipeInsulation = PipeInsulation.Create(sourceDoc.Document, new ElementId(s.id), pipeInsulationTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                    var pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                    if (pipe_para != null)
                                    {
                                        pipe_para.Set(s.variantCode);
                                    }
                                    pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                    if (pipe_para != null && product.variantProperties.AcousticRating != null)
                                    {
                                        pipe_para.Set(product.variantProperties.AcousticRating.ToString());
                                    }
                                }
                            }
                            else
                            {
                                var pipeInsulation = PipeInsulation.Create(sourceDoc.Document, new ElementId(s.id), pipeInsulationTypeIds[s.productName], Convert.ToDouble(s.thickness) / 304.8);
                                var pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Product Code"));
                                if (pipe_para != null)
                                {
                                    pipe_para.Set(s.variantCode);
                                }
                                pipe_para = pipeInsulation.LookupParameter(GetInstanceParameterName(ExtMethod.GetLanguage(product.country), "Acoustic Rating"));
                                if (pipe_para != null && product.variantProperties.AcousticRating != null)
                                {
                                    pipe_para.Set(product.variantProperties.AcousticRating.ToString());
                                }
                            }
                        }
                    }
                    // Fittings and accessories are the grouped elements that are not pipes, ducts
                    // or flex pipes; each is then re-insulated to match its thickest insulated
                    // neighbour.
                    var fittingSelections = allSelections.Where(x => !(Utils.RevitExtMethod.GetElement(sourceDoc.Document, x.id) is Pipe) && !(Utils.RevitExtMethod.GetElement(sourceDoc.Document, x.id) is Duct) && !(Utils.RevitExtMethod.GetElement(sourceDoc.Document, x.id) is FlexPipe)).ToList();

                    // Collects every fitting already reached by an earlier walk, so a chain of
                    // connected fittings is handled once, starting from whichever of them comes
                    // first in allSelections.
                    List<int> ids = new List<int>();
                    foreach (var s in fittingSelections)
                    {
                        if(ids.Contains(s.id))
                        {
                            continue;
                        }
                        List<int> familyInstanceIDs = new List<int>();
                        this.SetMaxThickness(Utils.RevitExtMethod.GetElement(sourceDoc.Document, s.id) as FamilyInstance,sourceDoc.Document, s,  familyInstanceIDs, allSelections);
                        ids.AddRange(familyInstanceIDs);
                    }
                    // Commits only after every element and fitting chain is done.
                    trans.Commit();
                }
                catch (Exception e)
                {
                    // Rolls back only when the transaction actually started, then shows the
                    // exception message in a TaskDialog titled from tip.title.
                    if (trans.GetStatus() == TransactionStatus.Started)
                    {
                        trans.RollBack();
                    }
                    TaskDialog.Show(InsulationApp.UIProperties["tip.title"].ToString(), e.Message);
                }
                finally
                {
                    // The template is closed whether or not insulation was written, and any error
                    // while closing it is ignored.
                    try
                    {
                        doc.Close();
                    }
                    catch (Exception)
                    {
                        
                    }
                }

                // Closes the page's view and then the form, including after a failure that was
                // reported in the dialog.
                externalForm.webControl1.WebView.Close(false);
                externalForm.Close();
            }


            /// <summary>
            /// One spreadsheet row: thickness from column 0, outer diameter from column 1 and code
            /// from column 2.
            /// </summary>
            public class CodeItem
            {
                public double od { get; set; }
                public string code { get; set; }
                public double thickness { get; set; }
            }

            /// <summary>
            /// Looks up the insulation thickness for an outer diameter from Spec/&lt;className
            /// without slashes&gt;.xlsx. Rows are grouped by the start of their code, and the group
            /// named by variantCode is searched in sheet order, treating it as ascending by
            /// diameter. Every row from 0 to LastRowNum must have numeric thickness and diameter
            /// cells and a text code.
            /// </summary>
            public double GetThickness(string className, string variantCode, double od)
            {
                FileStream fileReader = new FileStream(Path.Combine(Config.InstallDataPath, "Spec", className.Replace("/", "") + ".xlsx"),
                     FileMode.Open, FileAccess.Read);
                var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(fileReader);
                ISheet sheet = workbook.GetSheetAt(0);
                var lastRowNum = sheet.LastRowNum;
                Dictionary<string, List<CodeItem>> codeItems = new Dictionary<string, List<CodeItem>>();
                for (var i = 0; i <= lastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);
                    double thickness = row.GetCell(0).NumericCellValue;
                    double val = row.GetCell(1).NumericCellValue;
                    string code = row.GetCell(2).StringCellValue;
                    // Keeps the code up to and including the first character after the first dash;
                    // for example, XY-9Z becomes XY-9. A code without a dash keeps only its first
                    // character, because IndexOf returns -1.
                    code = code.Substring(0, code.IndexOf('-') + 2);
                    if (!codeItems.ContainsKey(code))
                    {
                        codeItems.Add(code, new List<CodeItem>());
                    }
                    codeItems[code].Add(new CodeItem() { thickness = thickness, od = val, code = row.GetCell(2).StringCellValue });
                }
                var list = codeItems[variantCode];
                // A diameter above the last row takes the last row's thickness, and a diameter at
                // or below the first row takes the first row's thickness.
                if (od > list[list.Count - 1].od)
                {
                    return list[list.Count - 1].thickness;
                }else if(od<=list[0].od)
                {
                    return list[0].thickness;
                }
                // Inside a bracket the upper row wins unless od is more than 3 below that row's
                // diameter. With rows at 20 and 30, od 26 gives the lower row's thickness because
                // 26 is under 27, while od 28 gives the upper row's thickness.
                for (var i = 0; i < list.Count; i++)
                {
                    if (od > list[i].od && od <= list[i + 1].od)
                    {
                        if(od < list[i + 1].od-3)
                        return list[i].thickness;
                        return list[i + 1].thickness;
                    }
                }
                // Reached only when no bracket matched, which gives a thickness of 0.
                return 0;
            }
            /// <summary>
            /// Reads the same spreadsheet with the same grouping as GetThickness but returns codes.
            /// It gives the first row's full code at or below the first diameter, the upper row's
            /// full code when od is within 3 of it, and variantCode itself otherwise. Any failure,
            /// such as a missing file or an unknown variantCode, returns an empty string.
            /// </summary>
            public string GetCodeSpecial(string className, string variantCode, double od)
            {
                try
                {
                    FileStream fileReader = new FileStream(Path.Combine(Config.InstallDataPath, "Spec", className.Replace("/", "") + ".xlsx"),
                         FileMode.Open, FileAccess.Read);
                    var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(fileReader);
                    ISheet sheet = workbook.GetSheetAt(0);
                    var lastRowNum = sheet.LastRowNum;
                    Dictionary<string, List<CodeItem>> codeItems = new Dictionary<string, List<CodeItem>>();
                    for (var i = 0; i <= lastRowNum; i++)
                    {
                        IRow row = sheet.GetRow(i);
                        double thickness = row.GetCell(0).NumericCellValue;
                        double val = row.GetCell(1).NumericCellValue;
                        string code = row.GetCell(2).StringCellValue;
                        code = code.Substring(0, code.IndexOf('-') + 2);
                        if (!codeItems.ContainsKey(code))
                        {
                            codeItems.Add(code, new List<CodeItem>());
                        }
                        codeItems[code].Add(new CodeItem() { thickness = thickness, od = val, code = row.GetCell(2).StringCellValue });
                    }
                    var list = codeItems[variantCode];
                    if (od > list[list.Count - 1].od)
                    {
                        return variantCode;
                    }
                    else if (od <= list[0].od)
                    {
                        return list[0].code;
                    }
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (od > list[i].od && od <= list[i + 1].od)
                        {
                            if (od < list[i + 1].od - 3)
                                return variantCode;
                            return list[i + 1].code;
                        }
                    }
                }
                catch (Exception)
                {

                }
                return "";
            }
            /// <summary>
            /// Maps a thickness and outer diameter to a product code using Spec/&lt;className
            /// without slashes&gt;.xlsx. Rows are grouped by the thickness in column 0 and searched
            /// by the diameter in column 1. A missing file returns variantCode unchanged; a
            /// thickness absent from the sheet, or any other failure, returns an empty string.
            /// </summary>
            public string GetCode(string className, double thickness, double od, string variantCode)
            {
                if (!File.Exists(Path.Combine(Config.InstallDataPath, "Spec", className.Replace("/", "") + ".xlsx")))
                {
                    return variantCode;
                }
                try
                {
                    FileStream fileReader = new FileStream(Path.Combine(Config.InstallDataPath, "Spec", className.Replace("/", "") + ".xlsx"),
                         FileMode.Open, FileAccess.Read);
                    var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(fileReader);
                    ISheet sheet = workbook.GetSheetAt(0);
                    var lastRowNum = sheet.LastRowNum;
                    Dictionary<double, List<CodeItem>> codeItems = new Dictionary<double, List<CodeItem>>();
                    for (var i = 0; i <= lastRowNum; i++)
                    {
                        IRow row = sheet.GetRow(i);
                        double rowThickness = Insulation.Utils.ExtMethod.ToDouble(row.GetCell(0).ToString());
                        double val = Insulation.Utils.ExtMethod.ToDouble(row.GetCell(1).ToString());
                        string code = row.GetCell(2).ToString();
                        if (!codeItems.ContainsKey(rowThickness))
                        {
                            codeItems.Add(rowThickness, new List<CodeItem>());
                        }
                        codeItems[rowThickness].Add(new CodeItem() { od = val, code = code });
                    }
                    // The group for this thickness is searched like GetCodeSpecial: variantCode
                    // above the last diameter, and the first row's code at or below the first
                    // diameter.
                    var list = codeItems[thickness];
                    if (od > list[list.Count - 1].od)
                    {
                        return variantCode;
                    }
                    else if (od <= list[0].od)
                    {
                        return list[0].code;
                    }

                    for (var i = 0; i < list.Count; i++)
                    {
                        if (od > list[i].od && od <= list[i + 1].od)
                        {
                            // With rows at 40 and 50, od 48 returns the code of the 50 row, while
                            // od 45 returns variantCode because 45 is under 47.
                            if (od < list[i + 1].od - 3)
                                return variantCode;
                            return list[i + 1].code;
                        }
                    }
                }
                catch (Exception)
                {

                }
                return "";
            }
            /// <summary>
            /// Gives every fitting reached from familyInstance the insulation type and thickness of
            /// the element that GetMaxThickness picks, plus the product code of the selection that
            /// started the walk. The caller passes an empty familyInstanceIDs list, GetMaxThickness
            /// fills it with every fitting it visits, and the caller then marks them all as done.
            /// </summary>
            private void SetMaxThickness(FamilyInstance familyInstance, Autodesk.Revit.DB.Document document, Selection selection, List<int> familyInstanceIDs, List<Selection> selections)
            {
                Element maxElement = this.GetMaxThickness(familyInstance, familyInstanceIDs, selections);
                // No insulated neighbour was found, so these fittings keep the insulation
                // InsertProduct already gave them.
                if (maxElement == null) return;

                ICollection<ElementId> previousPipeInsulationsIds = InsulationLiningBase.GetInsulationIds(document, maxElement.Id);
                // GetMaxThickness returns only elements with at least one insulation, so a first
                // id exists. That insulation's thickness, type and Acoustic Rating are copied to
                // every fitting.
                var element = document.GetElement(previousPipeInsulationsIds.FirstOrDefault());
                // Anything that is not a DuctInsulation is read as a PipeInsulation.
                var thickness = (element is DuctInsulation) ? (element as DuctInsulation).Thickness : (element as PipeInsulation).Thickness;
                Parameter acousticRating = element.LookupParameter("Acoustic Rating".GetInstanceParameterName());
                ElementId typeId = element.GetTypeId();
                string productCode = selection.variantCode;

                // Each visited fitting, including the starting one, loses its existing insulation
                // and gets a new one with the chosen element's type and thickness.
                foreach (var id in familyInstanceIDs)
                {
                    previousPipeInsulationsIds = InsulationLiningBase.GetInsulationIds(document, new ElementId(id));
                    if (previousPipeInsulationsIds.Count > 0) document.Delete(previousPipeInsulationsIds);
                    if (element is DuctInsulation)
                    {
                        var ductInsulation = DuctInsulation.Create(document, new ElementId(id), typeId, thickness);
                        ductInsulation.SetParameter("Product Code".GetInstanceParameterName(), productCode);
                        ductInsulation.SetParameter("Acoustic Rating".GetInstanceParameterName(), acousticRating?.AsString());
                    }
                    else
                    {
                        
                        var pipeInsulation = PipeInsulation.Create(document, new ElementId(id), typeId, thickness);
                        pipeInsulation.SetParameter("Product Code".GetInstanceParameterName(), productCode);
                        pipeInsulation.SetParameter("Acoustic Rating".GetInstanceParameterName(), acousticRating?.AsString());
                    }
                }
           
            }
            /// <summary>
            /// Walks the connector graph outward from familyInstance and returns the element with
            /// the thickest first insulation. Candidates are connected ducts, pipes and flex pipes,
            /// plus the elements found through connected fittings. Every fitting entered is added
            /// to familyInstanceIDs, which also stops the walk from revisiting a fitting. Elements
            /// without insulation are never returned, and null means none was found.
            /// </summary>
            private Element GetMaxThickness(FamilyInstance familyInstance,List<int> familyInstanceIDs,List<Selection> selections)
            {
                // Appends a trace line naming the fitting to the temp-path file named by
                // Config.Exception.
                ExtMethod.SetTextToTempPath(Config.Exception,"SetMaxThickness  " + familyInstance.Name + " ",true);
                Element selElement = null;
                List<Element> connectedElements = new List<Element>();
                if (familyInstanceIDs == null)
                    familyInstanceIDs = new List<int>();
                familyInstanceIDs.Add(familyInstance.Id.IntegerValue);
                ConnectorSetIterator csiter = familyInstance.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                while (csiter.MoveNext())
                {
                    Connector con = csiter.Current as Connector;
                    if (con.IsConnected)
                    {
                        var cs = con.AllRefs;
                        ConnectorSetIterator iter = cs.ForwardIterator();
                        while (iter.MoveNext())
                        {
                            Connector connected = iter.Current as Connector;
                            // A connector's AllRefs can include connectors of its own element;
                            // those are skipped by comparing owner unique ids.
                            if (connected != null && connected.Owner.UniqueId != con.Owner.UniqueId)
                            {
                                // Because && binds tighter than ||, an End connector is followed
                                // only when its owner is among the selections, while Curve and
                                // Physical connectors are followed whatever their owner.
                                if ((selections.Any((Selection x) => x.id == connected.Owner.Id.IntegerValue)
                                 && connected.ConnectorType == ConnectorType.End)
                                  || connected.ConnectorType == ConnectorType.Curve || connected.ConnectorType == ConnectorType.Physical)
                                {
                                    // Only fittings that pass IsFitting against
                                    // ActiveUIDocumentDocument are entered, and InsertProduct sets
                                    // that document before any walk. A nested fitting's best
                                    // element then competes with the candidates at this level.
                                    if (connected.Owner is FamilyInstance && !familyInstanceIDs.Contains(connected.Owner.Id.IntegerValue)
                                        && IsFitting(connected.Owner as FamilyInstance,ActiveUIDocumentDocument))
                                    {
                                        var element = this.GetMaxThickness(connected.Owner as FamilyInstance, familyInstanceIDs, selections);
                                        if (element != null) connectedElements.Add(element);
                                    }
                                    else if (connected.Owner is Duct || connected.Owner is Pipe || connected.Owner is FlexPipe)
                                    {
                                        // A straight run ends the walk on that branch and becomes
                                        // a candidate itself.
                                        connectedElements.Add(connected.Owner);
                                    }
                                }
                            }
                        }
                    }
                }
                // The comparison is strict, so among equal thicknesses the first candidate found
                // is kept; for example, candidates with 25, 40 and 40 yield the first 40.
                double thickness = 0;
                foreach(var connectedElement in connectedElements)
                {
                    var insulationIds = InsulationLiningBase.GetInsulationIds(ActiveUIDocumentDocument, connectedElement.Id);
                    if(insulationIds.Count>0)
                    {
                        var insulation = ActiveUIDocumentDocument.GetElement(insulationIds.FirstOrDefault());
                        // Thickness is in Revit's internal units, the same units SetMaxThickness
                        // passes on to Create.
                        var insulationThickness = (insulation is DuctInsulation)? (insulation as DuctInsulation).Thickness:(insulation as PipeInsulation).Thickness;
                        if (selElement == null)
                        {
                            selElement = connectedElement;
                            thickness = insulationThickness;
                        }
                        if (insulationThickness > thickness)
                        {
                            selElement = connectedElement;
                            thickness = insulationThickness;
                        }
                    }
                }
                return selElement;
            }
        }
    }
}
