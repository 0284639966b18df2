/*
 * Returns a path to a JSON file, either from a one-shot static override or from a standard
 * open-file dialog that starts on the desktop.
 */
using Microsoft.Win32;
using System;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public class FileDialogSelector
    {
        /// <summary>
        /// Static, so an override set through SetMockedFilePath is shared by all instances and is
        /// consumed by the next GetFilePath call, which clears it.
        /// </summary>
        private static string _mockedFilePath = null;
        public static void SetMockedFilePath(string filePath)
        {
            _mockedFilePath = filePath;
        }
        public static void ClearMockedFilePath()
        {
            _mockedFilePath = null;
        }
        public string GetFilePath()
        {
            if (!string.IsNullOrEmpty(_mockedFilePath))
            {
                string path = _mockedFilePath;
                _mockedFilePath = null;
                return path;
            }
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true
            };
            bool? result = openFileDialog.ShowDialog();
            // ShowDialog can return null or false; both are treated as a cancel and produce an
            // empty string.
            if (result == true)
            {
                return openFileDialog.FileName;
            }
            return string.Empty;
        }
    }
}
