// Stand-in for Revit's API (RevitAPIUI): the user-interface application, documents and views, external events and commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Only Succeeded exists in this stub, while Revit's Result also has Cancelled and Failed.
    /// </summary>
    public enum Result { Succeeded = 0 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// This stub uses only Accepted and Denied, while Revit's enum also has Pending and TimedOut.
    /// </summary>
    public enum ExternalEventRequest { Accepted, Denied }

    /// <summary>An event an add-in raises from outside Revit's API context; here its handler runs at once, in the API context.</summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            handler.Execute(new UIApplication(Autodesk.Revit.ApplicationServices.Application.Session));
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;
    }

    /// <summary>The session as the user interface sees it: the active document and the panes.</summary>
    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(application));
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument =>
            Application.activeDocument != null && Application.activeDocument.IsValidObject ? new UIDocument(Application.activeDocument) : null;

        /// <summary>No main window exists here.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id) => Panes.Get(id);
    }

    /// <summary>What an add-in gets while Revit starts it: the application, the ribbon, panes and view events.</summary>
    public class UIControlledApplication
    {
        /// <summary>Made by the host that starts add-ins, for its session.</summary>
        internal UIControlledApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(application ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(application)));
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => UIEvents.ViewActivated += value;
            remove => UIEvents.ViewActivated -= value;
        }

        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged
        {
            add => UIEvents.DockableFrameVisibilityChanged += value;
            remove => UIEvents.DockableFrameVisibilityChanged -= value;
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => Ribbon.CreatePanel(Ribbon.AddInsTab, panelName);
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => Panes.Register(id, title, provider);
    }

    /// <summary>A document as the user interface sees it: its selection, its open views.</summary>
    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        }

        public Document Document { get; }
        public UIApplication Application => new UIApplication(Document.Application);
        public Autodesk.Revit.UI.Selection.Selection Selection => new Autodesk.Revit.UI.Selection.Selection(Document);

        public IList<UIView> GetOpenUIViews() =>
            Document.openViews.Where(id => Document.GetElement(id) is View).Select(id => new UIView(Document, id)).ToList();

        /// <summary>Redraws the active view: the active drawing servers draw into it.</summary>
        public void RefreshActiveView()
        {
            if (Document.ActiveView != null) Render(Document.ActiveView);
        }

        public void UpdateAllOpenViews()
        {
            foreach (var id in Document.openViews.ToList())
                if (Document.GetElement(id) is View view) Render(view);
        }

        private static void Render(View view) =>
            (ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService)?.Render(view);

    }

    /// <summary>A view open in a window.</summary>
    public class UIView
    {
        private readonly Document document;

        internal UIView(Document document, ElementId viewId)
        {
            this.document = document;
            ViewId = viewId;
        }

        public ElementId ViewId { get; }
        public bool IsValidObject => document.IsValidObject && document.openViews.Contains(ViewId) && document.GetElement(ViewId) != null;

        /// <summary>Closes the view's window; the last open view cannot be closed.</summary>
        public void Close()
        {
            if (!IsValidObject) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The view is not open.");
            if (document.openViews.Count(id => document.GetElement(id) is View) <= 1) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The last open view cannot be closed.");
            document.openViews.Remove(ViewId);
            if (document.ActiveView?.Id == ViewId)
            {
                var next = document.openViews.Select(document.GetElement).OfType<View>().First();
                document.OpenView(next);
                UIEvents.RaiseViewActivated(document);
            }
        }
    }

    internal static class UIEvents
    {
        internal static event EventHandler<ViewActivatedEventArgs> ViewActivated;
        internal static event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

        internal static void RaiseViewActivated(Document document) =>
            ViewActivated?.Invoke(new UIApplication(document.Application), new ViewActivatedEventArgs(document));

        internal static void RaiseVisibilityChanged(DockablePaneId id, bool shown) =>
            DockableFrameVisibilityChanged?.Invoke(null, new DockableFrameVisibilityChangedEventArgs(id, shown));
    }

    // ---- dialogs ----

    public enum TaskDialogResult { Ok, Cancel, Retry, Yes, No, Close }

    [Flags]
    public enum TaskDialogCommonButtons { Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>A message dialog. Nobody answers here: a dialog gets its default answer.</summary>
    public static class TaskDialog
    {
        /// <summary>The answer of the first of the dialog's buttons.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            // The buttons are checked in the order Ok, Yes, Close, Cancel, No, Retry, so Yes | No
            // answers Yes at once. Revit instead shows the dialog and returns the button the user
            // clicks.
            foreach (var (button, result) in new[] { (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes), (TaskDialogCommonButtons.Close, TaskDialogResult.Close), (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel), (TaskDialogCommonButtons.No, TaskDialogResult.No), (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry) })
                if (buttons.HasFlag(button)) return result;
            // When no button flag is set, this stub answers Close without showing anything,
            // whereas Revit displays a dialog.
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        internal DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown)
        {
            PaneId = paneId;
            DockableFrameShown = shown;
        }

        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }
}
