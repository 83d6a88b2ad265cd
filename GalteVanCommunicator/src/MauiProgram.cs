using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Images;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Services.CallRecorders;
using GalteVan.Communicator.BusinessLogic.UsbPhones;
using GalteVan.Communicator.Controls.Alerts;
using GalteVan.Communicator.Controls.Calendar;
using GalteVan.Communicator.Controls.CallsJournal;
using GalteVan.Communicator.Controls.Calls;
using GalteVan.Communicator.Controls.Calls.IncomingCalls;
using GalteVan.Communicator.Controls.Chats;
using GalteVan.Communicator.Controls.Contacts;
using GalteVan.Communicator.Controls.Events;
using GalteVan.Communicator.Controls.Filters;
using GalteVan.Communicator.Controls.Headers;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Notifications;
using GalteVan.Communicator.Controls.Primitives.GaltevanCollection;
using GalteVan.Communicator.Controls.Users;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.Pages;
using GalteVan.Communicator.VirtualWindows;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Controls.Settings;
using GalteVan.Communicator.Controls;
using GalteVan.Communicator.Controls.Tabs;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.Controls.Primitives;
#if WINDOWS
using GalteVan.Communicator.Platforms.Controls;
using GalteVan.Communicator.Platforms.Windows.Controls;
using TitleBar = GalteVan.Communicator.Platforms.Windows.Controls.TitleBar;
using GalteVan.Communicator.Platforms.Windows.Extensions;
#endif
using GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;
using GalteVan.Communicator.Sound.Codecs.Abstractions;
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Controls.RichText;

namespace GalteVan.Communicator;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        builder
            .UseMauiApp<App>()
            .ConfigureMauiHandlers(handlers =>
            {
#if WINDOWS
                // Each custom control is mapped to its own handler. A control without a mapping
                // here is rendered by whatever handler its base type resolves to.
                handlers.AddHandler<GaltevanEntry, GaltevanEntryHandler>();
                handlers.AddHandler<GaltevanEditor, GaltevanEditorHandler>();
                handlers.AddHandler<MainWindow, MainWindowHandler>();
                handlers.AddHandler<RichTextControl, RichTextControlHandler>();
                handlers.AddHandler<TestSelectableChatContentView, TestSelectableChatContentViewHandler>();
#endif
            });

        // This is registered before the services that follow.
        builder.AddApplicationLifetime();

        builder.Services.AddSingleton<UrlSchemaService>();
        builder.Services.AddSingleton<FastPhrasesService>();
        builder.Services.AddSingleton<ChatStorageService>();
        builder.Services.AddSingleton<CollectionLayoutMetricsService>();
        builder.Services.AddSingleton<TranslateService>();
        
        // AddTelephony adds the telephony registrations before the explicit telephony handler
        // registrations further down. If it registers any of the same service types, the later
        // registrations take precedence for single resolves.
        builder.Services.AddTelephony();

        builder.Services.AddSingleton<VolumeService>();

        builder.Services.AddSingleton<CrashDumpSenderService>();
        builder.Services.AddSingleton<CrashService>();

        builder.Services.AddSingleton<NotificationSoundService>();

        builder.Services.AddSingleton<FolderPickerService>();
        builder.Services.AddSingleton<StylesService>();

        builder.Services.AddSingleton<GaltevanUrlService>();

        builder.Services.AddSingleton<DragAndDropService>();

        builder.Services.AddSingleton<ClipboardService>();

        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<UpdateMonitorService>();
        builder.Services.AddSingleton<ApplicationAutoStartService>();
        builder.Services.AddSingleton<SystemNotificationService>();

        builder.Services.AddSingleton<CryptoService>();
        builder.Services.AddSingleton<ExplorerService>();
        builder.Services.AddSingleton<AttachmentService>();
        builder.Services.AddSingleton<RingtoneService>();
        builder.Services.AddSingleton<CallRecordService>();

        builder.Services.AddSingleton<UserService>();

        // The interface and the concrete type are registered separately, so each resolves to its
        // own singleton instance. Code that takes ITelephonyVoicePacketHandler and code that takes
        // TelephonyVoicePacketHandlerService never see the same object, and state kept in one is
        // invisible to the other. The same split applies to the three pairs below.
        builder.Services.AddSingleton<ITelephonyVoicePacketHandler, TelephonyVoicePacketHandlerService>();
        builder.Services.AddSingleton<TelephonyVoicePacketHandlerService>();

        // Same split as above: ITelephonyMessageHandler and TelephonyMessageHandlerService resolve
        // to two distinct instances.
        builder.Services.AddSingleton<ITelephonyMessageHandler, TelephonyMessageHandlerService>();
        builder.Services.AddSingleton<TelephonyMessageHandlerService>();

        // ICallNetworkService resolves to the TelephonyCallService singleton: the calls and ApplicationLifetime's
        // OnLogin/OnLogout share one instance and its state.
        builder.Services.AddSingleton<ICallNetworkService>(services => services.GetRequiredService<TelephonyCallService>());
        builder.Services.AddSingleton<TelephonyCallService>();
        builder.Services.AddSingleton<DeviceService>();

        // Same split: ITelephonyCallHandler and TelephonyCallHandlerService are two distinct
        // singletons.
        builder.Services.AddSingleton<ITelephonyCallHandler, TelephonyCallHandlerService>();
        builder.Services.AddSingleton<TelephonyCallHandlerService>();

        builder.Services.AddSingleton<ServerSettingsService>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<SafeFileService>();
        builder.Services.AddSingleton<PhotoService>();
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<HistoryService>();
        builder.Services.AddSingleton<EventsService>();
        builder.Services.AddSingleton<UnreadMessagesBadgeService>();
        // Badge requests go to an empty implementation, so IApplicationBadgeService consumers get
        // no visible application badge from this registration.
        builder.Services.AddSingleton<IApplicationBadgeService, EmptyApplicationBadgeService>();
        builder.Services.AddSingleton<ChatService>();
        builder.Services.AddSingleton<CallsService>();
        builder.Services.AddSingleton<CallsJournalService>();
        builder.Services.AddSingleton<AuthenticationService>();

        builder.Services.AddSingleton<PageNavigator>();

        builder.Services.AddSingleton<IApplicationInformation, ApplicationInformation>();

        builder.Services.AddSingleton<ICodecFactory, SpeexCodecFactory>();
        builder.Services.AddSingleton<ITelephonySessionKeyAccessor, TelephonySessionKeyAccessor>();

        builder.Services.AddSingleton<GalteVanHttpClient>();
        builder.Services.AddSingleton<FintezaCookieService>();

        builder.Services.AddSingleton<TelephonyNetworkClient>();

        builder.Services.AddSingleton<IWindowCreator, WindowCreator>();
        builder.Services.AddSingleton<SoundDeviceManager>();
        builder.Services.AddSingleton<Jobs>();
        builder.Services.AddKeyedSingleton<Jobs>(Constants.ServicesKeys.UIJobs);

        // Scoped registrations give one instance per service scope. Resolving them from the root
        // provider makes them behave as a single shared instance.
        builder.Services.AddScoped<MainPage>();
        builder.Services.AddScoped<LoginPage>();
        builder.Services.AddScoped<AboutWindowPage>();
        builder.Services.AddScoped<SettingsWindowPage>();

        builder.Services.AddScoped<MainPageViewModel>();
        builder.Services.AddScoped<LoginPageViewModel>();
        builder.Services.AddScoped<AboutWindowPageViewModel>();
        builder.Services.AddScoped<SettingsWindowPageViewModel>();
        builder.Services.AddScoped<NotificationsPageViewModel>();
        builder.Services.AddScoped<ChatWindowPageViewModel>();

        builder.Services.AddScoped<AlertMessageListViewModel>();

        builder.Services.AddScoped<FilterPanelViewModel>();

        builder.Services.AddScoped<CalendarYearViewModel>();
        builder.Services.AddScoped<CalendarYearsRangeViewModel>();
        builder.Services.AddScoped<CalendarYearsRangeNavigationViewModel>();
        builder.Services.AddScoped<CalendarYearNavigationViewModel>();
        builder.Services.AddScoped<CalendarViewModel>();
        builder.Services.AddScoped<CalendarNavigationViewModel>();
        builder.Services.AddScoped<CalendarMonthViewModel>();
        builder.Services.AddScoped<CalendarMonthNavigationViewModel>();
        builder.Services.AddScoped<CalendarCellViewModel>();

        builder.Services.AddScoped<EventsViewModel>();
        builder.Services.AddScoped<NotificationItemViewModel>();

        builder.Services.AddScoped<CallsJournalContextMenuViewModel>();
        builder.Services.AddScoped<CallsJournalViewModel>();
        builder.Services.AddScoped<CallsJournalItemViewModel>();
        builder.Services.AddScoped<CallsJournalGroupViewModel>();

        builder.Services.AddScoped<MainCallActionsViewModel>();

        builder.Services.AddScoped<IncomingCallViewModel>();
        builder.Services.AddScoped<IncomingCallListViewModel>();
        builder.Services.AddScoped<MainCallViewModel>();
        builder.Services.AddScoped<CallViewModel>();
        builder.Services.AddScoped<CallsContainerViewModel>();
        builder.Services.AddScoped<CallParticipantViewModel>();
        builder.Services.AddScoped<CallParticipantsViewModel>();
        builder.Services.AddScoped<CallKeypadViewModel>();
        builder.Services.AddScoped<CallKeypadButtonViewModel>();
        builder.Services.AddScoped<CallAvatarViewModel>();

        // These settings view models are singletons, unlike the scoped view models around them.
        // Every scope therefore shares one instance and the settings state it holds.
        builder.Services.AddSingleton<DownloadFolderViewModel>();
        builder.Services.AddSingleton<EventsSettingsViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<AuthenticationSettingsViewModel>();
        builder.Services.AddSingleton<AudioSettingsViewModel>();

        builder.Services.AddScoped<LoginPageMenuViewModel>();
        builder.Services.AddScoped<CommonMenuViewModel>();
        builder.Services.AddScoped<CurrentUserViewModel>();

        builder.Services.AddScoped<UserPreviewViewModel>();
        builder.Services.AddScoped<UserPhotoViewModel>();

        builder.Services.AddScoped<SubMenuViewModel>();
        builder.Services.AddScoped<ContextMenuViewModel>();

        builder.Services.AddScoped<TranslationLanguageChoiceViewModel>();

        builder.Services.AddScoped<ChatParticipantMenuViewModel>();
        builder.Services.AddScoped<FastPhrasesViewModel>();
        builder.Services.AddScoped<SendAttachmentsViewModel>();
        builder.Services.AddScoped<ChatMenuViewModel>();
        builder.Services.AddScoped<ChatParticipantListViewModel>();
        builder.Services.AddScoped<ChatAddParticipantsViewModel>();
        builder.Services.AddScoped<ChatAddParticipantsWithContactsViewModel>();
        builder.Services.AddScoped<OpenedChatListViewModel>();
        builder.Services.AddScoped<PublicChatOnlineStatusSwitcherViewModel>();
        builder.Services.AddScoped<ChatViewModel>();

        builder.Services.AddScoped<ChatJournalContextMenuViewModel>();
        builder.Services.AddScoped<ChatJournalViewModel>();
        builder.Services.AddScoped<ChatMessagesViewModel>();
        builder.Services.AddScoped<ChatMessagesItemViewModel>();
        builder.Services.AddScoped<ChatMessageFormViewModel>();
        builder.Services.AddScoped<PublicChatHeaderViewModel>();
        builder.Services.AddScoped<ChatHeaderViewModel>();

        // Transient registrations give a new instance on every resolve. Each RateLimitService
        // consumer therefore keeps its own limit state.
        builder.Services.AddTransient<ContactsListViewModel>();
        builder.Services.AddTransient<ContactCommandsViewModel>();
        builder.Services.AddTransient<RateLimitService>();
        builder.Services.AddScoped<ContactViewModel>();
        builder.Services.AddScoped<ContactGroupViewModel>();

        builder.Services.AddScoped<MenuViewModel>();
        builder.Services.AddScoped<MenuItemViewModel>();

        builder.Services.AddScoped<TabsButtonViewModel>();
        builder.Services.AddScoped<TabsViewModel>();

        builder.PlatformCustomizations();

        // Debug is the default minimum level for every category not filtered below.
        builder.Logging.SetMinimumLevel(LogLevel.Debug);
        // The category names are the full type names, which match the category that ILogger<T>
        // uses. These three types are capped at Information while everything else logs at Debug,
        // which keeps their frequent debug output out of the log files.
        builder.Logging.AddFilter(typeof(GaltevanCollectionViewService).FullName, LogLevel.Information);
        builder.Logging.AddFilter(typeof(UsbPhone).FullName, LogLevel.Information);
        builder.Logging.AddFilter(typeof(HidHandleCommandService).FullName, LogLevel.Information);
        // File logging and the log reader are both attached to the same logging pipeline, so both
        // receive the same filtered output.
        builder.Logging.AddFiles();
        builder.Logging.AddLogReader();

        // This registration comes after PlatformCustomizations. When a single service is resolved,
        // the last registration for a type wins, so this provider replaces any
        // IImageSourceServiceProvider added earlier. The factory receives the built provider, so
        // custom image sources can resolve other services from it.
        builder.Services.AddSingleton<IImageSourceServiceProvider>(services => new CustomImageSourceServiceProvider(services));

        var app = builder.Build();

        // This must run after Build, because app.Services only exists from here on. It must also
        // run before any title bar resolves services through this static.
#if WINDOWS
        TitleBar.Services = app.Services;
#endif

        // The result is discarded. The call only forces the ApplicationLifetime singleton to be
        // constructed now, instead of on its first use elsewhere.
        app.Services.GetService<ApplicationLifetime>();

        // UILogger must be initialised before any UILogger call, including the one just below. Its
        // category is "UI", so the filters above do not apply to it.
        UILogger.Init(app.Services.GetService<ILoggerFactory>().CreateLogger("UI"));

        UILogger.LogInformation($"App built  (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
        // The stopwatch is restarted here, so later timings count from the moment the app was
        // built, not from process start.
        GlobalStopwatch.Stopwatch.Restart();

        return app;
    }
}
