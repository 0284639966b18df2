// Stand-in for Autodesk Revit's RevitAPIUI.dll (dockable panes): own code written from the add-in's callers.
// A pane remembers whether it is shown. Its provider is asked for its content the first time the pane is shown,
// best-effort, because the content is WPF.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Autodesk.Revit.UI
{
    public class DockablePaneId
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum DockPosition { Right = 60, Floating = 61 }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Floating;
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane
    {
        // The panes of this session by id (UIApplication.GetDockablePane reads it).
        internal static readonly Dictionary<Guid, DockablePane> Registered = new Dictionary<Guid, DockablePane>();

        readonly string _title;
        bool _shown, _setUp;

        internal DockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) { Id = id; _title = title; Provider = provider; }

        public DockablePaneId Id { get; }
        public string GetTitle() => _title;
        public bool IsShown() => _shown;
        public void Hide() { _shown = false; }

        public void Show()
        {
            if (!_setUp)
            {
                _setUp = true;
                SetUp();
            }
            _shown = true;
        }

        // stand-in only: the registered provider and what it set up (null until the first Show, or without WPF).
        public IDockablePaneProvider Provider { get; }
        public DockablePaneProviderData Data { get; private set; }

        void SetUp()
        {
            try
            {
                var data = new DockablePaneProviderData();
                Provider.SetupDockablePane(data);
                Data = data;
            }
            catch (Exception) { }
        }
    }
}
