using System;
using BusbarPluginV2_R19_R20_R21.Data;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// The user's selected console project (UserProjectsForm). Usage logging and saved project
    /// contents need it; without one they are skipped.
    /// </summary>
    public static class ActiveProjectContext
    {
        public static int? ActiveProjectId { get; private set; }
        public static string ActiveProjectName { get; private set; }

        public static void SetActiveProject(int id, string name)
        {
            ActiveProjectId = id;
            ActiveProjectName = name;
            RefreshCreateCombinationButton();
        }

        public static void ClearActiveProject()
        {
            ActiveProjectId = null;
            ActiveProjectName = null;
            RefreshCreateCombinationButton();
        }

        /// <summary>
        /// Enables the ribbon's create-combination button(s) (command class CreateBusbarCombination)
        /// only while a project is active. Buttons that were never registered are skipped.
        /// </summary>
        public static void RefreshCreateCombinationButton()
        {
            try
            {
                foreach (var button in PluginDataStore.InterfaceButtons ?? new System.Collections.Generic.List<Models.BusbarInterface>())
                {
                    if (button != null && string.Equals(button.ButtonCs?.Trim(), "CreateBusbarCombination", StringComparison.OrdinalIgnoreCase))
                        UIContext.SetButtonEnabled(button, ActiveProjectId.HasValue);
                }
            }
            catch { }
        }
    }
}
