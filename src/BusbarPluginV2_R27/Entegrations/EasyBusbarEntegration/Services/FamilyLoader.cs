/*
 * Supplies busbar family symbols to the Revit document, downloading zipped family files into a
 * per-version add-in folder under the common application data directory when needed. InsertElement
 * is the entry point: it looks the symbol up, runs DownloadFile, and either returns the existing
 * symbol or loads it from the .rfa the download left behind. DownloadFile decides from local
 * files, a remote timestamp check and the document whether to fetch the zip, retries network
 * failures and extracts the archive beside it. The loaded symbol is also stored in the static
 * ElbowElements.family.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Entegrations.Commands;
using BusbarPluginV2_R27.Entegrations.Commands.App.UI;
using BusbarPluginV2_R27.Entegrations.Commands.Commands;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Services
{
    /// <summary>
    /// Manages the loading and downloading of Revit family files for Easy Busbar functionality.
    /// Handles family insertion, downloading from remote sources, and file management.
    /// </summary>
    public class FamilyLoader
    {
        /// <summary>
        /// Reference to the Revit document where families will be loaded
        /// </summary>
        private readonly Document doc;
        
        /// <summary>
        /// Current Revit version string for path construction
        /// </summary>
        private readonly string revitVersion;

        /// <summary>
        /// Initializes a new instance of the FamilyLoader class.
        /// </summary>
        /// <param name="doc">The Revit document where families will be loaded.</param>
        public FamilyLoader(Document doc)
        {
            this.doc = doc;
            // The version is captured once here for the path helpers, whereas DownloadFile reads
            // App.revitversion each time it runs.
            this.revitVersion = App.revitversion;
        }

        /// <summary>
        /// Inserts a family element into the Revit document, downloading if necessary.
        /// Prioritizes an existing family symbol, otherwise downloads and loads the family file.
        /// </summary>
        /// <param name="combName">Component combination name</param>
        /// <param name="familyName">Name of the family to load</param>
        /// <param name="symbolName">Name of the family symbol/type</param>
        /// <param name="productGroupName">Product group folder name</param>
        /// <returns>The loaded FamilySymbol or null if loading failed</returns>
        public FamilySymbol InsertElement(string combName, string familyName, 
            string symbolName, string productGroupName)
        {
            // The lookup happens before any download, so a symbol already in the document is
            // returned even if the download below fails.
            var symbol = Helper.GetSymbol(doc, familyName, symbolName);
            
            // Try download first, but don't fail if it doesn't work
            try
            {
                // This call only refreshes the local copy; its result is ignored.
                DownloadFile(familyName, productGroupName);
            }
            catch
            {
            }
            
            // If symbol already exists in document, use it regardless of download status
            if (symbol != null)
            {
                // The found symbol is stored in the static ElbowElements.family as well as
                // returned.
                ElbowElements.family = symbol;
                return symbol;
            }

            // If symbol doesn't exist, try to download and load
            try
            {
                // If no symbol found, try downloading
                if (!DownloadFile(familyName, productGroupName))
                {
                    // DownloadFile runs a second time. If the first call already placed the file,
                    // this call finds it locally and returns true without downloading, unless the
                    // timestamp check asks for a fresh copy.
                    ErrorLogger.LogElementError(ErrorCode.FamilyLoadFailed, 
                        "Could not download family file", 
                        null, null, null, 
                        "Family: " + familyName + ", CombName: " + combName);
                    return null;
                }
                
                // ElbowElements.ClearAll runs before the load, which then writes
                // ElbowElements.family through the out argument.
                ElbowElements.ClearAll();
                
                // The file is looked for first in the product group's Families subfolder, where
                // DownloadFile extracts archives, and then directly in the product group folder.
                // For group G and family F, that is .../G/Families/F.rfa, then .../G/F.rfa.
                string path = GetFamilyPath(productGroupName, familyName);
                if (!File.Exists(path))
                {
                    path = GetMainFamilyFolderPath(productGroupName, familyName);
                    if (!File.Exists(path))
                    {
                        ErrorLogger.LogElementError(ErrorCode.FamilyLoadFailed, 
                            "Family file not found after download attempt", 
                            null, null, null, 
                            "Family: " + familyName + ", Path: " + path);
                        return null;
                    }
                }

                // A false return or a null symbol counts as failure and is logged with the path
                // that was tried.
                if (!doc.LoadFamilySymbol(path, symbolName, out ElbowElements.family) || ElbowElements.family == null)
                {
                    ErrorLogger.LogElementError(ErrorCode.FamilyLoadFailed, 
                        "Failed to load family symbol", 
                        null, null, null, 
                        $"Family: {familyName}, Symbol: {symbolName}, Path: {path}");
                    return null;
                }
                
                return ElbowElements.family;
            }
            catch (Exception ex)
            {
                // Any exception is logged with the names involved and ends in null.
                ErrorLogger.LogElementError(ErrorCode.FamilyLoadFailed, 
                    "Exception when loading family", 
                    null, null, ex, 
                    $"CombName: {combName}, Family: {familyName}, Symbol: {symbolName}");
                return null;
            }
        }

        /// <summary>
        /// Downloads a family file from the remote server to local storage.
        /// </summary>
        /// <param name="url">Source URL for the family file</param>
        /// <param name="destinationPath">Local destination path</param>
        private static void DownloadFileWithTimeout(string url, string destinationPath)
        {
            // Ensure the destination directory exists
            string directory = Path.GetDirectoryName(destinationPath);
            // The target directory is created first; CreateDirectory does nothing if it exists,
            // and a path without a directory part skips this step.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Stream data directly to the file without intermediate allocations
            // 15-second timeout should be sufficient for file downloads
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A response that does not arrive in time raises a WebException, which DownloadFile
            // catches and retries.
            request.Timeout = 15000; // 15 seconds
            request.ReadWriteTimeout = 15000; // 15 seconds
            
            // File.Create overwrites any existing file, and the body is streamed straight to disk.
            // The using blocks close everything even if copying throws, which can leave a partial
            // file.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var fileStream = File.Create(destinationPath))
            {
                stream.CopyTo(fileStream);
            }
        }

        /// <summary>
        /// Downloads a family file from the remote server to local storage and extracts it.
        /// </summary>
        /// <param name="filename">The name of the family file to download</param>
        /// <param name="productGroupName">The product group name for folder organization</param>
        /// <returns>True if download and extraction were successful, false otherwise</returns>
        public bool DownloadFile(string filename, string productGroupName)
        {
            string url = "https://families.example/busbar/structures/families/all_families/" + filename + ".zip";
            
            // location ends with a directory separator, so file names are appended to it by plain
            // concatenation.
            string location = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                "Autodesk", "Revit", "Addins", App.revitversion, "VELVEREN Busbar V2", productGroupName, "Families") + System.IO.Path.DirectorySeparatorChar;

            try
            {
                // Check if file exists and compare it with the server version
                if (System.IO.File.Exists(location + filename + ".zip") || System.IO.File.Exists(location + filename + ".rfa"))
                {
                    // With a local .zip or .rfa present, Helper.ModifiedTimeControl receives the
                    // remote address and the local zip path. Only a result of 2 removes both local
                    // files, so the next block downloads again; any other result keeps them.
                    var result = Helper.ModifiedTimeControl(url, location + filename + ".zip");
                    if (result.Equals(2))
                    {
                        try
                        {
                            // Each delete is tried separately and its failure ignored, so a locked
                            // .zip does not stop the .rfa from being removed.
                            System.IO.File.Delete(location + filename + ".zip");
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            System.IO.File.Delete(location + filename + ".rfa");
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // If file doesn't exist locally and is not in document, try downloading with retries
                if (!System.IO.File.Exists(location + filename + ".zip") && !System.IO.File.Exists(location + filename + ".rfa") && !Helper.IsFamilyExist(doc, filename))
                {
                    // A download happens only when neither local file exists and the document has
                    // no family of this name; otherwise true is returned without network access.
                    // Up to three attempts are made, 1500 ms apart, and only for WebException. For
                    // example, failures on attempts 1 and 2 and success on 3 return true after two
                    // 1.5 s waits, while three failures log the last exception and return false.
                    int maxAttempts = 3;
                    WebException lastWebException = null;
                    bool downloaded = false;
                    for (int attempt = 1; attempt <= maxAttempts && !downloaded; attempt++)
                    {
                        try
                        {
                            DownloadFileWithTimeout(url, location + filename + ".zip");
                            // The archive is extracted into the same folder, where GetFamilyPath
                            // looks. Extraction throws if a file it would write already exists,
                            // and that error goes to the outer catch instead of a retry.
                            System.IO.Compression.ZipFile.ExtractToDirectory(location + filename + ".zip", location);
                            downloaded = true;
                        }
                        catch (WebException webEx)
                        {
                            lastWebException = webEx;
                            try
                            {
                                // The partial zip from a failed attempt is removed so the next
                                // attempt, or a later call, does not take it for a finished
                                // download.
                                if (System.IO.File.Exists(location + filename + ".zip"))
                                    System.IO.File.Delete(location + filename + ".zip");
                            }
                            catch { }
                            if (attempt < maxAttempts)
                            {
                                System.Threading.Thread.Sleep(1500);
                            }
                        }
                    }
                    if (!downloaded)
                    {
                        ErrorLogger.LogElementError(
                            ErrorCode.DownloadFailed,
                            "Web exception when downloading family",
                            null, null, lastWebException, 
                            $"URL: {url}, Status: {lastWebException?.Status}, Filename: {filename}, ProductGroup: {productGroupName}, Attempts: {maxAttempts}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as an extraction or delete error, is logged and
                // reported as false.
                ErrorLogger.LogElementError(
                    ErrorCode.DownloadFailed, 
                    "Exception when downloading family", 
                    null, null, ex, 
                    $"URL: {url}, Filename: {filename}, ProductGroup: {productGroupName}");
                return false;
            }

            // true covers three cases: the file was already local, the family is already in the
            // document, or the download and extraction succeeded.
            return true;
        }

        /// <summary>
        /// Constructs the path to the family folder for a specific product group.
        /// </summary>
        /// <param name="productGroupName">The specific product group name (e.g., "Single bars", "Double bars")</param>
        /// <returns>The path to the product group families folder</returns>
        private string GetFamilyFolderPath(string productGroupName)
        {
            // The Families subfolder of the product group; it matches the folder DownloadFile
            // extracts into as long as App.revitversion has not changed since construction.
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                "Autodesk", "Revit", "Addins", revitVersion, "VELVEREN Busbar V2", productGroupName, "Families");
        }
        
        /// <summary>
        /// Constructs the path directly to the main family folder.
        /// </summary>
        /// <param name="productGroupName">The specific product group name (e.g., Single bars, Double bars)</param>
        /// <param name="familyName">The name of the family file without extension</param>
        /// <returns>The path to the family file in the main family folder</returns>
        private string GetMainFamilyFolderPath(string productGroupName, string familyName)
        {
            // The same base path without the Families subfolder, used as the second place to look
            // for the .rfa.
            var familyPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                "Autodesk", "Revit", "Addins", revitVersion, "VELVEREN Busbar V2", productGroupName);
            return System.IO.Path.Combine(familyPath, familyName + ".rfa");
        }

        /// <summary>
        /// Constructs the full path to a family file.
        /// </summary>
        /// <param name="productGroupName">The specific product group name (e.g., "Single bars", "Double bars")</param>
        /// <param name="familyName">The name of the family file without extension</param>
        /// <returns>The full path to the family file</returns>
        private string GetFamilyPath(string productGroupName, string familyName)
        {
            return System.IO.Path.Combine(GetFamilyFolderPath(productGroupName), familyName + ".rfa");
        }
    }
}
