// Stand-in for PowerPoint loading the add-in: writes the session file pointing at the backend stand-in, builds the
// stand-in PowerPoint with a presentation, starts ThisAddIn as the VSTO runtime does, reads GetCustomUI, calls OnLoad,
// presses each control id given on the command line and prints the presentation's shapes and tags.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
    class HostFactory : Factory, RibbonFactory
    {
        public RibbonFactory GetRibbonFactory() => this;
    }

    class HostServices : IServiceProvider
    {
        private readonly object _app;
        public HostServices(object app) { _app = app; }
        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(_app) ? _app : null;
    }

    class Control : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public object Context { get; set; }
    }

    class RibbonUI : IRibbonUI
    {
        public void Invalidate() { }
        public void InvalidateControl(string ControlID) { }
        public void ActivateTab(string ControlID) { }
    }

    static class Program
    {
        /// <summary>
        /// Usage: PowerPointHost [backend base address] control-id ...  The address defaults to BACKEND_URL; without
        /// one the backend stand-in (stubs/Backend) is started in this process on BACKEND_PORT, else 5081.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            LogHelper.InitLogger("PowerPointHost", Path.GetTempPath());
            var backend = args.FirstOrDefault(a => a.StartsWith("http")) ?? Environment.GetEnvironmentVariable("BACKEND_URL");
            Backend.BackendServer server = null;
            if (backend == null)
            {
                server = new Backend.BackendServer(int.TryParse(Environment.GetEnvironmentVariable("BACKEND_PORT"), out var port) ? port : 5081,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
                server.Start();
                backend = server.BaseAddress;
            }
            WriteSession(backend);
            Console.WriteLine($"backend: {backend}");

            var app = new ApplicationClass();
            var pres = MakePresentation(app);

            // The runtime's part: make the add-in, initialize it, start it, and ask it for its ribbon.
            var services = new HostServices(app);
            var addIn = new ThisAddIn(new HostFactory(), services);
            IEntryPoint entry = addIn;
            entry.Initialize(services);
            entry.FinishInitialization();
            entry.OnStartup();
            var ribbon = (RibbonController)addIn.RequestService(typeof(IRibbonExtensibility).GUID);

            var xml = ribbon.GetCustomUI("Microsoft.PowerPoint.Presentation");
            Console.WriteLine($"ribbon XML: {xml.Length} chars");
            ribbon.OnLoad(new RibbonUI());

            foreach (var id in args.Where(a => !a.StartsWith("http")))
            {
                var tag = Regex.Match(xml, $"id='{Regex.Escape(id)}'[^>]*?tag='([^']*)'").Groups[1].Value;
                var control = new Control { Id = id, Tag = tag };
                Console.WriteLine($"press {id}: label '{ribbon.OnRibbonGetLabel(control)}', enabled {ribbon.OnRibbonEnabled(control)}");
                ribbon.OnRibbonClick(control);
                Pump();
            }

            Print(pres);
            entry.OnShutdown();
            server?.Dispose();
            return 0;
        }

        /// <summary>
        /// A saved presentation (its full name keys the add-in's file data) with one slide: a title, a chart link,
        /// a published object shown as a picture and one shown as values (tags as the add-in writes them).
        /// </summary>
        public static Presentation MakePresentation(ApplicationClass app)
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
            pres.SaveAs(Path.Combine(folder, "Quarterly.pptx"));
            return pres;
        }

        /// <summary>
        /// OnRibbonClick is async void, as Office wants: the host pumps the UI thread's messages (where the
        /// handler's continuations are posted) for PRESS_WAIT_MS, 3000 by default.
        /// </summary>
        static void Pump()
        {
            var until = DateTime.Now.AddMilliseconds(int.TryParse(Environment.GetEnvironmentVariable("PRESS_WAIT_MS"), out var ms) ? ms : 3000);
            while (DateTime.Now < until)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>The desktop app writes these at sign-in; here they point the add-in at the backend stand-in.</summary>
        static void WriteSession(string backend)
        {
            var session = AddinUtils.GetSessionFilePath();
            var folder = Path.GetDirectoryName(session);
            Directory.CreateDirectory(folder);
            File.WriteAllText(session, $"{{\"SessionId\":\"s1\",\"CsrfToken\":\"t1\",\"Host\":\"{backend}\"}}");
            File.WriteAllText(Path.Combine(DirectoryUtils.CurrentUserFolderPath(), "TalveZoSync\\storage\\addinParams.json"),
                "{\"UserName\":\"analyst@demo.local\",\"UserId\":7,\"OrganizationId\":1,\"OrganizationName\":\"Demo Trading Ltd\"}");
        }

        static void Print(Presentation pres)
        {
            PrintTags("presentation", pres.Tags);
            foreach (Slide s in pres.Slides)
            {
                PrintTags($"slide {s.SlideIndex} {s.Name}", s.Tags);
                foreach (Shape sh in s.Shapes)
                {
                    var text = sh.HasTextFrame == MsoTriState.msoTrue ? sh.TextFrame.TextRange.Text : "";
                    var picture = (sh as ShapeClass)?.Picture;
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
