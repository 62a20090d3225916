/*
 * Exercises the version check made against a service from Program.StartService: data unpacking,
 * the plugin update offer, running without the service, and which site the page loads. Config is
 * static, so resetting HasCheckPluginVersion and CurrentVersion between runs makes the next run
 * check again.
 */
using Autodesk.Revit.UI;
using Host;
using Insulation.Utils;
using Newtonsoft.Json;
using System.IO;
using Xunit;

namespace Insulation.Tests
{
    public class ServiceTests : TestBase
    {
        [Fact]
        public void A_new_data_version_is_unpacked_and_kept_and_an_equal_one_downloads_nothing()
        {
            using (Program.StartService("United Kingdom"))
            {
                Program.RunAddin(NoProject());
                // The first run unpacks the served data, English template included, under
                // InstallDataPath.
                Assert.True(File.Exists(Path.Combine(Config.InstallDataPath, "template", "en", "insulation-2024.rvt")));
                var marker = Path.Combine(Config.InstallDataPath, "marker");
                // This is a file of the test's own in the data folder; its survival shows that the
                // equal data version downloaded nothing.
                File.WriteAllText(marker, "");
                Config.HasCheckPluginVersion = false;
                Config.CurrentVersion = new VersionModel();
                Program.RunAddin(NoProject());
                Assert.Equal("1", Config.CurrentVersion.DataVersion);
                Assert.True(File.Exists(marker));
            }
        }

        [Fact]
        public void A_newer_plugin_is_offered_and_only_Ok_downloads_the_installer()
        {
            var folder = Path.Combine(Config.InsulationData, "service");
            Directory.CreateDirectory(folder);
            // The served version.json announces plugin 9.0.0, and the installer file is what Ok
            // should download.
            File.WriteAllText(Path.Combine(folder, "version.json"), "{ \"PluginVersion\": \"9.0.0\", \"DataVersion\": \"1\" }");
            File.WriteAllText(Path.Combine(folder, "installer"), "installer");
            using (Program.StartService("United Kingdom", folder))
            {
                Answer("cancel");
                Program.RunAddin(NoProject());
                Assert.Contains("Version 9.0.0 of the plugin is available", Output.ToString());
                var installer = Path.Combine(Config.PluginInstallPath, Config.PluginInstallerName);
                // Cancel leaves no installer behind.
                Assert.False(File.Exists(installer));
                Config.HasCheckPluginVersion = false;
                Answer("ok");
                Program.RunAddin(NoProject());
                Assert.Equal("installer", File.ReadAllText(installer));
            }
        }

        [Fact]
        public void Without_the_service_the_command_still_reaches_its_guards()
        {
            using (Program.StartService("United Kingdom"))
            {
            }
            Assert.Equal(Result.Succeeded, Program.RunAddin(NoProject()));
            Assert.Null(Config.ServerVersion);
            Assert.Contains("Please open a project first.", Output.ToString());
        }

        [Fact]
        public void China_loads_the_China_site_and_other_countries_the_global_one()
        {
            foreach (var (country, site) in new[] { ("China", "https://insulation-cn.example/?v="), ("United Kingdom", "https://insulation.example/?v=") })
            {
                using (Program.StartService(country))
                {
                    string url = null;
                    Program.RunAddin(Program.BuildModel(), v => url = v.Url);
                    // Only the China country is expected to get the China site, and both addresses
                    // carry a ?v= query.
                    Assert.StartsWith(site, url);
                }
            }
            Assert.Equal("zh", ExtMethod.GetLanguage("China"));
        }
    }
}
