using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ObroVia.Tools.IO
{

    /// <summary>
    /// Class outillant la lecture/écriture dans un fichier .ini
    /// </summary>
    public class IniFile
    {

        /// <summary>
        /// Chemin vers le fichier ini
        /// </summary>
        public string path = null;

        /// <summary>
        /// DLL Import pour écrire une valeur dans un fichier ini.
        /// </summary>
        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// DLL Import pour récupérer une valeur dans un fichier ini.
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// DLL Import récupération d'une section de config.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(string section, IntPtr lpReturnedString, int nSize, String lpFileName);

        /// <summary>
        /// Constructeur de IniFile
        /// </summary>
        /// <param name="INIPath">Chemin vers le fichier ini</param>
        public IniFile(string INIPath)
        {
            // A null or empty path is rejected up front, so every later call always has a file
            // name to hand to the profile API.
            if (string.IsNullOrEmpty(INIPath)) throw new ArgumentNullException("INIPath", "IniFile.ctor : Path to file must be filled");

            // Building a FileInfo only checks the path syntax; an invalid path surfaces here as an
            // ArgumentException rather than later from the native calls.
            try
            {
                FileInfo fi = new FileInfo(INIPath);
            }
            catch
            {
                throw new ArgumentException(string.Format("IniFile.Ctor : Provided path is not correct (actual : {0})", INIPath));
            }

            // Paramétrage des valeurs
            this.path = INIPath;

            // Clearing attributes such as read-only lets WritePrivateProfileString update the
            // file; any failure, including a file that does not exist yet, is ignored on purpose.
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Ecriture de valeur dans la config du fichier ini.
        /// </summary>
        /// <param name="sSection"> Section dans laquelle doit se trouver la valeur</param>
        /// <param name="sKey">Clé au sein de la section</param>
        /// <param name="sValue">La valeur</param>
        public void IniWriteValue(string sSection, string sKey, string sValue)
        {
            // Both the key and the section are required, because a null key or section passed to
            // WritePrivateProfileString deletes entries instead of writing one.
            if (string.IsNullOrEmpty(sKey)) throw new ArgumentNullException("sKey", "IniFile.IniWriteValue : Key must be filled");
            if (string.IsNullOrEmpty(sSection)) throw new ArgumentNullException("sSection", "IniFile.IniReadValue : Section must be filled");

            // The native return value is not checked, so a failed write gives no error to the
            // caller.
            WritePrivateProfileString(sSection, sKey, sValue, this.path);
        }

        /// <summary>
        /// Méthode gérant la lecture d'une valeur dans un fichier ini.
        /// </summary>
        /// <param name="sSection"> Section dans laquelle se trouve la clé</param>
        /// <param name="sKey">La clé</param>
        /// <returns>La valeur contenue sous la clé dans la section</returns>
        public String IniReadValue(string sSection, string sKey)
        {
            if (string.IsNullOrEmpty(sKey)) throw new ArgumentNullException("sKey", "IniFile.IniReadValue : Key must be filled");
            if (string.IsNullOrEmpty(sSection)) throw new ArgumentNullException("sSection", "IniFile.IniReadValue : Section must be filled");

            // Values are read into a 355-character buffer; longer values come back truncated, and
            // a missing key or file returns the empty default.
            StringBuilder sb = new StringBuilder(355);
            GetPrivateProfileString(sSection, sKey, "", sb, 355, this.path);
            return sb.ToString();
        }
    }
}
