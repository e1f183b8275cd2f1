using System.IO;
using System.Linq;
using System.ServiceProcess;
using DotNetUtils;
using LormeVio.Providers;
using SyncInterfaces.Models;

namespace LormeVio
{
    /// <summary>
    /// The sync service: its context, message handler, file provider, server log and sync
    /// manager, started behind the pipes. Run "LormeVio.exe console FOLDER..." to run it in a console (Enter
    /// stops it); without "console" it runs as a Windows service (or under mono-service).
    /// </summary>
    public class LormeVioService : DRBaseService
    {
        public LormeVioService(string[] folders)
        {
            var messagesHandler = new MessagesHandler();
            AppContext = new AppContext(this, this, messagesHandler);
            ServiceName = AppContext.ServiceName;
            FileWatcherProvider = new FileWatcherProvider(AppContext, folders);
            messagesHandler.Context = AppContext;
            messagesHandler.FileWatcherProvider = FileWatcherProvider;
            messagesHandler.Init();
        }

        public override bool DoStart(ConfigSettings configSettings)
        {
            CleanCache();
            AppContext.LogsManager = new ServerLogsManager();
            AppContext.LogsManager.Init(AppContext);
            StartPipes();
            var syncManager = new SyncManager {AppContext = AppContext, FileWatcherProvider = FileWatcherProvider};
            ServiceComponent = syncManager;
            return syncManager.Init();
        }

        public override bool UpdateConfig(ConfigSettings configSettings)
        {
            AppContext.ConfigSettings = configSettings;
            return true;
        }

        public static void Main(string[] args)
        {
            LogHelper.InitLogger("LormeVio", Path.GetTempPath(), true);
            if (args.FirstOrDefault() == "console")
                new LormeVioService(args.Skip(1).ToArray()).StartConsoleAppMode(args);
            else
                Run(new LormeVioService(args));
        }
    }
}
