/*
 * Extension helpers that edit a WebControl's space-separated CssClass by splitting it into a list,
 * changing the list, and joining it back with ToDelimitedString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace framework_library
{
    public static class webControlsExtensions
    {
        /// <summary>
        /// Appends without checking for duplicates. Runs of spaces collapse, so "a  b" plus "c"
        /// gives "a b c".
        /// </summary>
        public static void AddCssClass(this WebControl control, string cssClass)
        {
            List<string> classes = control.CssClass.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            classes.Add(cssClass);
            control.CssClass = classes.ToDelimitedString(" ");
        }

        /// <summary>
        /// List.Remove deletes only the first exact, case-sensitive match. A class that is not
        /// present leaves the value unchanged, apart from collapsed spaces.
        /// </summary>
        public static void RemoveCssClass(this WebControl control, string cssClass)
        {
            List<string> classes = control.CssClass.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            classes.Remove(cssClass);
            control.CssClass = classes.ToDelimitedString(" ");
        }
    }

    internal static class StringExtensions
    {
        /// <summary>
        /// Puts the delimiter only between items already written. An empty sequence gives an empty
        /// string.
        /// </summary>
        public static string ToDelimitedString(this IEnumerable<string> list, string delimiter)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string s in list)
            {
                if (sb.Length > 0) sb.Append(delimiter);
                sb.Append(s);
            }
            return sb.ToString();
        }
    }

}
