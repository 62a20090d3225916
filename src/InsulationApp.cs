using System.Collections.Generic;

namespace Insulation
{
    public class InsulationApp
    {
        /// <summary>
        /// The UI strings of Revit's UI language, by key; filled by BaseCommand.InitUIProperties.
        /// </summary>
        public static Dictionary<string, string> UIProperties = new Dictionary<string, string>();
    }
}
