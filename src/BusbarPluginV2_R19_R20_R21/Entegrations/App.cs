/*
 * Exposes the Windows user name, Revit version and user email as static shortcuts that read the
 * context values anew on each access.
 */
using BusbarPluginV2_R19_R20_R21.Core;

namespace BusbarPluginV2_R19_R20_R21.Entegrations
{
    public static class App
    {
        public static string userName_ => UserContext.WindowsUserName;
        public static string revitversion => RevitContext.Revit_Version;
        public static string Client_Name => UserContext.Email;
    }
}
