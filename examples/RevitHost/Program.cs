// Example host, not part of the add-in: does Revit's part on the stand-ins (stubs/). It loads the
// add-in as Finch.addin says, starts it, opens a project file, runs the ribbon command, shows the
// pane in a plain window until it is closed, and shuts the add-in down.
//   RevitHost <project file>
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: RevitHost <project file>");
                return 2;
            }

            // 1. The class the manifest names, created from the assembly it names.
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var manifest = XDocument.Load(Path.Combine(folder, "Finch.addin")).Descendants("AddIn").First();
            var assembly = Assembly.LoadFrom(Path.Combine(folder, Path.GetFileName(manifest.Element("Assembly").Value.Replace('\\', '/'))));
            var addin = (IExternalApplication)Activator.CreateInstance(assembly.GetType(manifest.Element("FullClassName").Value, true));

            // 2. The session, and what the add-in gets while it starts.
            var session = new Autodesk.Revit.ApplicationServices.Application("2025");
            var application = new UIControlledApplication(session);
            addin.OnStartup(application);

            // 3. The project: its DocumentOpened event hands the document to the add-in.
            session.OpenDocumentFile(args[0]);

            // 4. The ribbon button's command, as a click runs it; then each shown pane, in a plain
            //    window (Revit has no WPF Application object, nor does this host).
            var message = "";
            var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType("Finch.ShowFinchCommand", true));
            command.Execute(new ExternalCommandData(new UIApplication(session)), ref message, null);
            foreach (var pane in Panes.Shown)
            {
                new Window { Title = "Finch", Content = pane.FrameworkElement, Width = 420, Height = 800 }.ShowDialog();
            }

            // 5. Revit closes.
            addin.OnShutdown(application);
            return 0;
        }
    }
}
