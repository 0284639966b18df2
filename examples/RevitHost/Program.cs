// A stand-in Revit host: the host's part of starting an add-in and no more, as Revit does it. It reads the .addin
// manifest, loads the assembly it names, creates the application class, calls OnStartup with the stand-in
// UIControlledApplication, prints the ribbon it built, raises ApplicationInitialized and an Idling (running the
// external events raised meanwhile) and, given a command class, runs that command on a new stand-in project.
//   dotnet run --project examples/RevitHost -- [--server http://127.0.0.1:5080] [manifest.addin] [CommandClass]
// --server points the add-in's URL settings (BUSBAR_* variables) at a running stub server (default
// http://127.0.0.1:5080, the stub server's own default port); start it first.
// On Linux it stops where WPF is first needed. Exit codes: 0 done, 1 error, 3 stopped at the first WPF use.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

string manifest = Path.Combine(AppContext.BaseDirectory, "BusbarPlugin.addin"), command = null, server = "http://127.0.0.1:5080";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--server" && i + 1 < args.Length) server = args[++i];
    else if (args[i].EndsWith(".addin", StringComparison.OrdinalIgnoreCase)) manifest = Path.GetFullPath(args[i]);
    else command = args[i];
}
foreach (var setting in PluginServer.Server.SettingsFor(server.TrimEnd('/'))) Environment.SetEnvironmentVariable(setting.Key, setting.Value);

// The manifest: one external application. Its Assembly path is relative to the manifest's folder.
XElement addIn = XDocument.Load(manifest).Root.Elements("AddIn").First(a => (string)a.Attribute("Type") == "Application");
string folder = Path.GetDirectoryName(manifest);
string assemblyPath = Path.Combine(folder, ((string)addIn.Element("Assembly")).Replace('\\', Path.DirectorySeparatorChar));
if (!File.Exists(assemblyPath)) assemblyPath = Path.Combine(folder, Path.GetFileName(assemblyPath));
Console.WriteLine("Manifest " + manifest + ": " + (string)addIn.Element("Name") + " from " + assemblyPath);
Assembly assembly = Assembly.LoadFrom(assemblyPath);
var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));

var revit = new RevitApplication { ActiveAddInId = new AddInId(Guid.Parse((string)addIn.Element("AddInId"))) };
var uiControlled = new UIControlledApplication(revit);
var uiApp = new UIApplication(revit);
try
{
    Console.WriteLine("OnStartup: " + app.OnStartup(uiControlled));
    Console.Write(uiControlled.DescribeRibbon());
    foreach (var pane in uiControlled.RegisteredPanes) Console.WriteLine("Dockable pane: " + pane.GetTitle());
    uiControlled.RaiseApplicationInitialized();
    Idle();

    if (command != null)
    {
        Type type = assembly.GetType(command) ?? LoadableTypes().FirstOrDefault(t => t.Name == command)
            ?? throw new ArgumentException("No class " + command + " in " + assembly.GetName().Name);
        // A new project opens on a view of its own (the stand-in's empty project has none yet: a 3D view).
        Document doc = revit.NewProjectDocument((string)null);
        View view;
        using (var t = new Transaction(doc, "Default 3D view"))
        {
            t.Start();
            view = View3D.CreateIsometric(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.ThreeDimensional).Id);
            t.Commit();
        }
        uiApp.OpenAndActivate(doc);
        uiControlled.RaiseViewActivated(uiApp, null, view);
        string message = "";
        Result result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(
            new ExternalCommandData { Application = uiApp, View = doc.ActiveView }, ref message, new ElementSet());
        Console.WriteLine(type.FullName + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
        Idle();
        if (result != Result.Succeeded) return 1;
    }
    Console.WriteLine("OnShutdown: " + app.OnShutdown(uiControlled));
    return 0;
}
catch (Exception ex) when (MissingWpf(ex) is string what)
{
    Console.WriteLine("stopped at the first WPF use: " + what);
    return 3;
}

void Idle()
{
    uiControlled.RaiseIdling(uiApp);
    Console.WriteLine("Idling: " + ExternalEvent.RunPending(uiApp) + " external event(s) run");
}

IEnumerable<Type> LoadableTypes()
{
    try { return assembly.GetTypes(); }
    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
}

// WPF's assemblies don't exist here: the JIT fails a method naming a WPF type with one of these.
static string MissingWpf(Exception ex)
{
    for (; ex != null; ex = ex.InnerException)
        if ((ex is FileNotFoundException or FileLoadException or TypeLoadException) &&
            (ex.Message.Contains("Presentation") || ex.Message.Contains("WindowsBase") || ex.Message.Contains("System.Xaml")))
            return (ex is FileNotFoundException f ? f.FileName : ex.Message) + " is needed by "
                + ex.StackTrace?.Split('\n')[0].Trim().Substring(3) + " and is not on this system";
    return null;
}
