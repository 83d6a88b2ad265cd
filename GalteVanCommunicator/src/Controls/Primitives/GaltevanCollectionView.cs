/*
 * Hosts a scroll view wrapping an absolute layout, and drives their contents through two services:
 * a view service built over those two elements, and a collection service built on top of the view
 * service with a shared scheduler. Each bindable property has a static change callback that casts
 * the new value and hands it to an instance setter, which forwards it to one or both services.
 * Templates and jobs go to the view service; items, heights, the load command and the extra view
 * count go to the collection service; the collection name goes to both. When the inner layout
 * resizes, its height can be passed back as a fitted height, and every child is stretched to the
 * layout's width.
 */
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

namespace GalteVan.Communicator.Controls.Primitives;

public class GaltevanCollectionView : ContentView
{
    /// <summary>
    /// Each registration below names a change callback, and MAUI invokes it only when the stored
    /// value actually changes, so a property's default is never forwarded to the services by these
    /// callbacks.
    /// </summary>
    public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
        nameof(ItemTemplate),
        typeof(DataTemplate),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: ItemTemplatePropertyChanged);

    public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(
        nameof(HeaderTemplate),
        typeof(DataTemplate),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: HeaderTemplatePropertyChanged);

    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(System.Collections.IList),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: ItemsSourcePropertyChanged);

    /// <summary>
    /// With a default of 0.0, a height reaches the collection service only once a different value
    /// is set.
    /// </summary>
    public static readonly BindableProperty HeaderHeightProperty = BindableProperty.Create(
        nameof(HeaderHeight),
        typeof(double),
        typeof(GaltevanCollectionView),
        0.0,
        BindingMode.OneWay,
        propertyChanged: HeaderHeightPropertyChanged);

    public static readonly BindableProperty ItemHeightProperty = BindableProperty.Create(
        nameof(ItemHeight),
        typeof(double),
        typeof(GaltevanCollectionView),
        0.0,
        BindingMode.OneWay,
        propertyChanged: ItemHeightChanged);

    public static readonly BindableProperty LoggerFactoryProperty = BindableProperty.Create(
        nameof(LoggerFactory),
        typeof(ILoggerFactory),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: LoggerFactoryChanged);

    public static readonly BindableProperty CollectionNameProperty = BindableProperty.Create(
        nameof(CollectionName),
        typeof(string),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: CollectionNameChanged);

    public static readonly BindableProperty JobsProperty = BindableProperty.Create(
        nameof(Jobs),
        typeof(Jobs),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: JobsPropertyChanged);

    public static readonly BindableProperty LoadCommandProperty = BindableProperty.Create(
        nameof(LoadCommand),
        typeof(ICommand),
        typeof(GaltevanCollectionView),
        null,
        BindingMode.OneWay,
        propertyChanged: LoadCommandPropertyChanged);

    /// <summary>
    /// The default of 1 is never pushed to the collection service; only later changes to another
    /// value are.
    /// </summary>
    public static readonly BindableProperty AdditionalViewCountProperty = BindableProperty.Create(
        nameof(AdditionalViewCount),
        typeof(int),
        typeof(GaltevanCollectionView),
        1,
        BindingMode.OneWay,
        propertyChanged: AdditionalViewCountChanged);

    /// <summary>
    /// This property has no change callback. The flag is read only in OnSizeChanged, so toggling it
    /// takes effect on the next resize of the inner layout.
    /// </summary>
    public static readonly BindableProperty FitHeightToContentProperty = BindableProperty.Create(
        nameof(FitHeightToContent),
        typeof(bool),
        typeof(GaltevanCollectionView),
        false);

    /// <summary>
    /// The scroll view becomes this control's Content and wraps the absolute layout, whose children
    /// are widened in OnSizeChanged.
    /// </summary>
    private readonly ScrollView m_scrollView;
    private readonly AbsoluteLayout m_absoluteLayout;
    /// <summary>
    /// The collection service is built over this same instance, so the two must stay paired.
    /// </summary>
    private GaltevanCollectionViewService m_viewService;
    private GaltevanCollectionService<VisualElement> m_galtevanCollectionService;
    /// <summary>
    /// Kept so UpdateLoggers can create fresh loggers; it is null until a factory is supplied or
    /// after one is cleared.
    /// </summary>
    private ILoggerFactory? m_loggerFactory;
    /// <summary>
    /// Trimmed form of CollectionName, which is the value both services receive.
    /// </summary>
    private string? m_collectionName;

    /// <summary>
    /// The visual tree is built before the services because the view service takes the scroll view
    /// and layout as arguments. The size handler is attached to the layout, not to this control, so
    /// it follows the layout's own size rather than the viewport's.
    /// </summary>
    public GaltevanCollectionView()
    {
        m_scrollView = new ScrollView();
        Content = m_scrollView;

        m_absoluteLayout = new AbsoluteLayout();
        m_scrollView.Content = m_absoluteLayout;

        m_absoluteLayout.SizeChanged += OnSizeChanged;

        m_viewService = new GaltevanCollectionViewService(m_scrollView, m_absoluteLayout);
        // The collection service receives the view service and the scheduler singleton, so every
        // instance of this control shares that scheduler.
        m_galtevanCollectionService = new GaltevanCollectionService<VisualElement>(m_viewService, GaltevanCollectionScheduler.Instance);
        // Grouping is switched on for every instance, and no property exposes it.
        m_galtevanCollectionService.IsGrouped = true;
    }

    public int AdditionalViewCount
    {
        get => (int)GetValue(AdditionalViewCountProperty);
        set => SetValue(AdditionalViewCountProperty, value);
    }

    public bool FitHeightToContent
    {
        get => (bool)GetValue(FitHeightToContentProperty);
        set => SetValue(FitHeightToContentProperty, value);
    }

    public DataTemplate ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public DataTemplate HeaderTemplate
    {
        get => (DataTemplate)GetValue(HeaderTemplateProperty);
        set => SetValue(HeaderTemplateProperty, value);
    }

    public double HeaderHeight
    {
        get => (double)GetValue(HeaderHeightProperty);
        set => SetValue(HeaderHeightProperty, value);
    }

    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    public System.Collections.IList ItemsSource
    {
        get => (System.Collections.IList) GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public Jobs Jobs
    {
        get => (Jobs) GetValue(JobsProperty);
        set => SetValue(JobsProperty, value);
    }

    public ICommand LoadCommand
    {
        get => (ICommand) GetValue(LoadCommandProperty);
        set => SetValue(LoadCommandProperty, value);
    }

    public ILoggerFactory LoggerFactory
    {
        get => (ILoggerFactory)GetValue(LoggerFactoryProperty);
        set => SetValue(LoggerFactoryProperty, value);
    }

    public string CollectionName
    {
        get => (string)GetValue(CollectionNameProperty);
        set => SetValue(CollectionNameProperty, value);
    }

    /// <summary>
    /// Static callbacks receive the owner as a BindableObject. The pattern check ignores any other
    /// owner, and the 'as' cast turns a value of the wrong type into null.
    /// </summary>
    private static void ItemTemplatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetItemTemplate(newValue as DataTemplate);
    }

    private static void HeaderTemplatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetHeaderTemplate(newValue as DataTemplate);
    }

    private static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetItemsSource(newValue as System.Collections.IList);
    }

    /// <summary>
    /// Heights arrive as double and are truncated toward zero by the int cast, so 44.9 becomes 44
    /// and -0.5 becomes 0.
    /// </summary>
    private static void HeaderHeightPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view && newValue is double height)
            view.SetHeaderHeight((int) height);
    }

    private static void ItemHeightChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view && newValue is double height)
            view.SetItemHeight((int) height);
    }

    private static void LoggerFactoryChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetLoggerFactory(newValue as ILoggerFactory);
    }

    private static void CollectionNameChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetCollectionName(newValue as string);
    }

    private static void JobsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetJobs(newValue as Jobs);
    }

    private static void LoadCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view)
            view.SetLoadCommand(newValue as ICommand);
    }

    /// <summary>
    /// The pattern unboxes the value, so a value that is not an int is ignored instead of throwing.
    /// </summary>
    private static void AdditionalViewCountChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is GaltevanCollectionView view && newValue is int count)
            view.SetAdditionalViewCount(count);
    }

    private void SetAdditionalViewCount(int additionalViewCount)
    {
        m_galtevanCollectionService.SetAdditionalViewCount(additionalViewCount);
    }

    private void SetHeaderHeight(int height)
    {
        m_galtevanCollectionService.SetHeaderHeight(height);
    }

    private void SetHeaderTemplate(DataTemplate dataTemplate)
    {
        m_viewService.SetHeaderTemplate(dataTemplate);
    }

    private void SetItemHeight(int height)
    {
        m_galtevanCollectionService.SetItemHeight(height);
    }

    private void SetItemsSource(System.Collections.IList list)
    {
        m_galtevanCollectionService.SetItemsSource(list);
    }

    private void SetItemTemplate(DataTemplate dataTemplate)
    {
        m_viewService.SetItemTemplate(dataTemplate);
    }

    private void SetJobs(Jobs jobs)
    {
        m_viewService.SetJobs(jobs);
    }

    private void SetLoadCommand(ICommand command)
    {
        m_galtevanCollectionService.SetLoadCommand(command);
    }

    private void SetLoggerFactory(ILoggerFactory? loggerFactory)
    {
        m_loggerFactory = loggerFactory;
        UpdateLoggers();
    }

    /// <summary>
    /// Surrounding whitespace is trimmed, so '  Inbox ' becomes 'Inbox', while null stays null
    /// through the ?. operator. The view service is told first, then the collection service, both
    /// with the same trimmed value.
    /// </summary>
    private void SetCollectionName(string? collectionName)
    {
        m_collectionName = collectionName?.Trim();
        m_viewService.SetCollectionName(m_collectionName);
        m_galtevanCollectionService.SetCollectionName(m_collectionName);
    }

    /// <summary>
    /// Creates one logger per service, categorised by that service's type. With a null factory it
    /// returns early, so loggers already handed to the services stay in place.
    /// </summary>
    private void UpdateLoggers()
    {
        if (m_loggerFactory is null)
            return;

        m_viewService.SetLogger(m_loggerFactory.CreateLogger<GaltevanCollectionViewService>());
        m_galtevanCollectionService.SetLogger(m_loggerFactory.CreateLogger<GaltevanCollectionService<VisualElement>>());
    }

    private void OnSizeChanged(object? sender, EventArgs e)
    {
        // Height is negative before the layout has been measured, so that state is skipped. A
        // measured height of 812.6 is truncated to 812 before being passed on.
        if (FitHeightToContent && m_absoluteLayout.Height >= 0)
            m_viewService.SetHeight((int)m_absoluteLayout.Height);

        // Each visual child is stretched to the layout's width. Children added after this event
        // keep their own width until the next resize.
        foreach (var child in m_absoluteLayout.Children)
        {
            if (child is VisualElement element)
                element.WidthRequest = m_absoluteLayout.Width;
        }
    }
}
