/*
 * Escapes the five XML special characters, ampersand first so new entities aren't escaped again;
 * null returns null.
 */
using System;


namespace mp.wiz
{
    class XmlHelper
    {
        public static string XmlSpecialChars(string value)
        {
            if (value == null) return null;
            return value.Replace("&", "&amp;")
                        .Replace("\"", "&quot;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("'", "&apos;");
        }
    }
}
