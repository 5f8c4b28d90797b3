// Stand-in for Revit's API (RevitAPIUI): dockable panes and the ribbon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public bool VisibleByDefault { get; set; } = true;
    }

    /// <summary>Identifies a pane; equal by its GUID.</summary>
    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public bool Equals(DockablePaneId other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId a, DockablePaneId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    /// <summary>A registered pane; showing it raises the visibility event.</summary>
    public class DockablePane
    {
        internal DockablePane(DockablePaneId id) { Id = id; }

        public DockablePaneId Id { get; }

        public void Show() => Panes.SetShown(Id, true);
    }

    internal static class Panes
    {
        private static readonly Dictionary<DockablePaneId, (string title, DockablePaneProviderData data, bool shown)> panes =
            new Dictionary<DockablePaneId, (string, DockablePaneProviderData, bool)>();

        /// <summary>Registers a pane: its provider fills the pane's data at once, and the pane starts shown if visible by default.</summary>
        internal static void Register(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null || provider == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(id == null ? nameof(id) : nameof(provider));
            if (panes.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("A pane with this id is registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            panes[id] = (title, data, data.VisibleByDefault);
        }

        internal static (string title, DockablePaneProviderData data, bool shown) Entry(DockablePaneId id) =>
            panes.TryGetValue(id, out var e) ? e : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The pane is not registered.");

        /// <summary>What the host shows: the panes that are shown.</summary>
        internal static IEnumerable<DockablePaneProviderData> Shown => panes.Values.Where(p => p.shown).Select(p => p.data);

        internal static DockablePane Get(DockablePaneId id)
        {
            Entry(id);
            return new DockablePane(id);
        }

        internal static void SetShown(DockablePaneId id, bool shown)
        {
            var e = Entry(id);
            if (e.shown == shown) return;
            panes[id] = (e.title, e.data, shown);
            UIEvents.RaiseVisibilityChanged(id, shown);
        }
    }

    // ---- ribbon ----

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// The text, assembly name and class name are dropped in this stub, unlike Revit, which
        /// keeps them and runs that class when the button is pressed.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; }
        public string Name { get; }
    }

    /// <summary>A button that runs an external command (a class implementing IExternalCommand).</summary>
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }

        public ImageSource LargeImage { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The panel already has an item named \"{itemData.Name}\".");
            RibbonItem item = itemData is PushButtonData push ? new PushButton(push) : new RibbonItem(itemData);
            items.Add(item);
            return item;
        }
    }

    internal static class Ribbon
    {
        internal const string AddInsTab = "Add-Ins";
        private static readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>> { { AddInsTab, new List<RibbonPanel>() } };

        internal static RibbonPanel CreatePanel(string tabName, string panelName)
        {
            if (!tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException($"No tab \"{tabName}\".");
            if (panels.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The tab already has a panel \"{panelName}\".");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }
}
