using System;

namespace ObroVia.Tools
{
    /// <summary>
    /// Classe statique regroupant des fonctions utiles concernant la conversion.
    /// </summary>
    public static class ConvertTools
    {
        /// <summary>
        /// Méthode pour convertir un timestamp UNIX (en secondes) en DateTime.
        /// </summary>
        /// <param name="unixTimeStamp">timestamp UNIX (en secondes).</param>
        /// <returns>Une DateTime convertie.</returns>
        public static DateTime UnixTimeStampToDateTime(ulong unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            // The result is in the machine's local time zone. A value beyond the DateTime range
            // throws ArgumentOutOfRangeException.
            dateTime = dateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dateTime;
        }
    }
}
