/*
 * Makes sure a busbar family symbol is available in the Revit document. When needed, it downloads
 * the family's zip into a per-product-group Families folder under the common application data
 * Revit add-ins tree and unpacks it there. InsertElement first looks the symbol up in the
 * document, then always runs DownloadFile so stale local copies can be refreshed, and loads from
 * disk only when the document lacks the symbol. Whichever symbol is returned is also written into
 * the shared ElbowElements.family field. DownloadFile reports failure only through ErrorLogger and
 * a false result, never by throwing.
 */
using Autodesk.Revit.DB;
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class FamilyLoader
    {
        private readonly Document doc;
        /// <summary>
        /// Captured once from App.revitversion and used only by the path helpers; DownloadFile
        /// reads App.revitversion again on each call.
        /// </summary>
        private readonly string revitVersion;

        public FamilyLoader(Document doc)
        {
            this.doc = doc;
            this.revitVersion = App.revitversion;
        }

        /// <summary>
        /// Returns the family symbol, or null after logging; every failure is swallowed rather than
        /// thrown. combName appears only in log details.
        /// </summary>
        public FamilySymbol InsertElement(string combName, string familyName, string symbolName, string productGroupName)
        {
            FamilySymbol symbol = BusbarPluginV2_R19_R20_R21.Entegrations.Commands.Helper.GetSymbol(doc, familyName, symbolName);

            // Her durumda download işlemini başlat (güncelleme kontrolü için)
            try { DownloadFile(familyName, productGroupName); } catch { }

            // A symbol already in the document is returned as is, even if the refresh above
            // replaced the files on disk; the document is not reloaded from them.
            if (symbol != null)
            {
                BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App.UI.ElbowElements.family = symbol;
                return symbol;
            }

            try
            {
                // Download yap
                bool downloadResult = DownloadFile(familyName, productGroupName);
                // The call above normally leaves the zip or .rfa on disk, so this second call
                // usually finds them and returns true without a network request. False here means
                // both calls failed and were logged.
                if (!downloadResult)
                {
                    ErrorLogger.LogElementError(
                        ErrorCode.FamilyLoadFailed,
                        "Could not download family file",
                        rootElementData: null,
                        elementData: null,
                        additionalDetails: $"Family: {familyName}, CombName: {combName}");
                    return null;
                }

                // ClearAll runs only on the load path, before LoadFamilySymbol below overwrites
                // ElbowElements.family through its out parameter.
                BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App.UI.ElbowElements.ClearAll();

                string familyPath = GetFamilyPath(productGroupName, familyName);

                // İki yolu da kontrol et
                bool corruptZip = false;
                // Checks the Families subfolder first, where DownloadFile extracts the zip. If the
                // .rfa is absent there, the product group folder one level up is tried.
                if (!File.Exists(familyPath))
                {
                    corruptZip = true;
                }

                if (corruptZip)
                {
                    familyPath = GetMainFamilyFolderPath(productGroupName, familyName);
                    if (!File.Exists(familyPath))
                    {
                        ErrorLogger.LogElementError(
                            ErrorCode.FamilyLoadFailed,
                            "Family file not found after download attempt",
                            rootElementData: null,
                            elementData: null,
                            additionalDetails: $"Family: {familyName}, Path: {familyPath}");
                        return null;
                    }
                }

                // out parameter ile çağır
                if (!doc.LoadFamilySymbol(familyPath, symbolName, out BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App.UI.ElbowElements.family) || BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App.UI.ElbowElements.family == null)
                {
                    // Reached when LoadFamilySymbol reports failure or yields null. The out value
                    // goes straight into the shared ElbowElements.family field, not into a local
                    // variable.
                    ErrorLogger.LogElementError(
                        ErrorCode.FamilyLoadFailed,
                        "Failed to load family symbol",
                        rootElementData: null,
                        elementData: null,
                        additionalDetails: $"Family: {familyName}, Symbol: {symbolName}, Path: {familyPath}");
                    return null;
                }

                return BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App.UI.ElbowElements.family;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.FamilyLoadFailed,
                    $"Exception when loading family",
                    rootElementData: null,
                    elementData: null,
                    exception: ex,
                    additionalDetails: $"CombName: {combName}, Family: {familyName}, Symbol: {symbolName}");
                return null;
            }
        }

        /// <summary>
        /// Streams the response straight into destinationPath, creating its directory first;
        /// File.Create truncates an existing file. Connect and read timeouts are both 15000 ms. A
        /// WebException propagates so DownloadFile can retry.
        /// </summary>
        private static void DownloadFileWithTimeout(string url, string destinationPath)
        {
            string destDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;

            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var fileStream = File.Create(destinationPath))
            {
                stream.CopyTo(fileStream);
            }
        }

        /// <summary>
        /// Also returns true when nothing had to be downloaded, because a local zip or .rfa exists
        /// or the document already has the family. Returns false only after logging.
        /// </summary>
        public bool DownloadFile(string filename, string productGroupName)
        {
            string url = BusbarPluginV2_R19_R20_R21.Services.ServiceUrls.Get("FAMILY_ZIP_URL", "https://families.example/busbar/structures/families/all_families/") + filename + ".zip";
            // The trailing separator lets the code below append file names by plain concatenation.
            // For example, group "G" and family "F" give ...\Revit\Addins\<version>\<add-in
            // folder>\G\Families\F.zip.
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", App.revitversion, "VELVEREN Busbar V2", productGroupName, "Families") + Path.DirectorySeparatorChar;

            try
            {
                // Güncelleme kontrolü
                if (File.Exists(folderPath + filename + ".zip") || File.Exists(folderPath + filename + ".rfa"))
                {
                    // A result of 2 from ModifiedTimeControl deletes both local copies, which
                    // makes the check below true again and forces a fresh download. Failures to
                    // delete are ignored.
                    if (Commands.Helper.ModifiedTimeControl(url, folderPath + filename + ".zip") == 2)
                    {
                        try { File.Delete(folderPath + filename + ".zip"); } catch (Exception) { }
                        try { File.Delete(folderPath + filename + ".rfa"); } catch (Exception) { }
                    }
                }

                // Downloads only when neither the zip nor the .rfa remains and the document lacks
                // the family.
                if (!File.Exists(folderPath + filename + ".zip") && !File.Exists(folderPath + filename + ".rfa") && !Commands.Helper.IsFamilyExist(doc, filename))
                {
                    // Only WebException is retried: up to three attempts, with 1500 ms pauses
                    // between them and none after the last, and the partial zip is deleted after
                    // each failed attempt. Any other exception, such as one from extraction, skips
                    // the remaining attempts and reaches the outer catch.
                    System.Net.WebException lastWebException = null;
                    bool success = false;

                    for (int i = 1; i <= 3 && !success; i++)
                    {
                        try
                        {
                            DownloadFileWithTimeout(url, folderPath + filename + ".zip");
                            // The zip stays in place after extraction, so its presence alone
                            // satisfies the existence checks on later calls.
                            System.IO.Compression.ZipFile.ExtractToDirectory(folderPath + filename + ".zip", folderPath);
                            success = true;
                        }
                        catch (System.Net.WebException wexc)
                        {
                            lastWebException = wexc;
                            try { File.Delete(folderPath + filename + ".zip"); } catch { }
                            if (i < 3)
                            {
                                Thread.Sleep(1500);
                            }
                        }
                    }

                    if (!success)
                    {
                        // lastWebException is non-null here, since the loop can only end without
                        // success after three caught web exceptions.
                        ErrorLogger.LogElementError(
                            ErrorCode.DownloadFailed,
                            $"Web exception when downloading family",
                            rootElementData: null,
                            elementData: null,
                            exception: lastWebException,
                            additionalDetails: $"URL: {url}, Status: {lastWebException?.Status}, Filename: {filename}, ProductGroup: {productGroupName}, Attempts: 3");
                        return false;
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.DownloadFailed,
                    $"Exception when downloading family",
                    rootElementData: null,
                    elementData: null,
                    exception: exc,
                    additionalDetails: $"URL: {url}, Filename: {filename}, ProductGroup: {productGroupName}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The same directory DownloadFile extracts into, without the trailing separator, but built
        /// from the version captured in the constructor.
        /// </summary>
        private string GetFamilyFolderPath(string productGroupName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", this.revitVersion, "VELVEREN Busbar V2", productGroupName, "Families");
        }

        /// <summary>
        /// Returns a file path, not a folder: &lt;familyName&gt;.rfa directly in the product group
        /// folder, which is the parent of the Families folder.
        /// </summary>
        private string GetMainFamilyFolderPath(string productGroupName, string familyName)
        {
            string parentDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", this.revitVersion, "VELVEREN Busbar V2", productGroupName);
            return Path.Combine(parentDir, familyName + ".rfa");
        }

        /// <summary>
        /// The primary .rfa location that InsertElement checks before falling back to
        /// GetMainFamilyFolderPath.
        /// </summary>
        private string GetFamilyPath(string productGroupName, string familyName)
        {
            return Path.Combine(GetFamilyFolderPath(productGroupName), familyName + ".rfa");
        }
    }
}
