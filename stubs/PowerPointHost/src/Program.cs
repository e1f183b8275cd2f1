// Stand-in for PowerPoint loading the add-in: writes the session file pointing at the backend stand-in, builds the
// stand-in PowerPoint with a saved presentation (or takes one given), starts ThisAddIn as the VSTO runtime does, reads GetCustomUI, calls OnLoad,
// opens the presentation (its open event reaches the add-in),
// answers the add-in's commands as the desktop app (stubs/Hosts/DesktopApp.cs), presses each control id given on the command line, prints the presentation's shapes, tags and custom XML parts and saves it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AddinAPI;
using DotNetUtils;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using RenviVex;

namespace PowerPointHost
{
    /// <summary>What the VSTO runtime hands the add-in: its factory (this add-in asks the ribbon factory for nothing).</summary>
    public class HostFactory : Factory, RibbonFactory
    {
        public RibbonFactory GetRibbonFactory() => this;
    }

    public class HostServices : IServiceProvider
    {
        private readonly object _app;
        public HostServices(object app) { _app = app; }
        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(_app) ? _app : null;
    }

    /// <summary>PowerPoint's part, step by step; the tests start the add-in through these too.</summary>
    public static class Host
    {
        /// <summary>
        /// The add-in counts a session only while the desktop app (TalveZoSync) runs: unless it does, a process of that
        /// name is started that only waits (a copy of sleep), and ended by the caller.
        /// </summary>
        public static Process StartDesktopApp()
            => Hosts.Session.StartDesktopApp();

        /// <summary>The desktop app writes these at sign-in; here they point the add-in at the backend stand-in.</summary>
        public static void WriteSession(string backend)
            => Hosts.Session.Write(backend);

        /// <summary>
        /// A saved presentation (its full name keys the add-in's file data) with one slide: a title, a chart link,
        /// a published object shown as a picture and one shown as values (tags as the add-in writes them).
        /// </summary>
        public static Presentation MakePresentation(ApplicationClass app, string name = "Quarterly.pptx")
        {
            var pres = app.Presentations.Add();
            var slide = pres.Slides.Add(1, 12);
            slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 40, 20, 600, 40).TextFrame.TextRange.Text = "Quarterly revenue";
            var chart = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 40, 80, 300, 200);
            chart.Tags.Add("talvezo_link", "dr_chart:101");
            var picture = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 360, 80, 300, 200);
            picture.Tags.Add("talvezo_link", "dr_publish_object:102");
            var values = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 40, 300, 300, 60);
            values.Tags.Add("talvezo_link", "dr_publish_object:101");
            values.Tags.Add("dr_publish_as_picture", "False");
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PowerPointHost")).FullName;
            pres.SaveAs(Path.Combine(folder, name));
            return pres;
        }

        /// <summary>The runtime's part: make the add-in, initialize it, start it, ask it for its ribbon, load the ribbon.</summary>
        public static RibbonController Load(ApplicationClass app, out IEntryPoint entry, out string ribbonXml)
        {
            var services = new HostServices(app);
            var addIn = new ThisAddIn(new HostFactory(), services);
            entry = addIn;
            entry.Initialize(services);
            entry.FinishInitialization();
            entry.OnStartup();
            var ribbon = (RibbonController)addIn.RequestService(typeof(IRibbonExtensibility).GUID);
            ribbonXml = ribbon.GetCustomUI("Microsoft.PowerPoint.Presentation");
            ribbon.OnLoad(new Hosts.RibbonUI());
            return ribbon;
        }

        /// <summary>
        /// PowerPoint's main window, whose handle is the application's HWND (made on this thread unless made already), and
        /// the person at the add-in's windows (stubs/Hosts/Windows.cs).
        /// </summary>
        public static void MakeMainWindow(ApplicationClass app)
            => app.HWND = Hosts.Windows.Main == null ? Hosts.Windows.Start("PowerPoint") : Hosts.Windows.Main.Handle.ToInt32();

        /// <summary>A control of the ribbon XML with its tag; pressing it calls OnRibbonClick and pumps the UI thread.</summary>
        public static IRibbonControl Control(string ribbonXml, string id) =>
            new Hosts.Control { Id = id, Tag = Regex.Match(ribbonXml, $"id='{Regex.Escape(id)}'[^>]*?tag='([^']*)'").Groups[1].Value };

        /// <summary>What PowerPoint would show of the control: it and each container above it that has a getVisible, with the ribbon's answer.</summary>
        public static (string Id, bool Visible)[] Visibility(RibbonController ribbon, string ribbonXml, string id) =>
            Hosts.Session.Visibility(ribbonXml, id, c => ribbon.OnRibbonVisible(Control(ribbonXml, c)));

        public static void Press(RibbonController ribbon, IRibbonControl control)
        {
            ribbon.OnRibbonClick(control);
            Pump();
        }

        /// <summary>
        /// OnRibbonClick is async void, as Office wants: the host pumps the UI thread's messages (where the
        /// handler's continuations are posted) for PRESS_WAIT_MS, 3000 by default.
        /// </summary>
        public static void Pump()
        {
            var until = DateTime.Now.AddMilliseconds(int.TryParse(Environment.GetEnvironmentVariable("PRESS_WAIT_MS"), out var ms) ? ms : 3000);
            while (DateTime.Now < until)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Usage: PowerPointHost [backend base address] [saved .pptx] (control-id [window:A,B]) ...  The address defaults to BACKEND_URL; without
        /// one the backend stand-in (stubs/Backend) is started in this process on BACKEND_PORT, else 5081.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            LogHelper.InitLogger("PowerPointHost", Path.GetTempPath());
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var backend = Hosts.Session.BackendAddress(args, out var server);
            var desktopApp = Host.StartDesktopApp();
            Host.WriteSession(backend);
            Console.WriteLine($"backend: {backend}");

            var app = new ApplicationClass();
            Host.MakeMainWindow(app);
            // a saved presentation given (a .pptx this host saved) is opened instead of a new one
            var given = args.FirstOrDefault(a => a.EndsWith(".pptx") && File.Exists(a));
            var path = given ?? Host.MakePresentation(app).FullName;
            var ribbon = Host.Load(app, out var entry, out var xml);
            // PowerPoint opens the saved presentation once the add-in has started: the add-in handles its open event.
            if (given == null) app.ActivePresentation.Close();
            var pres = app.Presentations.Open(path);
            Host.Pump();
            var desktop = new Hosts.DesktopApp(AddinUtils.AppContext.AppStoragePath, backend);
            Console.WriteLine($"ribbon XML: {xml.Length} chars");

            // window:… answers the add-in's windows opened by the control id before it.
            foreach (var id in Hosts.Windows.Steps(args.Where(a => !a.StartsWith("http") && a != path).ToList()))
            {
                var control = Host.Control(xml, id);
                Console.WriteLine($"press {id}: label '{ribbon.OnRibbonGetLabel(control)}', enabled {ribbon.OnRibbonEnabled(control)}, "
                    + Hosts.Session.Shown(Host.Visibility(ribbon, xml, id)));
                Host.Press(ribbon, control);
            }

            Print(pres);
            // the person saves the presentation as PowerPoint closes
            pres.Save();
            Console.WriteLine($"saved {pres.FullName}");
            entry.OnShutdown();
            desktop.Dispose();
            server?.Dispose();
            desktopApp?.Kill();
            return 0;
        }

        static void Print(Presentation pres)
        {
            PrintTags("presentation", pres.Tags);
            foreach (CustomXMLPart part in pres.CustomXMLParts)
                Console.WriteLine($"    xml {part.XML}");
            foreach (Slide s in pres.Slides)
            {
                PrintTags($"slide {s.SlideIndex} {s.Name}", s.Tags);
                foreach (Shape sh in s.Shapes)
                {
                    var text = sh.HasTextFrame == MsoTriState.msoTrue ? sh.TextFrame.TextRange.Text : "";
                    var picture = (sh.Fill as FillObject)?.Picture;
                    PrintTags($"  shape {sh.Id} {sh.Name} {sh.Type} '{text}'" + (picture == null ? "" : $" picture {Path.GetFileName(picture)}"), sh.Tags);
                }
            }
        }

        static void PrintTags(string head, Tags tags)
        {
            Console.WriteLine(head);
            for (int i = 1; i <= tags.Count; i++)
                Console.WriteLine($"    {tags.Name(i)} = {tags.Value(i)}");
        }
    }
}
