using System;
using System.Windows.Media.Media3D;
using System.Windows.Forms;
using System.Windows;

namespace NovapointPlugin
{
    public class ModelerServices
    {
        public static delegateGetMateriaList getMaterialList = null;

        /// <summary>
        /// Delegate to get the translated version of all GUID type:strings _()
        /// </summary>
        /// <param name="s">The string to get translated</param>
        public static string _(string s)
        {
            if (getTranslatedString == null) return s;

            return getTranslatedString(s);
        }

        /// <summary>
        /// Delegate to get the translated version of all GUID type:strings _()
        /// </summary>
        public static getTranslationDelegate getTranslatedString = null;
    }

}
