/*
 * Process-wide static settings shared by the add-in: service URLs, names of locally stored files,
 * the market list, a license string, and the current and server version records. Every member is
 * static or constant, so a value written anywhere is seen everywhere.
 */
using Insulation.Model;
using System;
using System.Collections.Generic;

namespace Insulation.Utils
{
    public class Config
    {
        public static string InsulationData = "";
        public static string PluginInstallerName = "DalneNex Connect Evlatia Insulation.exe";
        public static string PluginInstallPath = "";
        public static string InstallDataPath = "";
        // 取得当前URL归属的国家
        public static string GetCurrentCountryUrl = " https://service.example/api/getcurrentcountry";
        // 请求被拔管线尺寸数据
        public static string SelectionAPI = "https://search.example/api/extsearch";

        public static string GetVersionUrl = " https://service.example/api/getversion";

        
        /// <summary>
        /// These constants are bare file names, not full paths.
        /// </summary>
        public const string IPCountry = "IPCountry.Config";
        public const string SelectedCountry = "SelectedCountry.config";
        public const string UserToken = "UserToken.config";
        public const string Exception = "Exception.txt";
        /// <summary>
        /// Starts as an empty, shared and mutable list, so readers get no null before markets are
        /// loaded.
        /// </summary>
        public static List<MarketAreaModel> MarketArea=new List<MarketAreaModel>();
        public static string License { get; set; } = "";
        /// <summary>
        /// Defaults to an empty VersionModel, whereas ServerVersion below has no initializer and
        /// stays null until it is assigned.
        /// </summary>
        public static VersionModel CurrentVersion { get; set; } = new VersionModel();
        // 插件API接口
        public static string GetConfigUrl = "https://service.example/api/GetConfig?appName=insulation";

        /// <summary>
        /// Starts false for each process.
        /// </summary>
        public static bool HasCheckPluginVersion = false;
        public static VersionModel ServerVersion { get; set; }


    }
    /// <summary>
    /// Version strings paired with download URLs for the plugin, the data and a third component;
    /// each defaults to an empty string.
    /// </summary>
    public class VersionModel { 
        public string PluginVersion { get; set; } = "";
        public string PluginUrl { get; set; } = "";
        public string DataVersion { get; set; } = "";
        public string DataUrl { get; set; } = "";
        public string LandarelVersion { get; set; } = "";
        public string LandarelUrl { get; set; } = "";

    }
}
