/*
 * Persists the name of a chosen system as plain text in a single file under the "Library" folder
 * next to the user's Personal folder. Save, Clear and Read all take the same static lock, so the
 * file operations do not interleave across threads. Read also caches the last value it found, and
 * GetPreviousSystem returns that cached value.
 */
using System;
using System.IO;
namespace TallaLio.Common
{
    class SystemChooser
    {
        /// <summary>
        /// Appended with its leading slash to the base path, giving ".../Library/chosensystem".
        /// </summary>
        private static string chosensystemfile = "/chosensystem";
        private static string previoussystem = null;
        public static string lastsystemsuccess = null;

        public static void SaveChosenSystemString(string s)
        {
            lock(writeLock) {

                // Creates the folder if needed, so the first save works on a fresh install.
                string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "..", "Library");
                string filename = basePath + chosensystemfile;
                if (!Directory.Exists(basePath))
                {
                    Directory.CreateDirectory(basePath);
                }
                // File.Delete does nothing when the file is absent. WriteAllText would overwrite
                // the file on its own anyway.
                File.Delete(filename);
                File.WriteAllText(filename, s);
            }
        }

        public static void ClearChosenSystemString()
        {
            lock(writeLock) {
                string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "..", "Library");
                string filename = basePath + chosensystemfile;
                // The folder may not exist yet, and File.Delete throws DirectoryNotFoundException
                // there; with no folder there is nothing to clear.
                if (Directory.Exists(basePath))
                {
                    File.Delete(filename);
                }
            }
        }

        public static string ReadChosenSystemString()
        {
            string systemvalue = null;
            lock (writeLock)
            {
                string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "..", "Library");
                string filename = basePath + chosensystemfile;

                // Returns null when no file exists, and previoussystem then keeps its earlier
                // value.
                if (File.Exists(filename))
                {
                    using (StreamReader sr = new StreamReader(filename))
                    { 
                        systemvalue = sr.ReadToEnd();
                        previoussystem = systemvalue;
                    }
                }
            }
            return systemvalue;
        }

        /// <summary>
        /// Null until a read finds the file. Saving or clearing does not change it.
        /// </summary>
        public static String GetPreviousSystem()
        {
            return previoussystem;
        }

        /// <summary>
        /// Static field initializers run before any static method here executes, so the lock object
        /// exists by the first call.
        /// </summary>
        private static object writeLock = new object();


    }
}
