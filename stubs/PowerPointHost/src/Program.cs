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
        /// <summary>Usage: PowerPointHost [backend base address] control-id ...  (the address defaults to BACKEND_URL, else http://127.0.0.1:5081/)</summary>
        [STAThread]
        static int Main(string[] args)
        {
            var backend = args.FirstOrDefault(a => a.StartsWith("http")) ?? Environment.GetEnvironmentVariable("BACKEND_URL") ?? "http://127.0.0.1:5081/";
            WriteSession(backend);

            var app = new ApplicationClass();
            var pres = app.Presentations.Add();
            var slide = pres.Slides.Add(1, 12);
            slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 40, 40, 400, 60).TextFrame.TextRange.Text = "Revenue";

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
            return 0;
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
                    PrintTags($"  shape {sh.Id} {sh.Name} {sh.Type} '{text}'", sh.Tags);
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
