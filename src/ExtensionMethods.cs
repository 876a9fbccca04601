/*
 * Extension helpers: a DataTable row check, reflected property values as name/value parameters, a
 * depth-first web control walk, and string-to-int parsing with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace framework_library
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// True only for a non-null table with at least one row.
        /// </summary>
        public static bool TableIsValid(this DataTable dtData)
        {
            bool validTable = false;
            if (dtData != null)
            {
                if (dtData.Rows.Count > 0)
                {
                    validTable = true;
                }
            }
            return validTable;
        }

        public static List<oDynamicParam> ToDynamicParamList(this List<PropertyInfo> objProperties, object src)
        {
            var objParams = new List<oDynamicParam>(objProperties.Count);
            foreach (var property in objProperties)
            {
                var tmpParam = new oDynamicParam();
                tmpParam.paramDisplayName = property.Name;
                // GetValue reads from src, so each property must belong to src's type or the call
                // throws.
                tmpParam.paramObject = property.GetValue(src);
                objParams.Add(tmpParam);
            }
            return objParams;
        }

        public static IEnumerable<Control> GetAllControls(this Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;

                // Recursing after each yield gives pre-order: a parent comes before its
                // descendants, read lazily as the caller iterates.
                foreach (Control descendant in GetAllControls(control))
                    yield return descendant;
            }
        }

        public static int ToInt(this string value, int defaultIntValue = -1)
        {
            int parsedInt;
            if (int.TryParse(value, out parsedInt))
            {
                return parsedInt;
            }
            else
            {
                // Null, non-numeric or out-of-range text like "3000000000" returns the default, -1
                // unless given.
                return defaultIntValue;
            }
        }
    }
}
