// Stand-in for Autodesk Revit's RevitAPIUI.dll (Autodesk.Revit.UI.Events): own code written from the add-in's callers.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(View previousActiveView, View currentActiveView)
        { PreviousActiveView = previousActiveView; CurrentActiveView = currentActiveView; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        /// <summary>
        /// Read from the current view in this stub; Revit's args also carry Status.
        /// </summary>
        public Document Document => CurrentActiveView?.Document;
    }

    public class ComboBoxCurrentChangedEventArgs : EventArgs
    {
        internal ComboBoxCurrentChangedEventArgs(ComboBoxMember oldValue, ComboBoxMember newValue) { OldValue = oldValue; NewValue = newValue; }
        public ComboBoxMember OldValue { get; }
        public ComboBoxMember NewValue { get; }
    }
}
