/*
 * Provides a bindable picker control that shows either a native MAUI Picker or its own bordered
 * select box with a dropdown overlay, chosen once in the constructor by
 * ShouldAvoidNativePickerOnThisPlatform. Items come from ItemsSource when it is set and otherwise
 * from the Items string collection. RefreshItems copies them into a snapshot list that feeds both
 * the native picker and the dropdown. SelectedIndex and SelectedItem are kept consistent through
 * SetSelection, whose flag stops their change handlers from feeding back into each other, while a
 * second flag records which of the two was last set from outside so an item refresh knows whether
 * to keep the index or the item. An observable ItemsSource is watched for changes only while the
 * control is loaded.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.BackgroundFrames;
using Microsoft.Maui.Controls.Shapes;
using ContentView = Microsoft.Maui.Controls.ContentView;

namespace GalteVan.Communicator.Controls.Settings
{
    /// <summary>
    /// Values written inside the element in XAML go into Items, the string list that is read only
    /// while ItemsSource is null.
    /// </summary>
    [ContentProperty(nameof(Items))]
    public class SafePicker : ContentView
    {
        #region Bindable Properties

        /// <summary>
        /// A new value stops watching the old source, watches the new one when it raises
        /// CollectionChanged, and reloads the items.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(SafePicker),
                default(IEnumerable),
                BindingMode.OneWay,
                propertyChanged: OnItemsSourceChanged);

        /// <summary>
        /// Defaults to -1, meaning nothing selected. A request outside 0..count-1 is normalized to
        /// -1 by the change handler and then raises no selection events. For example, with 3 items,
        /// setting 5 leaves SelectedIndex at -1.
        /// </summary>
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(
                nameof(SelectedIndex),
                typeof(int),
                typeof(SafePicker),
                -1,
                BindingMode.TwoWay,
                propertyChanged: OnSelectedIndexChanged);

        /// <summary>
        /// May hold a value that is not in the list. In that case SelectedIndex is -1 but the
        /// button still shows the item's text, until the next item refresh clears it.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(
                nameof(SelectedItem),
                typeof(object),
                typeof(SafePicker),
                default,
                BindingMode.TwoWay,
                propertyChanged: OnSelectedItemChanged);

        /// <summary>
        /// Shown in the select box only while SelectedItem is null, and only when Placeholder is
        /// null.
        /// </summary>
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(
                nameof(Title),
                typeof(string),
                typeof(SafePicker),
                default(string),
                BindingMode.OneWay,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// Takes precedence over Title as the empty-selection text in GetButtonText.
        /// </summary>
        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(
                nameof(Placeholder),
                typeof(string),
                typeof(SafePicker),
                default(string),
                BindingMode.OneWay,
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty CancelTextProperty =
            BindableProperty.Create(
                nameof(CancelText),
                typeof(string),
                typeof(SafePicker),
                "Cancel");

        /// <summary>
        /// Used only while ItemDisplayMemberPath is blank; CreateDisplayBinding gives the member
        /// path precedence.
        /// </summary>
        public static readonly BindableProperty ItemDisplayBindingProperty =
            BindableProperty.Create(
                nameof(ItemDisplayBinding),
                typeof(BindingBase),
                typeof(SafePicker),
                default(BindingBase),
                BindingMode.OneWay,
                propertyChanged: OnItemDisplayBindingChanged);

        public static readonly BindableProperty ItemDisplayMemberPathProperty =
            BindableProperty.Create(
                nameof(ItemDisplayMemberPath),
                typeof(string),
                typeof(SafePicker),
                default(string),
                BindingMode.OneWay,
                propertyChanged: OnItemDisplayMemberPathChanged);

        /// <summary>
        /// Null by default; the fallback text color is used instead, and the disabled color
        /// overrides both while IsEnabled is false.
        /// </summary>
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(
                nameof(TextColor),
                typeof(Color),
                typeof(SafePicker),
                default(Color),
                BindingMode.OneWay,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// Defaults to 14 and is applied to the select box text and to each dropdown row label.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(
                nameof(FontSize),
                typeof(double),
                typeof(SafePicker),
                14d,
                BindingMode.OneWay,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// Applied only to the select box text; dropdown rows do not read it.
        /// </summary>
        public static readonly BindableProperty FontAttributesProperty =
            BindableProperty.Create(
                nameof(FontAttributes),
                typeof(FontAttributes),
                typeof(SafePicker),
                FontAttributes.None,
                BindingMode.OneWay,
                propertyChanged: OnVisualPropertyChanged);

        #endregion

        #region Constructors

        /// <summary>
        /// Fields are created in dependency order. The two labels must exist before
        /// CreateSelectBorder adds them to its grid, and the native picker and both item lists must
        /// exist before RefreshItems runs at the end. A failure is logged and then rethrown, so
        /// construction still fails.
        /// </summary>
        public SafePicker()
        {
            try
            {
                this.m_items = [];
                // Edits to Items reload the list only while ItemsSource is null; see
                // OnItemsCollectionChanged.
                this.m_items.CollectionChanged += OnItemsCollectionChanged;
                // Starts empty so code that reads m_effectiveItems before the first RefreshItems
                // never meets null.
                this.m_effectiveItems = [];
                // The Loaded and Unloaded handlers start and stop watching an observable
                // ItemsSource.
                this.Loaded += OnLoaded;
                this.Unloaded += OnUnloaded;

                this.m_nativePicker = new Picker
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };
                this.m_nativePicker.SelectedIndexChanged += OnNativePickerSelectedIndexChanged;

                // FontSize here reads the bindable default of 14; UpdateButtonVisuals reapplies
                // the current value later.
                this.m_selectedTextLabel = new Label
                {
                    FontSize = this.FontSize,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    Margin = new Thickness(8, 0, 4, 0),
                    TextColor = s_textColor,
                    VerticalTextAlignment = TextAlignment.Center
                };

                // The ">" glyph is rotated a quarter turn so it serves as the dropdown arrow.
                this.m_arrowLabel = new Label
                {
                    FontSize = 11,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Text = ">",
                    TextColor = s_textColor,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = 18,
                    Rotation = 90
                };

                this.m_selectBorder = CreateSelectBorder();
                // [^1] addresses the recognizer added just before, so each cast matches the type
                // that was added.
                this.m_selectBorder.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                });
                ((TapGestureRecognizer)this.m_selectBorder.GestureRecognizers[^1]).Tapped += OnSelectTapped;
                // Hovering changes the border color while the control is enabled and closed;
                // leaving restores it.
                this.m_selectBorder.GestureRecognizers.Add(new PointerGestureRecognizer());
                ((PointerGestureRecognizer)this.m_selectBorder.GestureRecognizers[^1]).PointerEntered += OnSelectPointerEntered;
                ((PointerGestureRecognizer)this.m_selectBorder.GestureRecognizers[^1]).PointerExited += OnSelectPointerExited;

                // The overlay's ClickedCommand closes the dropdown with the overlay clear handed
                // to the main thread.
                this.m_dropdownSource = new ClickableLayoutSource
                {
                    ClickedCommand = new Command(OnDropdownBackgroundClicked)
                };

                // The select box and the dropdown source share one grid cell of the custom
                // presentation.
                this.m_rootLayout = new Grid();
                this.m_rootLayout.Add(this.m_selectBorder);
                this.m_rootLayout.Add(this.m_dropdownSource);

                // ShouldAvoidNativePickerOnThisPlatform returns false, so the native Picker
                // becomes the content. The custom select box is still built and kept up to date by
                // UpdateButtonVisuals, but it is not shown.
                if (ShouldAvoidNativePickerOnThisPlatform())
                    this.Content = this.m_rootLayout;
                else
                    this.Content = this.m_nativePicker;

                // With no ItemsSource and empty Items, this sets the selection to -1 and null and
                // puts the empty-selection text in the label.
                RefreshItems();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed to construct SafePicker.");

                throw;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised together with SelectionChanged by InvokeSelectionChanged, and only when
        /// SelectedIndex still equals the index being reported.
        /// </summary>
        public event EventHandler? SelectedIndexChanged;

        /// <summary>
        /// Also raised alone when SelectedItem changes from outside without changing SelectedIndex.
        /// </summary>
        public event EventHandler? SelectionChanged;

        #endregion

        #region Public Members

        /// <summary>
        /// Exposes the backing collection itself, so edits through this list reach
        /// OnItemsCollectionChanged.
        /// </summary>
        public IList<string?> Items => this.m_items;

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string? Title
        {
            get => (string?)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string? Placeholder
        {
            get => (string?)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public string? CancelText
        {
            get => (string?)GetValue(CancelTextProperty);
            set => SetValue(CancelTextProperty, value);
        }

        public BindingBase? ItemDisplayBinding
        {
            get => (BindingBase?)GetValue(ItemDisplayBindingProperty);
            set => SetValue(ItemDisplayBindingProperty, value);
        }

        public string? ItemDisplayMemberPath
        {
            get => (string?)GetValue(ItemDisplayMemberPathProperty);
            set => SetValue(ItemDisplayMemberPathProperty, value);
        }

        public Color? TextColor
        {
            get => (Color?)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public FontAttributes FontAttributes
        {
            get => (FontAttributes)GetValue(FontAttributesProperty);
            set => SetValue(FontAttributesProperty, value);
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// IsEnabled is inherited and has no change callback here, so its changes are caught by
        /// property name to restyle the control. Exceptions are logged and not rethrown.
        /// </summary>
        protected override void OnPropertyChanged(string? propertyName = null)
        {
            try
            {
                base.OnPropertyChanged(propertyName);

                if (propertyName == VisualElement.IsEnabledProperty.PropertyName)
                    UpdateButtonVisuals();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on property change of SafePicker.");
            }
        }

        /// <summary>
        /// On the first load OnItemsSourceChanged has already subscribed, so
        /// m_observableItemsSource is not null and nothing happens here.
        /// </summary>
        private void OnLoaded(object? sender, EventArgs e)
        {
            try
            {
                // Watching resumes only when it was stopped on unload; the items are read again
                // because changes made meanwhile were not seen.
                if (this.m_observableItemsSource is null && ItemsSource is INotifyCollectionChanged observableItemsSource)
                {
                    AttachItemsSourceCollectionChanged(observableItemsSource);
                    RefreshItems();
                }
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on loaded of SafePicker.");
            }
        }

        /// <summary>
        /// Clearing m_observableItemsSource is what lets OnLoaded know it has to subscribe again.
        /// </summary>
        private void OnUnloaded(object? sender, EventArgs e)
        {
            try
            {
                DetachItemsSourceCollectionChanged();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on unloaded of SafePicker.");
            }
        }

        #endregion

        #region Platform and ItemsSource Members

        /// <summary>
        /// Decides both which presentation the constructor shows and whether
        /// DispatchSelectionChanged defers its events. With false, the native Picker is shown and
        /// events are raised synchronously.
        /// </summary>
        private static bool ShouldAvoidNativePickerOnThisPlatform()
        {
            return false;
        }

        /// <summary>
        /// Detaching before attaching means at most one source is watched at a time. A source that
        /// is not observable leaves m_observableItemsSource null. Setting null here makes the
        /// control fall back to Items.
        /// </summary>
        private static void OnItemsSourceChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            try
            {
                SafePicker safePicker = (SafePicker)bindable;

                safePicker.DetachItemsSourceCollectionChanged();
                safePicker.AttachItemsSourceCollectionChanged(newValue as INotifyCollectionChanged);

                safePicker.RefreshItems();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on items source changed of SafePicker.");
            }
        }

        /// <summary>
        /// When not syncing, the new index came from outside, such as a binding, code, the native
        /// picker or a dropdown row. It becomes the source of truth and the matching item is taken
        /// from the list. When syncing, the call came from SetSelection, and only the native picker
        /// and visuals are updated.
        /// </summary>
        private static void OnSelectedIndexChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            try
            {
                SafePicker safePicker = (SafePicker)bindable;
                // Read once, so both checks below see the state at entry even though SetSelection
                // toggles the flag in between.
                bool isSyncingSelection = safePicker.m_selectionSync;

                if (!isSyncingSelection)
                {
                    safePicker.m_selectedIndexWasSetExplicitly = true;
                    safePicker.SyncSelectedItemFromIndex((int)newValue!);
                }

                safePicker.ApplySelectionToNativePicker();
                safePicker.UpdateButtonVisuals();

                // The requested value is passed on, and InvokeSelectionChanged compares it with
                // the current index. With 3 items, a request of 5 was normalized to -1, so 5 != -1
                // and no events fire. A request of -1 from 2 stays -1, so both events fire.
                if (!isSyncingSelection)
                    safePicker.DispatchSelectionChanged((int)newValue!);
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on selected index changed of SafePicker.");
            }
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            try
            {
                SafePicker safePicker = (SafePicker)bindable;
                bool isSyncingSelection = safePicker.m_selectionSync;
                // Captured before syncing, so the comparison below can tell whether the index
                // moved. For example, with items [A, B, C] at index 0, setting C syncs the index
                // to 2, and 2 != 0 raises both events.
                int oldSelectedIndex = safePicker.SelectedIndex;

                if (!isSyncingSelection)
                {
                    safePicker.m_selectedIndexWasSetExplicitly = false;
                    // An item not found in the list gets index -1 but is kept as SelectedItem.
                    safePicker.SyncSelectedIndexFromExplicitItem(newValue);
                }

                safePicker.ApplySelectionToNativePicker();
                safePicker.UpdateButtonVisuals();

                // When the index stayed the same, only SelectionChanged fires here, for example on
                // replacing an item with an equal-indexed one or choosing an item not in the list
                // while already at -1. The index path is suppressed during syncing, so when the
                // index changed as well both events are raised from here.
                if (!isSyncingSelection)
                {
                    if (safePicker.SelectedIndex == oldSelectedIndex)
                        safePicker.SelectionChanged?.Invoke(safePicker, EventArgs.Empty);
                    else
                        safePicker.DispatchSelectionChanged(safePicker.SelectedIndex);
                }
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on selected item changed of SafePicker.");
            }
        }

        /// <summary>
        /// The custom dropdown builds its labels each time it opens, so only the native picker's
        /// binding and the button text need updating here.
        /// </summary>
        private static void OnItemDisplayBindingChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            try
            {
                SafePicker safePicker = (SafePicker)bindable;
                safePicker.UpdateNativePickerItemDisplayBinding();
                safePicker.UpdateButtonVisuals();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on item display binding changed of SafePicker.");
            }
        }

        /// <summary>
        /// Handled like ItemDisplayBinding, because CreateDisplayBinding merges the two with the
        /// member path taking precedence.
        /// </summary>
        private static void OnItemDisplayMemberPathChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            try
            {
                SafePicker safePicker = (SafePicker)bindable;
                safePicker.UpdateNativePickerItemDisplayBinding();
                safePicker.UpdateButtonVisuals();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on item display member path changed of SafePicker.");
            }
        }

        /// <summary>
        /// UpdateButtonVisuals reapplies every text, color and font setting at once, so one handler
        /// serves all these properties.
        /// </summary>
        private static void OnVisualPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            try
            {
                ((SafePicker)bindable).UpdateButtonVisuals();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on visual property changed of SafePicker.");
            }
        }

        /// <summary>
        /// Must run after m_selectedTextLabel and m_arrowLabel are assigned, since both are added
        /// here. The text takes the star column and truncates at its tail, and the arrow sits in
        /// the auto-sized column.
        /// </summary>
        private Border CreateSelectBorder()
        {
            Grid contentLayout = new()
            {
                ColumnDefinitions =
                [
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                ],
                HeightRequest = DEFAULT_HEIGHT
            };

            contentLayout.Add(this.m_selectedTextLabel);
            contentLayout.Add(this.m_arrowLabel, 1, 0);

            // The initial stroke is replaced by UpdateSelectVisuals whenever the enabled or open
            // state changes.
            return new Border
            {
                BackgroundColor = Colors.White,
                Content = contentLayout,
                HeightRequest = DEFAULT_HEIGHT,
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Thickness(0),
                Stroke = new SolidColorBrush(s_borderColor),
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(2)
                },
                StrokeThickness = 1,
                VerticalOptions = LayoutOptions.Center
            };
        }

        /// <summary>
        /// While ItemsSource is set, Items is ignored by CreateEffectiveItems, so edits to it need
        /// no reload.
        /// </summary>
        private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (ItemsSource is null)
                    RefreshItems();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on items collection changed of SafePicker.");
            }
        }

        /// <summary>
        /// CollectionChanged may be raised off the main thread, while RefreshItems touches UI
        /// elements, so off-thread calls are handed to the main thread. Each change rebuilds the
        /// whole snapshot.
        /// </summary>
        private void OnItemsSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (MainThread.IsMainThread)
                    RefreshItems();
                else
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            RefreshItems();
                        }
                        catch (Exception ex)
                        {
                            UILogger.LogError(ex, "Failed to refresh SafePicker items on main thread.");
                        }
                    });
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on items source collection changed of SafePicker.");
            }
        }

        /// <summary>
        /// Skipped while SetSelection runs, because ApplySelectionToNativePicker moves the native
        /// index during syncing and that move is not a choice made in the native picker.
        /// </summary>
        private void OnNativePickerSelectedIndexChanged(object? sender, EventArgs e)
        {
            try
            {
                if (this.m_selectionSync)
                    return;

                SelectedIndex = this.m_nativePicker.SelectedIndex;
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on native picker selected index changed of SafePicker.");
            }
        }

        /// <summary>
        /// In the custom presentation the events are raised later through DispatchDeferred; with
        /// the native picker they are raised at once.
        /// </summary>
        private void DispatchSelectionChanged(int selectedIndex)
        {
            if (ShouldAvoidNativePickerOnThisPlatform())
            {
                DispatchDeferred(() => InvokeSelectionChanged(selectedIndex));
                return;
            }

            InvokeSelectionChanged(selectedIndex);
        }

        /// <summary>
        /// Drops a notification whose index is no longer current. For example, if the index is set
        /// to 1 and then 2 before a deferred call runs, the call for 1 sees 2 and returns, and only
        /// the call for 2 raises the events.
        /// </summary>
        private void InvokeSelectionChanged(int selectedIndex)
        {
            if (SelectedIndex != selectedIndex)
                return;

            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With a dispatcher, the action runs about 1 ms later. Without one, it goes to
        /// MainThread.BeginInvokeOnMainThread. Either way, exceptions from the action or from event
        /// handlers are logged instead of thrown.
        /// </summary>
        private void DispatchDeferred(Action action)
        {
            if (this.Dispatcher is null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        UILogger.LogError(ex, "Failed to execute deferred SafePicker action on main thread.");
                    }
                });

                return;
            }

            this.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1), () =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    UILogger.LogError(ex, "Failed to execute delayed SafePicker action.");
                }
            });
        }

        #endregion

        #region Safe Dropdown

        /// <summary>
        /// Ignored while disabled or when the list is empty; otherwise each tap toggles the
        /// dropdown.
        /// </summary>
        private void OnSelectTapped(object? sender, TappedEventArgs e)
        {
            try
            {
                if (!IsEnabled || this.m_effectiveItems.Count == 0)
                    return;

                if (this.m_isDropdownOpen)
                    CloseDropdown();
                else
                    OpenDropdown();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on SafePicker select tapped.");
            }
        }

        private void OnSelectPointerEntered(object? sender, PointerEventArgs e)
        {
            try
            {
                if (!IsEnabled || this.m_isDropdownOpen)
                    return;

                this.m_selectBorder.Stroke = new SolidColorBrush(s_focusedBorderColor);
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on SafePicker pointer entered.");
            }
        }

        /// <summary>
        /// While the dropdown is open the focused border stays, so leaving the box changes nothing.
        /// </summary>
        private void OnSelectPointerExited(object? sender, PointerEventArgs e)
        {
            try
            {
                if (!this.m_isDropdownOpen)
                    UpdateSelectVisuals();
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on SafePicker pointer exited.");
            }
        }

        /// <summary>
        /// Nothing opens without a GridWithClickableLayout ancestor. For example, with 6 items and
        /// a control 120 wide, the dropdown is min(6, 4) * 28 + 2 = 114 high and Max(120, 146) =
        /// 146 wide. The bounds are in the coordinates of that ancestor.
        /// </summary>
        private void OpenDropdown()
        {
            GridWithClickableLayout? clickableLayout = FindClickableLayoutRoot();
            if (clickableLayout is null)
                return;

            double dropdownHeight = GetDropdownHeight();
            double dropdownWidth = Math.Max(Width, DROPDOWN_MIN_WIDTH);
            Point position = GetPositionRelativeTo(clickableLayout);
            double dropdownY = GetDropdownY(position.Y, dropdownHeight, clickableLayout.Height);

            Border dropdown = CreateDropdown(dropdownHeight);
            AbsoluteLayout overlay = new()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };

            // Set before UpdateSelectVisuals so the border switches to the focused color.
            this.m_isDropdownOpen = true;
            UpdateSelectVisuals();

            AbsoluteLayout.SetLayoutBounds(dropdown, new Rect(position.X, dropdownY, dropdownWidth, dropdownHeight));
            overlay.Add(dropdown);
            this.m_dropdownSource.Content = overlay;
            this.m_dropdownSource.IsShown = true;
        }

        /// <summary>
        /// The open flag and border color change at once. From the background click, the overlay
        /// clear goes through MainThread.BeginInvokeOnMainThread with failures logged; otherwise it
        /// happens inline.
        /// </summary>
        private void CloseDropdown(bool deferOverlayClear = false)
        {
            this.m_isDropdownOpen = false;
            UpdateSelectVisuals();

            if (deferOverlayClear)
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        ClearDropdownOverlay();
                    }
                    catch (Exception ex)
                    {
                        UILogger.LogError(ex, "Failed to clear SafePicker dropdown overlay on main thread.");
                    }
                });
            else
                ClearDropdownOverlay();
        }

        /// <summary>
        /// Hides the source before dropping its content, and sets IsShown only when it is currently
        /// true.
        /// </summary>
        private void ClearDropdownOverlay()
        {
            if (this.m_dropdownSource.IsShown)
                this.m_dropdownSource.IsShown = false;

            this.m_dropdownSource.Content = null;
        }

        private void OnDropdownBackgroundClicked()
        {
            try
            {
                CloseDropdown(deferOverlayClear: true);
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on SafePicker dropdown background clicked.");
            }
        }

        /// <summary>
        /// Row labels are computed on each open, so display bindings and items always reflect the
        /// current state. The scroll view is 2 shorter than the border to leave room for the 1-wide
        /// stroke at the top and bottom. For example, 3 items give a border of 86 and a scroll view
        /// of 84, which is exactly 3 rows of 28.
        /// </summary>
        private Border CreateDropdown(double dropdownHeight)
        {
            VerticalStackLayout itemsLayout = new()
            {
                Spacing = 0
            };
            string[] itemLabels = GetDropdownLabels();
            for (int index = 0; index < itemLabels.Length; index++)
                itemsLayout.Add(CreateDropdownItem(itemLabels[index], index));

            ScrollView itemsScrollView = new()
            {
                Content = itemsLayout,
                HeightRequest = dropdownHeight - 2,
                VerticalScrollBarVisibility = ScrollBarVisibility.Default
            };

            return new Border
            {
                BackgroundColor = Colors.White,
                Content = itemsScrollView,
                HeightRequest = dropdownHeight,
                Shadow = new Shadow
                {
                    Opacity = 0.14f,
                    Offset = new Point(0, 3),
                    Radius = 6
                },
                Stroke = new SolidColorBrush(s_dropdownBorderColor),
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(2)
                },
                StrokeThickness = 1
            };
        }

        /// <summary>
        /// The selected row gets the selected background and a visible check image. Each handler
        /// captures index, and the pointer-exit handler compares it with SelectedIndex at that
        /// moment, so the highlight follows later selection changes.
        /// </summary>
        private Grid CreateDropdownItem(string labelText, int index)
        {
            bool isSelected = index == SelectedIndex;
            Grid row = new()
            {
                BackgroundColor = isSelected ? s_selectedColor : Colors.White,
                ColumnDefinitions =
                [
                    new ColumnDefinition(new GridLength(18)),
                    new ColumnDefinition(GridLength.Star)
                ],
                HeightRequest = DROPDOWN_ITEM_HEIGHT,
                Padding = new Thickness(8, 0)
            };

            // Present in every row, hidden with opacity 0 when not selected, and input-transparent
            // so taps reach the row's recognizer.
            row.Add(new Image
            {
                HeightRequest = 16,
                InputTransparent = true,
                Opacity = isSelected ? 1 : 0,
                Source = "select_check.svg",
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 16
            });
            row.Add(new Label
            {
                FontSize = FontSize,
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(6, 0, 0, 0),
                Text = labelText,
                TextColor = TextColor ?? s_textColor,
                VerticalTextAlignment = TextAlignment.Center
            }, 1, 0);

            row.GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            });
            ((TapGestureRecognizer)row.GestureRecognizers[^1]).Tapped += (_, _) =>
            {
                try
                {
                    SelectDropdownItem(index);
                }
                catch (Exception ex)
                {
                    UILogger.LogError(ex, "Failed to select SafePicker dropdown item.");
                }
            };

            row.GestureRecognizers.Add(new PointerGestureRecognizer());
            ((PointerGestureRecognizer)row.GestureRecognizers[^1]).PointerEntered += (_, _) =>
            {
                try
                {
                    row.BackgroundColor = s_hoverColor;
                }
                catch (Exception ex)
                {
                    UILogger.LogError(ex, "Failed on SafePicker dropdown item pointer entered.");
                }
            };
            ((PointerGestureRecognizer)row.GestureRecognizers[^1]).PointerExited += (_, _) =>
            {
                try
                {
                    row.BackgroundColor = index == SelectedIndex ? s_selectedColor : Colors.White;
                }
                catch (Exception ex)
                {
                    UILogger.LogError(ex, "Failed on SafePicker dropdown item pointer exited.");
                }
            };

            return row;
        }

        /// <summary>
        /// Closes first, then sets the index through DispatchDeferred. The range is checked again
        /// inside because the items may be refreshed before the action runs. For example, if the
        /// list shrinks from 5 to 2 items, a chosen index of 4 is dropped.
        /// </summary>
        private void SelectDropdownItem(int index)
        {
            CloseDropdown();

            DispatchDeferred(() =>
            {
                if (index < 0 || index >= this.m_effectiveItems.Count)
                    return;

                SelectedIndex = index;
            });
        }

        /// <summary>
        /// Walks up the Parent chain and returns the nearest match, or null when there is none.
        /// </summary>
        private GridWithClickableLayout? FindClickableLayoutRoot()
        {
            Element? current = Parent;
            while (current is not null)
            {
                if (current is GridWithClickableLayout clickableLayout)
                    return clickableLayout;

                current = current.Parent;
            }

            return null;
        }

        /// <summary>
        /// Starts from this control's X and Y, then adds each intermediate VisualElement's X, Y and
        /// translation, stopping before the ancestor itself. The result is in the ancestor's
        /// coordinates. Parents that are not visual elements add nothing.
        /// </summary>
        private Point GetPositionRelativeTo(VisualElement ancestor)
        {
            double x = X;
            double y = Y;
            Element? current = Parent;

            while (current is not null && current != ancestor)
            {
                if (current is VisualElement visualElement)
                {
                    x += visualElement.X + visualElement.TranslationX;
                    y += visualElement.Y + visualElement.TranslationY;
                }
                current = current.Parent;
            }

            return new Point(x, y);
        }

        /// <summary>
        /// Opens below by default, overlapping by 1 so the borders merge. It opens above only when
        /// below would overflow a laid-out container and there is room above. For example, with a
        /// container of 400, selectY 330, height 32 and dropdown 114: 330 + 32 + 114 = 476 &gt; 400
        /// and 330 - 114 = 216 &gt;= 0, so Y is 217. Otherwise Y would be 330 + 32 - 1 = 361.
        /// </summary>
        private double GetDropdownY(double selectY, double dropdownHeight, double containerHeight)
        {
            // Before layout Height is not positive, so DEFAULT_HEIGHT stands in for the box
            // height.
            double selectHeight = Height > 0 ? Height : DEFAULT_HEIGHT;

            if (containerHeight > 0 && selectY + selectHeight + dropdownHeight > containerHeight && selectY - dropdownHeight >= 0)
                return selectY - dropdownHeight + 1;

            return selectY + selectHeight - 1;
        }

        private double GetDropdownHeight()
        {
            if (this.m_effectiveItems.Count == 0)
                return 0;

            // At most 4 rows are sized for, and longer lists scroll. The +2 covers the border
            // stroke, matching the -2 in CreateDropdown.
            return Math.Min(this.m_effectiveItems.Count, DROPDOWN_MAX_VISIBLE_ITEMS) * DROPDOWN_ITEM_HEIGHT + 2;
        }

        /// <summary>
        /// A new snapshot is built first. The native picker and display binding take it, then the
        /// selection is recomputed against the new list before being pushed to the native picker
        /// and the visuals.
        /// </summary>
        private void RefreshItems()
        {
            this.m_effectiveItems = CreateEffectiveItems();
            this.m_nativePicker.ItemsSource = this.m_effectiveItems;
            UpdateNativePickerItemDisplayBinding();

            ApplySelectionAfterItemsChanged();
            ApplySelectionToNativePicker();
            UpdateButtonVisuals();
        }

        private void UpdateNativePickerItemDisplayBinding()
        {
            this.m_nativePicker.ItemDisplayBinding = CreateDisplayBinding();
        }

        /// <summary>
        /// The result is a copy, so later edits to the source are seen only through the next
        /// RefreshItems.
        /// </summary>
        private List<object?> CreateEffectiveItems()
        {
            IEnumerable? itemsSource = ItemsSource;

            return itemsSource is null
                ? this.m_items.Cast<object?>().ToList()
                : itemsSource.Cast<object?>().ToList();
        }

        /// <summary>
        /// Stores null for a source that is not observable, which OnLoaded and Detach treat as not
        /// watching.
        /// </summary>
        private void AttachItemsSourceCollectionChanged(INotifyCollectionChanged? itemsSource)
        {
            this.m_observableItemsSource = itemsSource;

            if (this.m_observableItemsSource is not null)
                this.m_observableItemsSource.CollectionChanged += OnItemsSourceCollectionChanged;
        }

        private void DetachItemsSourceCollectionChanged()
        {
            if (this.m_observableItemsSource is not null)
                this.m_observableItemsSource.CollectionChanged -= OnItemsSourceCollectionChanged;

            this.m_observableItemsSource = null;
        }

        /// <summary>
        /// With index memory on, an index still in range is kept and its item taken from the new
        /// list; after the item was set directly, it is kept when the new list still contains it;
        /// in every other case the selection is cleared.
        /// </summary>
        private void ApplySelectionAfterItemsChanged()
        {
            // For example, with an explicitly set index of 2, a new list of 5 keeps index 2 with
            // the new item at that position, while a new list of 2 clears the selection. In item
            // mode, with SelectedItem B and a new list [X, B], the index becomes 1.
            if (this.m_effectiveItems.Count == 0)
            {
                SetSelection(-1, null);
                return;
            }

            if (this.m_selectedIndexWasSetExplicitly)
            {
                int requestedIndex = NormalizeIndex(SelectedIndex);
                if (requestedIndex >= 0)
                {
                    SetSelection(requestedIndex, this.m_effectiveItems[requestedIndex]);
                    return;
                }
            }
            else if (SelectedItem is not null)
            {
                // This is also where an item that SelectedItem held outside the list is cleared,
                // because its index is -1.
                int itemIndex = IndexOfItem(SelectedItem);
                if (itemIndex >= 0)
                {
                    SetSelection(itemIndex, SelectedItem);
                    return;
                }
            }

            SetSelection(-1, null);
        }

        /// <summary>
        /// Out-of-range requests become -1 with a null item.
        /// </summary>
        private void SyncSelectedItemFromIndex(int requestedIndex)
        {
            int normalizedIndex = NormalizeIndex(requestedIndex);
            object? item = normalizedIndex >= 0 ? this.m_effectiveItems[normalizedIndex] : null;
            SetSelection(normalizedIndex, item);
        }

        /// <summary>
        /// A null item always clears the index as well.
        /// </summary>
        private void SyncSelectedIndexFromExplicitItem(object? selectedItem)
        {
            if (selectedItem is null)
            {
                SetSelection(-1, null);
                return;
            }

            SetSelection(IndexOfItem(selectedItem), selectedItem);
        }

        /// <summary>
        /// The flag makes nested calls from the property handlers return at once, and finally
        /// resets it even if a handler throws. Each property is set only when it differs, using
        /// static Equals so null is handled. The index is set first, and its handler, now in sync
        /// mode, only updates the native picker and visuals.
        /// </summary>
        private void SetSelection(int index, object? item)
        {
            if (this.m_selectionSync)
                return;

            this.m_selectionSync = true;
            try
            {
                if (SelectedIndex != index)
                    SelectedIndex = index;

                if (!Equals(SelectedItem, item))
                    SelectedItem = item;
            }
            finally
            {
                this.m_selectionSync = false;
            }
        }

        /// <summary>
        /// Compares first so the native picker is touched only when it is out of step.
        /// </summary>
        private void ApplySelectionToNativePicker()
        {
            if (this.m_nativePicker.SelectedIndex != SelectedIndex)
                this.m_nativePicker.SelectedIndex = SelectedIndex;
        }

        /// <summary>
        /// For example, with 3 items: 1 stays 1, while 3 and -2 both become -1.
        /// </summary>
        private int NormalizeIndex(int index)
        {
            if (index < 0 || index >= this.m_effectiveItems.Count)
                return -1;

            return index;
        }

        /// <summary>
        /// Uses object.Equals, so with duplicate values the first match wins.
        /// </summary>
        private int IndexOfItem(object? item)
        {
            for (int index = 0; index < this.m_effectiveItems.Count; index++)
            {
                if (Equals(this.m_effectiveItems[index], item))
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Also pushes IsEnabled to the native picker. While disabled, the disabled text color
        /// overrides TextColor.
        /// </summary>
        private void UpdateButtonVisuals()
        {
            this.m_nativePicker.IsEnabled = IsEnabled;
            this.m_selectedTextLabel.Text = GetButtonText();
            this.m_selectedTextLabel.FontSize = FontSize;
            this.m_selectedTextLabel.FontAttributes = FontAttributes;
            this.m_selectedTextLabel.TextColor = IsEnabled ? (TextColor ?? s_textColor) : s_disabledTextColor;
            this.m_arrowLabel.TextColor = IsEnabled ? s_textColor : s_disabledTextColor;

            UpdateSelectVisuals();
        }

        /// <summary>
        /// Border priority is disabled, then open, then the normal color.
        /// </summary>
        private void UpdateSelectVisuals()
        {
            this.m_selectBorder.BackgroundColor = IsEnabled ? Colors.White : Color.FromArgb("#F4F4F4");

            if (!IsEnabled)
                this.m_selectBorder.Stroke = new SolidColorBrush(s_disabledBorderColor);
            else if (this.m_isDropdownOpen)
                this.m_selectBorder.Stroke = new SolidColorBrush(s_focusedBorderColor);
            else
                this.m_selectBorder.Stroke = new SolidColorBrush(s_borderColor);
        }

        /// <summary>
        /// A selected item whose display text is empty shows an empty box here; unlike the
        /// dropdown, there is no "Item n" fallback.
        /// </summary>
        private string GetButtonText()
        {
            if (SelectedItem is not null)
                return GetDisplayText(SelectedItem);

            return Placeholder ?? Title ?? string.Empty;
        }

        private string[] GetDropdownLabels()
        {
            string[] labels = new string[this.m_effectiveItems.Count];

            for (int index = 0; index < this.m_effectiveItems.Count; index++)
                labels[index] = GetDisplayTextOrFallback(this.m_effectiveItems[index], index);

            return labels;
        }

        /// <summary>
        /// Blank text gets a one-based label, so index 0 becomes "Item 1".
        /// </summary>
        private string GetDisplayTextOrFallback(object? item, int index)
        {
            string displayText = GetDisplayText(item);
            if (string.IsNullOrWhiteSpace(displayText))
                return $"Item {index + 1}";

            return displayText;
        }

        /// <summary>
        /// Null gives empty text. Otherwise the display binding is used when there is one, and
        /// ToString when there is not.
        /// </summary>
        private string GetDisplayText(object? item)
        {
            if (item is null)
                return string.Empty;

            BindingBase? displayBinding = CreateDisplayBinding();
            if (displayBinding is not null)
                return GetDisplayTextFromBindingEngine(item, displayBinding);

            return item.ToString() ?? string.Empty;
        }

        /// <summary>
        /// A non-blank member path produces a new Binding on each call and takes precedence over
        /// ItemDisplayBinding.
        /// </summary>
        private BindingBase? CreateDisplayBinding()
        {
            if (!string.IsNullOrWhiteSpace(ItemDisplayMemberPath))
                return new Binding(ItemDisplayMemberPath);

            return ItemDisplayBinding;
        }

        /// <summary>
        /// Evaluates the binding by attaching it to a throwaway Label whose BindingContext is the
        /// item. Text is read right after SetBinding, and the binding is then removed.
        /// </summary>
        private string GetDisplayTextFromBindingEngine(object item, BindingBase displayBinding)
        {
            Label textSource = new()
            {
                BindingContext = item
            };

            textSource.SetBinding(Label.TextProperty, displayBinding);

            string displayText = textSource.Text ?? string.Empty;
            textSource.RemoveBinding(Label.TextProperty);

            return displayText;
        }

        #endregion

        #region Fields

        private readonly Label m_arrowLabel;
        /// <summary>
        /// Hosts the dropdown overlay; its Content is null while the dropdown is closed.
        /// </summary>
        private readonly ClickableLayoutSource m_dropdownSource;
        private readonly ObservableCollection<string?> m_items;
        private readonly Picker m_nativePicker;
        private readonly Grid m_rootLayout;
        private readonly Border m_selectBorder;
        private readonly Label m_selectedTextLabel;
        /// <summary>
        /// Replaced, not edited, by each RefreshItems, and shared with the native picker as its
        /// ItemsSource.
        /// </summary>
        private List<object?> m_effectiveItems;
        /// <summary>
        /// Null means no source is being watched; OnLoaded relies on this.
        /// </summary>
        private INotifyCollectionChanged? m_observableItemsSource;
        private bool m_isDropdownOpen;
        /// <summary>
        /// True only while SetSelection is running; it suppresses the outside-change logic in the
        /// selection handlers.
        /// </summary>
        private bool m_selectionSync;
        /// <summary>
        /// True after SelectedIndex was last set from outside, false after SelectedItem was.
        /// ApplySelectionAfterItemsChanged uses it to choose whether to keep the index or the item.
        /// </summary>
        private bool m_selectedIndexWasSetExplicitly;

        #endregion

        #region Constants

        /// <summary>
        /// Used for the select grid, for its border, and as the fallback height in GetDropdownY.
        /// </summary>
        private const double DEFAULT_HEIGHT = 32;
        private const double DROPDOWN_ITEM_HEIGHT = 28;
        /// <summary>
        /// Caps the dropdown height in GetDropdownHeight; rows beyond this scroll.
        /// </summary>
        private const int DROPDOWN_MAX_VISIBLE_ITEMS = 4;
        private const double DROPDOWN_MIN_WIDTH = 146;

        private static readonly Color s_borderColor = Color.FromArgb("#8A8A8A");
        private static readonly Color s_focusedBorderColor = Color.FromArgb("#0078D4");
        private static readonly Color s_disabledBorderColor = Color.FromArgb("#C8C8C8");
        private static readonly Color s_dropdownBorderColor = Color.FromArgb("#D0D0D0");
        private static readonly Color s_hoverColor = Color.FromArgb("#F2F2F2");
        private static readonly Color s_selectedColor = Color.FromArgb("#E5F3FF");
        private static readonly Color s_textColor = Color.FromArgb("#1A1A1A");
        private static readonly Color s_disabledTextColor = Color.FromArgb("#777777");

        #endregion
    }
}
