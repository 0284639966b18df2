/*
 * Sets up machine-wide folders under the common application data folder and keeps a login session
 * in three small text files there. InitializeFolders must run first because it assigns the path
 * properties that ReadUserSession, SaveUserSession and ClearUserSession read and write. On every
 * run it creates a session folder and a per-Revit-version data folder with one group and Families
 * folder per main product group. It also empties the Images folder and deletes parameterS.txt. Any
 * exception during setup is swallowed, so later paths can stay null.
 */
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using System;
using System.IO;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    public static class StorageService
    {
        public static string AppDataRoot { get; private set; }
        public static string PluginDataRoot { get; private set; }
        public static string UserSessionPath { get; private set; }
        public static string UserTxtPath { get; private set; }
        public static string PassTxtPath { get; private set; }
        public static string LoginTxtPath { get; private set; }
        public static void InitializeFolders()
        {
            try
            {
                string commonAppData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                UserSessionPath = Path.Combine(commonAppData, "Autodesk", "Revit", "Addins", "UserSession", "VELVEREN Busbar Plug-In");
                // The data root includes the Revit version string, so each Revit version gets its
                // own separate folder tree.
                PluginDataRoot = Path.Combine(commonAppData, "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2");
                // The folders are created before the files inside them, because File.Create fails
                // when the parent directory does not exist.
                CreateDirectoryIfNotExist(UserSessionPath);
                CreateDirectoryIfNotExist(PluginDataRoot);
                UserTxtPath = Path.Combine(UserSessionPath, "User.txt");
                PassTxtPath = Path.Combine(UserSessionPath, "Pas.txt");
                LoginTxtPath = Path.Combine(UserSessionPath, "Login.txt");
                CreateFileIfNotExist(UserTxtPath);
                CreateFileIfNotExist(PassTxtPath);
                CreateFileIfNotExist(LoginTxtPath);
                // If the product groups are not loaded yet when this runs, no group folders are
                // created.
                if (PluginDataStore.MainProductGroups != null)
                {
                    foreach (var group in PluginDataStore.MainProductGroups)
                    {
                        string groupFolder = Path.Combine(PluginDataRoot, group.ProductGroupName);
                        string familiesFolder = Path.Combine(groupFolder, "Families");
                        CreateDirectoryIfNotExist(groupFolder);
                        CreateDirectoryIfNotExist(familiesFolder);
                    }
                }
                string imagesFolder = Path.Combine(PluginDataRoot, "Images");
                CreateDirectoryIfNotExist(imagesFolder);
                // Only top-level files in Images are removed on each start; subfolders are kept.
                ClearFolder(imagesFolder);
                string parameterSFile = Path.Combine(PluginDataRoot, "parameterS.txt");
                if (File.Exists(parameterSFile)) File.Delete(parameterSFile);
                string uiVideoFolder = Path.Combine(PluginDataRoot, "UI Videos");
                CreateDirectoryIfNotExist(uiVideoFolder);
            }
            catch (Exception) { }
        }
        private static void CreateDirectoryIfNotExist(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
        private static void CreateFileIfNotExist(string filePath)
        {
            if (!File.Exists(filePath))
            {
                // File.Create returns an open stream, and closing it at once releases the handle
                // so later WriteAllText calls on the same file are not blocked.
                File.Create(filePath).Close();
            }
        }
        /// <summary>
        /// A session counts as logged in only when Login.txt trims to exactly "1" and both the user
        /// and password files are non-empty. Any read failure, including null paths after a failed
        /// initialisation, reports logged out.
        /// </summary>
        public static (bool isLoggedIn, string email, string password) ReadUserSession()
        {
            try
            {
                string loginValue = File.ReadAllText(LoginTxtPath).Trim();
                if (loginValue != "1")
                    return (false, null, null);
                string email = File.ReadAllText(UserTxtPath).Trim();
                string password = File.ReadAllText(PassTxtPath).Trim();
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    return (false, null, null);
                return (true, email, password);
            }
            catch (Exception)
            {
                return (false, null, null);
            }
        }
        public static void SaveUserSession(string email, string password)
        {
            File.WriteAllText(LoginTxtPath, "1");
            File.WriteAllText(UserTxtPath, email);
            File.WriteAllText(PassTxtPath, password);
        }
        public static void ClearUserSession()
        {
            // Writing "0" rather than deleting the file keeps all three files in place, and
            // ReadUserSession then returns logged out.
            File.WriteAllText(LoginTxtPath, "0");
            File.WriteAllText(UserTxtPath, string.Empty);
            File.WriteAllText(PassTxtPath, string.Empty);
        }
        private static void ClearFolder(string path)
        {
            if (!Directory.Exists(path)) return;
            DirectoryInfo dir = new DirectoryInfo(path);
            foreach (FileInfo file in dir.GetFiles())
            {
                // Each delete is tried on its own, so a locked file is skipped while the rest are
                // still removed.
                try { file.Delete(); } catch { }
            }
        }
    }
}
