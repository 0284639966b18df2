using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// "Login" button (shown while logged out). The base's access check opens the login form for
    /// a user who is not logged in, so nothing is left to do here.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenLoginForm : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Result.Succeeded;
    }

    /// <summary>"Log Out" button (shown while logged in).</summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class LogOut : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            SignOut();
            return Result.Succeeded;
        }

        /// <summary>
        /// Undoes what login set: the user, the active project, the user's projects and messages,
        /// the saved session (so the next start does not restore it), the login/logout buttons and
        /// the authority buttons.
        /// </summary>
        public static void SignOut()
        {
            UserContext.IsLoggedIn = false;
            UserContext.Email = null;
            UserContext.FullName = null;
            PluginDataStore.PluginUserInfo = null;
            PluginDataStore.PluginProjects = new List<PluginProject>();
            PluginDataStore.UserMessages = new List<BusbarPluginUserMessage>();
            ActiveProjectContext.ClearActiveProject();
            // The session files exist only once StorageService has set its folders up.
            try { StorageService.ClearUserSession(); } catch { }
            UIContext.RefreshLoginLogoutButtons();
        }
    }
}
