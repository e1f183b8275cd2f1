/*
 * Tests MenuManager building handlers from attributed types in an assembly and dispatching ribbon
 * calls by control id. RecordingHandler is registered under two names; it logs Init, Do and
 * AfterDo into a static list, along with the manager's LockUI value at that moment. Its static
 * Proceed decides what BeforeDo returns. TestMenuManager supplies a call context built from the
 * clicked control. The tests check that both names share one handler and that labels and clicks
 * reach it with the control's tag. They also check that an unknown id does nothing, and that a
 * declined BeforeDo skips Do but still runs AfterDo with the UI unlocked.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using Microsoft.Office.Core;
using Moq;
using Xunit;

namespace Tests.AddinManagers
{
    /// <summary>
    /// Both names resolve to the same handler instance, as the first test asserts.
    /// </summary>
    [MenuHandler(Names = new[] { "t_open", "t_open_too" })]
    public class RecordingHandler : IMenuHandler
    {
        // Static, so the tests can read what the instance built by the manager recorded; each test
        // clears it before asserting.
        public static readonly List<string> Calls = new List<string>();
        public static bool Proceed = true;
        public IAddinManager AddinManager { get; set; }
        public ControlObjects Ctrl { get; set; }
        public IRangeUserSelection RangeUserSelection { get; set; }
        public bool LockUI => true;
        public void Init() => Calls.Add("init");
        public void End() { }
        public bool BeforeDo(ICallContext context) => Proceed;
        public Task Do(ICallContext context)
        {
            // LockUI => true on this handler, so Do is expected to see the manager locked.
            Calls.Add("do " + context.RibbonControl.Id + " " + context.RibbonControl.Tag + " locked=" + AddinManager.LockUI);
            return Task.CompletedTask;
        }
        // AfterDo is expected to see the lock already released.
        public void AfterDo(ICallContext context) => Calls.Add("after locked=" + AddinManager.LockUI);
        public Task OnCheckBoxDo(ICallContext context, bool val) => Task.CompletedTask;
        public bool GetCheckBoxPressed(ICallContext context) => false;
        public string GetLabel(ICallContext context) => "Open " + context.RibbonControl.Tag;
        public string GetToolTip(ICallContext context) => "";
        public bool IsEnabled(ICallContext context) => true;
        public bool IsVisible(ICallContext context) => true;
        public bool IsLoggedOutVisible(ICallContext context) => false;
        public Bitmap GetBitmap(ICallContext context) => null;
    }

    public class MenuManagerTests
    {
        static MenuManagerTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        private sealed class TestMenuManager : MenuManager
        {
            public override bool SupportsBeforeDo => true;
            /// <summary>
            /// The context has no file data but has the add-in's UI context; the clicked control is
            /// set on it so the handler can read its Id and Tag.
            /// </summary>
            public override ICallContext CurrentCallingContext(IRibbonControl control) =>
                new CallContext(null, AddinManager.UiContext) { RibbonControl = control };
            public override ICallContext CallingContextFromDocument(object document) => null;
        }

        [Fact]
        public async Task BuildsHandlersFromTheAssemblyAndDispatchesAClickByIdAndTag()
        {
            RecordingHandler.Calls.Clear();
            RecordingHandler.Proceed = true;
            var ui = new Mock<IUIContext>();
            var addin = new Mock<IAddinManager>();
            // SetupProperty stores LockUI writes, so the manager's lock and unlock can be read
            // back during the calls.
            addin.SetupProperty(a => a.LockUI);
            addin.Setup(a => a.UiContext).Returns(ui.Object);
            var manager = new TestMenuManager { AddinManager = addin.Object, Ctrl = new ControlObjects() };

            manager.BuildMenuHandlers(new[] { typeof(RecordingHandler).Assembly });
            Assert.Same(manager.TryGetHandler("t_open"), manager.TryGetHandler("t_open_too"));
            // The label is built from the tag: "Open " plus "sheet2".
            Assert.Equal("Open sheet2", manager.OnRibbonGetLabel(new Hosts.Control { Id = "t_open_too", Tag = "sheet2" }));

            // Clears the "init" entry that building the handlers recorded.
            RecordingHandler.Calls.Clear();
            await manager.OnRibbonClick(new Hosts.Control { Id = "t_open", Tag = "sheet1" });
            // No handler has this id, so nothing is added to Calls.
            await manager.OnRibbonClick(new Hosts.Control { Id = "no_such_control", Tag = "x" });
            Assert.Equal(new[] { "do t_open sheet1 locked=True", "after locked=False" }, RecordingHandler.Calls);
            ui.Verify(u => u.InvalidateRibbon(), Times.Exactly(2));
        }

        [Fact]
        public async Task DeclinedBeforeDoSkipsDoButStillUnlocksAndEnds()
        {
            var ui = new Mock<IUIContext>();
            var addin = new Mock<IAddinManager>();
            addin.SetupProperty(a => a.LockUI);
            addin.Setup(a => a.UiContext).Returns(ui.Object);
            // Ctrl is left unset here, unlike the first test.
            var manager = new TestMenuManager { AddinManager = addin.Object };
            manager.BuildMenuHandlers(new[] { typeof(RecordingHandler).Assembly });
            RecordingHandler.Calls.Clear();
            // Restored in the finally block so the static flag doesn't stay false after this test.
            RecordingHandler.Proceed = false;
            try
            {
                await manager.OnRibbonClick(new Hosts.Control { Id = "t_open", Tag = "sheet1" });
            }
            finally
            {
                RecordingHandler.Proceed = true;
            }
            // Only AfterDo is logged: Do was skipped, and the lock was released anyway.
            Assert.Equal(new[] { "after locked=False" }, RecordingHandler.Calls);
        }
    }
}
