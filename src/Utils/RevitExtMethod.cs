/*
 * Extension helpers over strings, doubles, Document and Revit element types. They cover an
 * OK/Cancel dialog that chooses a callback, conversion from feet to millimetres, rounding, element
 * lookup by id, and parameter setters that skip a missing parameter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;

namespace Insulation.Utils
{
    public static class RevitExtMethod
    {
        /// <summary>
        /// Exactly one callback runs, matching the button pressed; any other dialog result returns
        /// default(T) without calling either.
        /// </summary>
        public static T Message<T>(this string message, string title, Func<T> ok, Func<T> cancel)
        {
            var re = TaskDialog.Show(title, message, TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);
            if (re == TaskDialogResult.Ok)
            {
                return ok();
            }
            else if (re == TaskDialogResult.Cancel)
            {
                return cancel();
            }
            return default(T);
        }
        public static double ConvertFeetToMM(this double feet)
        {
            // The divisor is feet per millimetre, so 1 ft / 0.0032808398950131 gives 304.8 mm.
            return feet / 0.0032808398950131;
        }
        public static double Round(this double d, int n)
        {
            // Math.Round without a mode rounds midpoints to even, so 0.125 with n = 2 gives 0.12.
            return Math.Round(d, n);
        }
        public static Autodesk.Revit.DB.Element GetElement(this string id, Document document)
        {
            // The string id goes through ExtMethod.ToInt with 0 as its second argument, and the
            // result is looked up in the given document.
            return document.GetElement(new ElementId(ExtMethod.ToInt(id, 0)));
        }
        public static Autodesk.Revit.DB.Element GetElement(this Document document,int id)
        {
            return document.GetElement(new ElementId(id));
        }
        public static void SetParameter(this ElementType elementType, BuiltInParameter builtInParameter, string value)
        {
            var par = elementType.get_Parameter(builtInParameter);
            // A missing parameter or a null value makes this a silent no-op.
            if (par != null && value != null)
            {
                par.Set(value);
            }
        }
        public static void SetParameter(this ElementType elementType, BuiltInParameter builtInParameter, int value)
        {
            var par = elementType.get_Parameter(builtInParameter);
            // An int can't be null, so only the parameter's presence is checked.
            if (par != null)
            {
                par.Set(value);
            }
        }
        public static void SetParameter(this ElementType elementType, BuiltInParameter builtInParameter, ElementId value)
        {
            var par = elementType.get_Parameter(builtInParameter);
            if (par != null && value!=null)
            {
                par.Set(value);
            }
        }
        public static void SetParameter(this PipeInsulation pipeInsulation, string name, string value)
        {
            // LookupParameter finds the parameter by its name, not by a built-in id.
            var par = pipeInsulation.LookupParameter(name);
            if (par != null && value != null)
            {
                par.Set(value);
            }
        }
        public static void SetParameter(this DuctInsulation ductInsulation, string name, string value)
        {
            var par = ductInsulation.LookupParameter(name);
            // Only the parameter's presence is checked here, unlike the pipe overload, which also
            // checks the value.
            if (par != null)
            {
                par.Set(value);
            }
        }
    }
}
