using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObroVia.Tools.IO
{
    /// <summary>
    /// Regroupement de code MD5.
    /// </summary>
    public static class Hashage
    {
        /// <summary>
        /// Calcule le md5 pour un fichier donnée.
        /// </summary>
        /// <param name="file">le fichier pour lequel on va calculer le MD5.</param>
        /// <returns>Le code MD5 du fichier.</returns>
        public static string MD5(string file)
        {
            // Loads the whole file into memory and returns uppercase hex via CalculMD5_2. A blank
            // name throws ArgumentException, a missing file throws FileNotFoundException, and a
            // read failure is logged and rethrown as ArgumentException.
            string hasage;

            // On test que le paramêtre n'est pas null
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ArgumentException("Le nom du fichier ne doit pas être vide.");
            }

            if (File.Exists(file))
            {
                try
                {
                    byte[] fileBytes = null;

                    // FileShare.ReadWrite allows reading a file that another process has open for
                    // writing.
                    using (var fileStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileBytes = new byte[fileStream.Length];
                        fileStream.Read(fileBytes, 0, fileBytes.Length);
                        fileStream.Close();
                    }

                    hasage = CalculMD5_2(fileBytes);
                }
                catch (Exception e)
                {
                    _logManager.Fatal("Exception dans le calcul du MD5 pour : " + file, e);
                    throw new ArgumentException("Le fichier n'a pas été trouvé.");
                }
            }
            else
            {
                _logManager.Error("Impossible de trouver le fichier " + file + " pour calculer le MD5");
                throw new FileNotFoundException("Fichier non trouvé.", file);
            }
            return hasage;
        }

        /// <summary>
        /// Calcul du md5.
        /// </summary>
        /// <param name="buffer">ce que l'on veut hasher.</param>
        /// <returns>le md5 voulu en majuscule.</returns>
        public static string CalculMD5(byte[] buffer)
        {
            // Only null throws. An empty buffer hashes normally and gives 32 uppercase hex
            // characters.
            try
            {
                // Si le buffer est à null (si fichier vides par exemple, on génère une exception
                if (buffer == null)
                {
                    throw new ArgumentException("Le buffer ne peut pas être null.");
                }

                // On crée notre hasher.
                byte[] hashage;
                using (MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider())
                {
                    // On lit le buffer avec l'objet provider
                    // qui va nous donner un tableau de byte hasher.
                    hashage = provider.ComputeHash(buffer);
                }

                string sb = "";
                foreach (byte b in hashage)
                {
                    // "X" prints a single digit below 16, so a zero is prepended to keep two
                    // characters per byte, for example 0x0A becomes "0A".
                    if (b < 16)
                    {
                        sb = sb + "0" + b.ToString("X");
                    }
                    else
                    {
                        sb += b.ToString("X");
                    }
                }

                return sb;
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le calcul du MD5.", e);
                throw;
            }
        }

        /// <summary>
        /// Gives the same output as CalculMD5, because "x2" followed by ToUpper equals the
        /// zero-padded "X".
        /// </summary>
        public static string CalculMD5_2(byte[] buffer)
        {
            try
            {
                if (buffer == null)
                {
                    throw new ArgumentException("Le buffer ne peut pas être null.");
                }
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var b in md5.ComputeHash(buffer))
                    {
                        sb.Append(b.ToString("x2"));
                    }

                    return sb.ToString().ToUpper();
                }

            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le calcul du MD5.", e);
                throw;
            }
        }

        private static NLogManager _logManager = new NLogManager(typeof(Hashage));
    }

}
