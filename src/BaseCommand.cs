using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Insulation.Model;
using Insulation.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace Insulation
{
    /// <summary>
    /// The steps the command and the product window share: versions, data, country, UI strings,
    /// the selection and the shared parameters.
    /// </summary>
    public class BaseCommand
    {
        private static readonly BuiltInCategory[] FittingCategories = { BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory };
        private static readonly BuiltInCategory[] InsulationCategories = { BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_DuctLinings };

        /// <summary>
        /// Fills the path fields of Config that are still empty.
        /// </summary>
        public BaseCommand()
        {
            if (string.IsNullOrEmpty(Config.InsulationData))
            {
                Config.InsulationData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Insulation");
            }
            if (string.IsNullOrEmpty(Config.PluginInstallPath))
            {
                Config.PluginInstallPath = Config.InsulationData;
            }
            if (string.IsNullOrEmpty(Config.InstallDataPath))
            {
                Config.InstallDataPath = Path.Combine(Config.InsulationData, "Data");
            }
        }

        /// <summary>
        /// The local versions: the data version kept after an update; the plugin version is this assembly's.
        /// </summary>
        private static string VersionFile => Path.Combine(Config.InsulationData, "Version.config");

        private static WebClient NewWebClient()
        {
            return new WebClient { Encoding = Encoding.UTF8 };
        }

        /// <summary>
        /// Reads the server's versions once per session and offers a newer plugin; without a reply
        /// ServerVersion stays null and the command goes on.
        /// </summary>
        public void InitVersion()
        {
            if (Config.HasCheckPluginVersion)
            {
                return;
            }
            Config.HasCheckPluginVersion = true;
            if (File.Exists(VersionFile))
            {
                Config.CurrentVersion = JsonConvert.DeserializeObject<VersionModel>(File.ReadAllText(VersionFile));
            }
            Config.CurrentVersion.PluginVersion = typeof(BaseCommand).Assembly.GetName().Version.ToString();
            try
            {
                using (var client = NewWebClient())
                {
                    Config.ServerVersion = JsonConvert.DeserializeObject<VersionModel>(client.DownloadString(Config.GetVersionUrl));
                    if (new Version(Config.ServerVersion.PluginVersion) > new Version(Config.CurrentVersion.PluginVersion))
                    {
                        $"Version {Config.ServerVersion.PluginVersion} of the plugin is available. Download and install it now?".Message("Insulation", () =>
                        {
                            var installer = Path.Combine(Config.PluginInstallPath, Config.PluginInstallerName);
                            Directory.CreateDirectory(Config.PluginInstallPath);
                            client.DownloadFile(Config.ServerVersion.PluginUrl, installer);
                            return Process.Start(installer);
                        }, () => null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unpacks the server's data package into InstallDataPath and keeps its version; with
        /// checkVersion only when the server's data version differs from the local one.
        /// </summary>
        public void UpdateData(bool checkVersion)
        {
            var serverVersion = Config.ServerVersion;
            if (serverVersion == null || (checkVersion && serverVersion.DataVersion == Config.CurrentVersion.DataVersion))
            {
                return;
            }
            try
            {
                var package = Path.GetTempFileName();
                using (var client = NewWebClient())
                {
                    client.DownloadFile(serverVersion.DataUrl, package);
                }
                if (Directory.Exists(Config.InstallDataPath))
                {
                    Directory.Delete(Config.InstallDataPath, true);
                }
                ZipFile.ExtractToDirectory(package, Config.InstallDataPath);
                File.Delete(package);
                Config.CurrentVersion.DataVersion = serverVersion.DataVersion;
                File.WriteAllText(VersionFile, JsonConvert.SerializeObject(Config.CurrentVersion));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the country the server sees the user in; without a reply the one kept before stays.
        /// </summary>
        public string InitIpCountry()
        {
            try
            {
                using (var client = NewWebClient())
                {
                    ExtMethod.SetTextToTempPath(Config.IPCountry, client.DownloadString(Config.GetCurrentCountryUrl));
                }
            }
            catch (Exception)
            {
            }
            return ExtMethod.GetTextInTempPath(Config.IPCountry);
        }

        /// <summary>
        /// Loads the market areas and gives the country the user chose on the product page.
        /// </summary>
        public string InitSelectedCountry()
        {
            try
            {
                using (var client = NewWebClient())
                {
                    Config.MarketArea = JsonConvert.DeserializeObject<List<MarketAreaModel>>(client.DownloadString(Config.GetConfigUrl));
                }
            }
            catch (Exception)
            {
            }
            return ExtMethod.GetTextInTempPath(Config.SelectedCountry);
        }

        /// <summary>
        /// Reads the UI strings of Revit's UI language (key=value lines), English when the language has none.
        /// </summary>
        public void InitUIProperties(ExternalCommandData commandData)
        {
            var folder = Path.Combine(Path.GetDirectoryName(typeof(BaseCommand).Assembly.Location), "Resources");
            var file = Path.Combine(folder, commandData.Application.Application.Language + ".properties");
            if (!File.Exists(file))
            {
                file = Path.Combine(folder, LanguageType.English_USA + ".properties");
            }
            InsulationApp.UIProperties.Clear();
            foreach (var line in File.ReadAllLines(file))
            {
                var index = line.IndexOf('=');
                if (index > 0)
                {
                    InsulationApp.UIProperties[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Adds the pipes, flex pipes, ducts and duct/pipe fittings and accessories among the ids to
        /// elementList; true when any of them already carries insulation or lining.
        /// </summary>
        public bool GetSelectedElementsForInsulation(List<Element> elementList, ICollection<ElementId> elementIds, ExternalCommandData commandData)
        {
            var document = commandData.Application.ActiveUIDocument.Document;
            var hasInsulation = false;
            foreach (var id in elementIds)
            {
                var element = document.GetElement(id);
                if (element is Pipe || element is FlexPipe || element is Duct || (element is FamilyInstance familyInstance && IsFitting(familyInstance, document)))
                {
                    elementList.Add(element);
                    hasInsulation |= InsulationLiningBase.GetInsulationIds(document, id).Count > 0 || InsulationLiningBase.GetLiningIds(document, id).Count > 0;
                }
            }
            return hasInsulation;
        }

        public string GetMaterial(Element element)
        {
            return element.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM)?.AsValueString() ?? "";
        }

        /// <summary>
        /// Whether the duct type's family name is the shape's name in the UI strings.
        /// </summary>
        public bool CheckShape(string key, string familyName)
        {
            return InsulationApp.UIProperties[key].ToString() == familyName;
        }

        /// <summary>
        /// Points Revit at the language's shared parameter file and binds its parameters as instance
        /// parameters of pipe insulation, duct insulation and duct lining where they are not bound yet.
        /// </summary>
        public void SetSharedParametersFilename(Application application, string language, UIDocument uiDocument)
        {
            application.SharedParametersFilename = Path.Combine(Config.InstallDataPath, "SharedParameters", language + ".txt");
            var definitionFile = application.OpenSharedParameterFile();
            if (definitionFile == null)
            {
                return;
            }
            var document = uiDocument.Document;
            var categories = new CategorySet();
            foreach (var category in InsulationCategories)
            {
                categories.Insert(Category.GetCategory(document, category));
            }
            foreach (var definition in definitionFile.Groups.SelectMany(g => g.Definitions))
            {
                if (!document.ParameterBindings.Contains(definition))
                {
                    document.ParameterBindings.Insert(definition, new InstanceBinding(categories));
                }
            }
        }

        /// <summary>
        /// Duct and pipe fittings and accessories: the family instances that carry insulation.
        /// </summary>
        public bool IsFitting(FamilyInstance familyInstance, Document document)
        {
            var categoryId = familyInstance.Symbol.Family.FamilyCategory.Id;
            return FittingCategories.Any(c => Category.GetCategory(document, c).Id == categoryId);
        }
    }
}
