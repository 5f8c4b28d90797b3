// Stand-in for Revit's API (RevitAPI): the application session, its open documents and its document events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The running session: version, tolerances, open documents.</summary>
    public class Application
    {
        private static Application session;
        internal readonly List<Document> documents = new List<Document>();
        internal Document activeDocument;

        /// <summary>A session of the given version; the first one made is the one new documents join.</summary>
        public Application(string versionNumber)
        {
            VersionNumber = versionNumber ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(versionNumber));
            if (session == null) session = this;
        }

        /// <summary>The session new documents join (a 2025 session unless one was made first).</summary>
        internal static Application Session => session ?? new Application("2025");

        public string VersionNumber { get; }

        /// <summary>Curves shorter than this (in feet) are refused.</summary>
        public double ShortCurveTolerance => 1.0 / 256;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        /// <summary>
        /// Opens a file: a family file (.rfa) opens as a family document; any other as a project. The files are placeholders,
        /// so the document starts as a new one would, named after the file.
        /// </summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file name is empty.");
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The file {fileName} does not exist.");
            var open = documents.FirstOrDefault(d => d.PathName != "" && string.Equals(Path.GetFullPath(d.PathName), Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            bool family = string.Equals(Path.GetExtension(fileName), ".rfa", StringComparison.OrdinalIgnoreCase);
            var document = new Document(this, fileName, family, UnitSystem.Metric);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
            return document;
        }
    }

    /// <summary>What an add-in sees of the application while it starts: the version and the document events.</summary>
    public class ControlledApplication
    {
        private readonly Application application;

        internal ControlledApplication(Application application) { this.application = application; }

        public string VersionNumber => application.VersionNumber;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        {
            add => application.DocumentOpened += value;
            remove => application.DocumentOpened -= value;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
