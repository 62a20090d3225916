namespace Insulation
{
    /// <summary>
    /// Controls when this application can be accessed
    /// </summary>
    public enum ApplicationAvailablity
    {
        /// <summary>
        /// No restrictions
        /// </summary>
        Always,
        /// <summary>
        /// autoDesk.Revit.DB.Architecture.Room is acquirable
        /// </summary>
        ArchitectureDiscipline,
        /// <summary>
        /// Sits between the architecture and MEP values, so the order of the enum values matters if
        /// they are stored as numbers.
        /// </summary>
        StructuralAnalysis,
        //autoDesk.Revit.DB.Mechanical.Space is acquirable
        MEP,
    }
}
