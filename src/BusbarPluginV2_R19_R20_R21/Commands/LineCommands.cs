using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Managers;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// Base of the line commands below: each needs the open project and hands it to its manager,
    /// which picks the line and runs its own transactions.
    /// </summary>
    public abstract class LineCommand : ExternalCommandBase
    {
        protected override string Validate(ExternalCommandData commandData)
        {
            if (commandData.Application.ActiveUIDocument == null)
                return "No document is open.";
            return null;
        }

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
                return Result.Cancelled;
            return Run(doc, uidoc) ? Result.Succeeded : Result.Cancelled;
        }

        protected abstract bool Run(Document doc, UIDocument uidoc);
    }

    /// <summary>Splits a drawn route (ducts) into busbar modules.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SplitBusbarRoute : LineCommand
    {
        protected override bool Run(Document doc, UIDocument uidoc)
        {
            new BusbarSplitManager(doc, uidoc).Split();
            return true;
        }
    }

    /// <summary>Joins two busbar lines into one.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class JoinBusbarLines : LineCommand
    {
        protected override bool Run(Document doc, UIDocument uidoc)
        {
            new BusbarJoinManager(doc, uidoc).Join();
            return true;
        }
    }

    /// <summary>
    /// Replaces picked modules with a Plug-In Feeder. The manager needs an open transaction; it is
    /// kept only when the conversion ran through.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ConvertToPluginFeeder : LineCommand
    {
        protected override bool Run(Document doc, UIDocument uidoc)
        {
            using (Transaction t = new Transaction(doc, "VELVEREN - Convert to Plug-In Feeder"))
            {
                t.Start();
                if (!new ConvertToPluginFeederManager(doc, uidoc).Convert())
                {
                    t.RollBack();
                    return false;
                }
                t.Commit();
                return true;
            }
        }
    }
}
