using System;

namespace ObroVia.Tools
{
    /// <summary>
    /// Classe statique regroupant des fonctions utiles concernant les string
    /// </summary>
    public static class StringTools
    {
        /// <summary>
        /// Teste si str est en base64.
        /// </summary>
        /// <param name="str">str à tester</param>
        /// <returns>true si str en base64 sinon false</returns>
        public static bool IsBase64Encoded(string str)
        {
            // A string counts only if it decodes and its length without spaces is a multiple of 4.
            // Null gives false. An empty string gives true.
            try
            {
                // If no exception is caught, then it is possibly a base64 encoded string
                byte[] data = System.Convert.FromBase64String(str);
                // The part that checks if the string was properly padded to the
                // correct length
                return (str.Replace(" ", "").Length % 4 == 0);
            }
            catch
            {
                // If exception is caught, then it is not a base64 encoded string
                return false;
            }
        }
    }
}
