using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ObroVia.Tools.IO
{
    /// <summary>
    /// Static class to handle some IO operations.
    /// </summary>
    public static class IOTools
    {
        /// <summary>
        /// Tester si un fichier est en court d'utilisation.
        /// </summary>
        /// <param name="file">le fichier pour lequel on veut savoir si le fichier est utilisé.</param>
        /// <returns>True s'il est utilisé sinon False.</returns>
        public static bool IsFileLocked(FileInfo file)
        {
            // Also true when the file does not exist, since FileNotFoundException is an
            // IOException. UnauthorizedAccessException is not caught.
            FileStream stream = null;

            try
            {
                // FileShare.None fails if any other handle is open on the file, whatever its mode.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Source: https://learn.microsoft.com/fr-fr/dotnet/standard/io/how-to-copy-directories
        /// Fonction pour copier un dossier et ses fichiers (récursivement ou pas).
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Subfolders are listed before the destination is created, so a destination inside the
            // source is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string tempPath = Path.Combine(destDirName, file.Name);
                // Overwrite is false. An existing target file throws IOException and leaves a
                // partial copy.
                file.CopyTo(tempPath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string tempPath = Path.Combine(destDirName, subdir.Name);

                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                }
            }
        }
    }
}
