/*
 * Code-behind for the results panel. It draws the current folder's children, the breadcrumb, the
 * scan-error note, the cleanup and changes tools, the search panel and the collector chips from
 * the shared AppModel, and runs a coach-mark tour and a Space-key preview. On Loaded it subscribes
 * to the model's PropertyChanged and the collector's CollectionChanged, sends each change only to
 * the Render methods that depend on it, and detaches both on Unloaded. User actions write back to
 * the model, for example a new SearchQuery via a with-expression or a collector add or remove, and
 * the resulting change events drive the re-render.
 */
using Windows.ApplicationModel.DataTransfer;
using FolderOrbit.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace FolderOrbit.App.Views;

public sealed partial class ResultsView : UserControl
{
	/// <summary>
	/// Minimum-size thresholds in bytes for the search filter: 0 means any size, then 100 &lt;&lt;
	/// 20 = 104,857,600 (100 MiB), 1 &lt;&lt; 30 (1 GiB) and 10 &lt;&lt; 30 (10 GiB); each becomes
	/// one radio item and is stored as SearchQuery.MinSize.
	/// </summary>
	private static readonly long[] SizeSteps = [0, 100L << 20, 1L << 30, 10L << 30];

	/// <summary>
	/// Every read and write goes through the window's model, so MainWindow.Instance must be set
	/// before this view is constructed, because BuildFilterMenu already reads it there.
	/// </summary>
	private static AppModel Model => MainWindow.Instance.Model;

	/// <summary>
	/// The handlers are kept in fields so Unloaded can detach the exact delegates Loaded attached;
	/// a new lambda would not match and would stay subscribed.
	/// </summary>
	private System.ComponentModel.PropertyChangedEventHandler? _onModelChanged;
	private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _onCollectorChanged;

	public ResultsView()
	{
		InitializeComponent();
		CollectorTitle.Text = L.S("Collector");
		CollectorHint.Text = L.S("Collector_Hint");
		ClearButton.Content = L.S("Clear");
		TrashButtonText.Text = L.S("MoveToRecycleBin");
		SearchBox.PlaceholderText = L.S("SearchPlaceholder");
		AutomationProperties.SetName(SearchBox, SearchBox.PlaceholderText);

		ToolTipService.SetToolTip(FilterButton, L.S("Filter_Tip"));
		AutomationProperties.SetName(FilterButton, L.S("Filter_Tip"));
		ToolTipService.SetToolTip(CleanupButton, L.S("Cleanup_Tip"));
		ChangesText.Text = L.S("Changes");
		UndoButton.Content = L.S("Undo");
		ShortcutHint.Text = L.S("ShortcutHint");
		BuildFilterMenu();

		Loaded += (_, _) =>
		{
			// Each property name reaches only its dependent renderers: Segments or Comparison
			// rebuild list, breadcrumb, header and tools together, while IsBusy only refreshes the
			// collector because it gates the collector buttons.
			Model.PropertyChanged += _onModelChanged = (_, e) =>
			{
				switch (e.PropertyName)
				{
					case nameof(AppModel.Segments):
					case nameof(AppModel.Comparison):
						RenderList();
						RenderBreadcrumb();
						RenderHeader();
						RenderTools();
						break;
					case nameof(AppModel.ScanDate):
					case nameof(AppModel.LastScanErrorCount):
						RenderHeader();
						break;
					case nameof(AppModel.IsBusy):
						RenderCollector();
						break;
					case nameof(AppModel.CleanupTotal):
					case nameof(AppModel.ShowChanges):
						RenderTools();
						break;
					case nameof(AppModel.SearchQuery):
					case nameof(AppModel.IsSearching):
					case nameof(AppModel.SearchResults):
						RenderSearch();
						break;
					case nameof(AppModel.TrashNotice):
						// A null TrashNotice both closes the bar and blanks its message.
						TrashNotice.Message = Model.TrashNotice ?? "";
						TrashNotice.IsOpen = Model.TrashNotice is not null;
						break;
				}
			};
			// The list is rebuilt alongside the chips so each row's Collected state, which
			// OnRowExited and OnAddClick read, follows the new collector contents.
			Model.Collector.CollectionChanged += _onCollectorChanged = (_, _) =>
			{
				RenderCollector();
				RenderList();
			};
			// One full render on load, since the handlers above fire only on later changes.
			RenderList();
			RenderBreadcrumb();
			RenderHeader();
			RenderCollector();
			RenderTools();
			RenderSearch();
		};
		Unloaded += (_, _) =>
		{
			Model.PropertyChanged -= _onModelChanged;
			Model.Collector.CollectionChanged -= _onCollectorChanged;
		};
	}

	private void RenderHeader()
	{
		// The text is always set, but the note shows only when the last scan hit at least one
		// unreadable item.
		ErrorNote.Text = L.F("UnreadableCount", Format.Count(Model.LastScanErrorCount));
		ErrorNote.Visibility = Model.LastScanErrorCount > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void RenderBreadcrumb()
	{
		// Rebuilt from scratch: home button first, then a separator and a button for each node in
		// Ancestry.
		Breadcrumb.Children.Clear();
		var home = CrumbButton(new FontIcon { Glyph = "\uE80F", FontSize = 14 }, Model.GoHome);
		ToolTipService.SetToolTip(home, L.S("Home_Tip"));
		AutomationProperties.SetName(home, L.S("Home_Tip"));
		Breadcrumb.Children.Add(home);

		if (Model.Current is not { } current) return;
		foreach (var node in current.Ancestry)
		{
			Breadcrumb.Children.Add(new FontIcon
			{
				Glyph = "\uE76C", FontSize = 9, VerticalAlignment = VerticalAlignment.Center,
				Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"]
			});
			// Only the crumb equal to current gets bold text and a filled background, so for
			// ancestry Root, A, B with current B just B is highlighted.
			var isCurrent = node == current;
			var label = Ui.Text(Format.DisplayName(node), isCurrent ? "BodyStrongTextBlockStyle" : "BodyTextBlockStyle");
			var crumb = CrumbButton(label, () => Model.FocusExactly(node));
			AutomationProperties.SetName(crumb, label.Text);
			if (isCurrent) crumb.Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"];
			Breadcrumb.Children.Add(crumb);
		}

		// Layout is forced first so the scroll viewer knows the new width; scrolling to
		// double.MaxValue then pins the deepest crumb into view.
		Breadcrumb.UpdateLayout();
		(Breadcrumb.Parent as ScrollViewer)?.ChangeView(double.MaxValue, null, null, true);
	}

	private static Button CrumbButton(object content, Action click)
	{
		var button = new Button
		{
			Content = content, Padding = new Thickness(8, 4, 8, 4),
			Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0)
		};
		button.Click += (_, _) => click();
		return button;
	}

	private void RenderList()
	{
		// With no current node the list is emptied and the empty-folder message is left unchanged.
		if (Model.Current is not { } current)
		{
			List.ItemsSource = null;
			return;
		}
		List.ItemsSource = current.Children.Select(n => new RowItem(n, current, Model)).ToList();
		// The message shows only for zero children, using the unreadable text when the folder
		// could not be read and the empty text otherwise.
		ListMessage.Visibility = current.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		ListMessage.Text = current.IsUnreadable ? L.S("UnreadableFolder") : L.S("EmptyFolder");
	}

	private void OnItemClick(object sender, ItemClickEventArgs e)
	{
		// Only rows whose node allows drilling down navigate; other clicks do nothing.
		if (e.ClickedItem is RowItem { Node.CanDrillDown: true } row) Model.Focus(row.Node);
	}

	/// <summary>
	/// Both lists share the row handlers, so the node comes from whichever row type is the
	/// element's DataContext; anything else gives null.
	/// </summary>
	private static FileNode? RowOf(object sender) => (sender as FrameworkElement)?.DataContext switch
	{
		RowItem r => r.Node,
		SearchRowItem s => s.Node,
		_ => null
	};

	/// <summary>
	/// The add button is taken as the first Button inside the row's Grid; a non-Grid sender gives
	/// null.
	/// </summary>
	private static Button? AddButtonOf(object sender) => (sender as Grid)?.Children.OfType<Button>().FirstOrDefault();

	private void OnRowEntered(object sender, PointerRoutedEventArgs e)
	{
		if (RowOf(sender) is not { } node) return;
		// Hovered is set for every row, synthetic ones included, and OnSpace reads it, but the add
		// button appears only for real nodes.
		Model.Hovered = node;
		if (AddButtonOf(sender) is { } add && !node.IsSynthetic) add.Visibility = Visibility.Visible;
	}

	private void OnRowExited(object sender, PointerRoutedEventArgs e)
	{
		// The hover button is always kept visible while its node is collected.
		if (AddButtonOf(sender) is { } add && (sender as FrameworkElement)?.DataContext is RowItem { Collected: false })
			add.Visibility = Visibility.Collapsed;
		// Hovered is cleared only if it still points at this row, so leaving one row after
		// entering another keeps the newer hover.
		if (RowOf(sender) is { } node && Model.Hovered == node) Model.Hovered = null;
	}

	private void OnRowRightTapped(object sender, RightTappedRoutedEventArgs e)
	{
		// Synthetic nodes get no menu and the event stays unhandled.
		if (RowOf(sender) is not { } node || node.IsSynthetic) return;
		NodeMenu.Build(node).ShowAt((FrameworkElement)sender, e.GetPosition((UIElement)sender));
		e.Handled = true;
	}

	private void OnAddClick(object sender, RoutedEventArgs e)
	{
		if ((sender as Button)?.Tag is not RowItem row) return;
		// The button's Tag holds its RowItem, and Collected decides whether the click removes or
		// adds.
		if (row.Collected) Model.RemoveFromCollector(row.Node);
		else Model.AddToCollector(row.Node);
	}

	private void OnDragItemsStarting(object sender, DragItemsStartingEventArgs e)
	{
		// Only the first dragged item is used, so a multi-item drag carries one path.
		var node = e.Items.FirstOrDefault() switch
		{
			RowItem r => r.Node,
			SearchRowItem s => s.Node,
			_ => null
		};
		// Synthetic or unknown items cancel the drag; otherwise the path travels as plain text
		// with Copy, which the collector's drop target accepts.
		if (node is null || node.IsSynthetic) { e.Cancel = true; return; }
		e.Data.SetText(node.Path);
		e.Data.RequestedOperation = DataPackageOperation.Copy;
	}

	// ── Cleanup ─────────────────────────────────────────────────────────

	private void RenderTools()
	{
		CleanupButtonText.Text = Model.CleanupTotal > 0
			? L.F("CleanupSuggestionsSize", Format.Bytes(Model.CleanupTotal))
			: L.S("CleanupSuggestions");

		// Changes only make sense relative to a baseline; without one the toggle is disabled
		// with an explanation rather than enabled-but-ignored.
		ChangesToggle.IsEnabled = Model.Comparison is not null;
		// IsChecked mirrors the model here, and OnChangesToggled writes it back.
		ChangesToggle.IsChecked = Model.ShowChanges;
		ToolTipService.SetToolTip(ChangesToggle,
			L.S(Model.Comparison is null ? "Changes_Unavailable" : "Changes_Tip"));
	}

	/// <summary>
	/// IsChecked is a nullable bool, so only a definite true turns ShowChanges on.
	/// </summary>
	private void OnChangesToggled(object sender, RoutedEventArgs e) => Model.ShowChanges = ChangesToggle.IsChecked == true;

	private async void OnCleanup(object sender, RoutedEventArgs e)
	{
		await new CleanupDialog(Model) { XamlRoot = XamlRoot }.ShowAsync();
	}

	// ── Search ──────────────────────────────────────────────────────────

	private void BuildFilterMenu()
	{
		// Cleared and rebuilt on every search render so the checked radio items match the current
		// query.
		FilterMenu.Items.Clear();
		FilterMenu.Items.Add(new MenuFlyoutItem { Text = L.S("Size"), IsEnabled = false });
		foreach (var size in SizeSteps)
		{
			var item = new RadioMenuFlyoutItem
			{
				Text = size == 0 ? L.S("AnySize") : L.F("SizeOrLarger", Format.Bytes(size)),
				GroupName = "size",
				IsChecked = Model.SearchQuery.MinSize == size,
			};
			// Each click replaces the whole query record, changing only MinSize; the assignment
			// raises SearchQuery, which re-runs RenderSearch.
			item.Click += (_, _) => Model.SearchQuery = Model.SearchQuery with { MinSize = size };
			FilterMenu.Items.Add(item);
		}

		FilterMenu.Items.Add(new MenuFlyoutSeparator());
		FilterMenu.Items.Add(new MenuFlyoutItem { Text = L.S("Kind"), IsEnabled = false });
		// A null entry comes first for any kind, then every FileKind value; each label's resource
		// key is "Kind_" plus the enum name.
		foreach (var kind in new FileKind?[] { null }.Concat(Enum.GetValues<FileKind>().Select(k => (FileKind?)k)))
		{
			var item = new RadioMenuFlyoutItem
			{
				Text = kind is { } k ? L.S("Kind_" + k) : L.S("AnyKind"),
				GroupName = "kind",
				IsChecked = Model.SearchQuery.Kind == kind,
			};
			item.Click += (_, _) => Model.SearchQuery = Model.SearchQuery with { Kind = kind };
			FilterMenu.Items.Add(item);
		}
	}

	private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
	{
		// Only the user's keystrokes.
		if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
			Model.SearchQuery = Model.SearchQuery with { Text = sender.Text };
	}

	private void OnFindInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
	{
		SearchBox.Focus(FocusState.Keyboard);
		args.Handled = true;
	}

	private void RenderSearch()
	{
		var q = Model.SearchQuery;
		// Writing only on a difference avoids resetting the box while typing, and
		// OnSearchTextChanged ignores such programmatic writes because their reason is not
		// UserInput.
		if (SearchBox.Text != q.Text) SearchBox.Text = q.Text;
		var filtered = q.MinSize > 0 || q.Kind is not null;
		FilterIcon.Foreground = filtered
			? (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"]
			: (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
		BuildFilterMenu();

		// IsActive picks which list is visible; when inactive, results are dropped and RenderList
		// restores the folder list's message.
		var searching = q.IsActive;
		SearchPanel.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
		List.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
		if (!searching)
		{
			SearchList.ItemsSource = null;
			RenderList();
			return;
		}

		ListMessage.Visibility = Visibility.Collapsed;
		var results = Model.SearchResults;
		// "Searching" shows only while the search runs with nothing found; once results arrive
		// their count shows even if searching continues.
		SearchSummary.Text = Model.IsSearching && results.Count == 0 ? L.S("Searching")
			: results.Count == 0 ? L.S("NoMatches")
			: L.Plural("SearchResults", results.Count);
		// Result rows are built only when a current node exists to serve as scope; otherwise the
		// previous items remain.
		if (Model.Current is { } scope)
			SearchList.ItemsSource = results.Select(n => new SearchRowItem(n, scope, Model)).ToList();
	}

	private void OnSearchItemClick(object sender, ItemClickEventArgs e)
	{
		if (e.ClickedItem is SearchRowItem { Node: var node })
			Model.RevealInChart(node);
	}

	// ── Collector ───────────────────────────────────────────────────────

	private void RenderCollector()
	{
		Chips.Children.Clear();
		foreach (var node in Model.Collector) Chips.Children.Add(Chip(node));

		var count = Model.Collector.Count;
		CollectorSummary.Text = count == 0 ? L.S("Empty") : L.Plural("ItemsTotal", count, Format.Bytes(Model.CollectorTotal));
		CollectorHint.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
		// Clear and trash share one state: enabled only when something is collected and the model
		// is not busy.
		ClearButton.IsEnabled = TrashButton.IsEnabled = count > 0 && !Model.IsBusy;
	}

	private UIElement Chip(FileNode node)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
		row.Children.Add(ChartView.NodeIcon(node, 18));
		var name = Ui.Text(node.Name, "BodyTextBlockStyle");
		name.MaxWidth = 220;
		name.TextWrapping = TextWrapping.NoWrap;
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		row.Children.Add(name);
		row.Children.Add(Ui.Numeric(Format.Bytes(node.Size), "SecondaryText"));

		var remove = new Button
		{
			Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
			Padding = new Thickness(4), Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
			Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0)
		};
		ToolTipService.SetToolTip(remove, L.S("RemoveFromCollector"));
		AutomationProperties.SetName(remove, L.S("RemoveFromCollector"));
		// Each remove button captures its own node, so it removes exactly that chip's entry.
		remove.Click += (_, _) => Model.RemoveFromCollector(node);
		row.Children.Add(remove);

		var chip = new Border
		{
			Child = row, Padding = new Thickness(12, 4, 6, 4),
			CornerRadius = new CornerRadius(14),
			Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
			BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
			BorderThickness = new Thickness(1)
		};
		// The full path is in the tooltip because the name is trimmed at 220 pixels.
		ToolTipService.SetToolTip(chip, node.Path);
		return chip;
	}

	private void OnClear(object sender, RoutedEventArgs e) => Model.ClearCollector();

	private async void OnTrash(object sender, RoutedEventArgs e)
	{
		var count = Model.Collector.Count;
		if (count == 0) return;

		var confirm = new ContentDialog
		{
			XamlRoot = XamlRoot,
			Title = L.S("Trash_ConfirmTitle"),
			Content = new TextBlock
			{
				Text = L.Plural("Trash_ConfirmBody", count, Format.Bytes(Model.CollectorTotal)),
				TextWrapping = TextWrapping.Wrap
			},
			PrimaryButtonText = L.S("MoveToRecycleBin"),
			CloseButtonText = L.S("Cancel"),
			DefaultButton = ContentDialogButton.Close
		};
		// Close is the default button, so Enter or Cancel leaves the collector untouched; only
		// Primary continues.
		if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

		await Model.TrashCollected(MainWindow.Instance.Hwnd);
	}

	private void OnCollectorDragOver(object sender, DragEventArgs e)
	{
		if (e.DataView.Contains(StandardDataFormats.Text)) e.AcceptedOperation = DataPackageOperation.Copy;
	}

	private async void OnCollectorDrop(object sender, DragEventArgs e)
	{
		if (e.DataView.Contains(StandardDataFormats.Text))
			Model.AddToCollector(await e.DataView.GetTextAsync());
	}

	private void OnNoticeClosed(InfoBar sender, InfoBarClosedEventArgs args) => Model.DismissTrashNotice();

	private async void OnUndo(object sender, RoutedEventArgs e) => await Model.UndoLastTrash();
	#region Coach marks

	/// <summary>
	/// Tour steps in display order; the array is rebuilt on each access and has five entries.
	/// </summary>
	private (FrameworkElement element, string key)[] CoachSteps => new (FrameworkElement, string)[]
	{
		(Chart, "Coach_Chart"), (List, "Coach_List"), (SearchBox, "Coach_Search"),
		(CleanupButton, "Coach_Tools"), (CollectorBar, "Coach_Collector")
	};

	private TeachingTip? _tip;
	/// <summary>
	/// -1 means no tour is running; 0 or more indexes the step being shown.
	/// </summary>
	private int _coachStep = -1;

	public async void StartCoachMarksIfNeeded()
	{
		if (Model.Settings.CoachMarksDone || _coachStep >= 0) return;
		// Claiming step 0 before the await makes a second call during the delay return early.
		_coachStep = 0;
		await Task.Delay(700);
		// After 700 ms the tour opens only if results are still shown and nothing reset the step
		// meanwhile; otherwise the claim is released.
		if (Model.Phase == Phase.Results && _coachStep == 0) ShowCoachStep();
		else _coachStep = -1;
	}

	public void ReplayCoachMarks()
	{
		// The done flag is cleared and saved first so the restart below is not refused.
		Model.Settings.CoachMarksDone = false;
		Model.SaveSettings();
		RemoveTip();
		_coachStep = -1;
		if (Model.Phase == Phase.Results) StartCoachMarksIfNeeded();
	}

	private void ShowCoachStep()
	{
		// The action label counts from one, so index 4 of 5 reads "Done  (5/5)" and earlier steps
		// read "Next".
		var (element, key) = CoachSteps[_coachStep];
		RemoveTip();
		_tip = new TeachingTip
		{
			Target = element, IsLightDismissEnabled = false,
			PreferredPlacement = TeachingTipPlacementMode.Auto,
			Title = L.S(key + "_Title"), Subtitle = L.S(key),
			ActionButtonContent = $"{L.S(_coachStep == CoachSteps.Length - 1 ? "Done" : "Next")}  ({_coachStep + 1}/{CoachSteps.Length})",
			CloseButtonContent = L.S("SkipTips"),
		};
		_tip.ActionButtonClick += (_, _) =>
		{
			_coachStep++;
			if (_coachStep < CoachSteps.Length) ShowCoachStep();
			else FinishCoachMarks();
		};
		_tip.CloseButtonClick += (_, _) => FinishCoachMarks();
		((Grid)Content).Children.Add(_tip);
		_tip.IsOpen = true;
	}

	private void RemoveTip()
	{
		// Does nothing when no tip is open, so callers need not check.
		if (_tip is null) return;
		_tip.IsOpen = false;
		((Grid)Content).Children.Remove(_tip);
		_tip = null;
	}

	private void FinishCoachMarks()
	{
		RemoveTip();
		_coachStep = -1;
		// Saving the done flag stops later automatic tours until ReplayCoachMarks clears it.
		Model.Settings.CoachMarksDone = true;
		Model.SaveSettings();
	}

	#endregion

	/// <summary>
	/// True while a preview dialog is open; reset in finally even if the dialog fails.
	/// </summary>
	private bool _previewOpen;

	private async void OnSpace(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
	{
		// A Space typed into a text box belongs to the box; while a preview is open this lock
		// stops a second one from stacking on its dialog.
		if (FocusManager.GetFocusedElement(XamlRoot) is TextBox || _previewOpen || Model.Hovered is not { IsSynthetic: false } node)
			return;
		// Marked handled only when a preview will open, so Space otherwise reaches other controls.
		args.Handled = true;
		_previewOpen = true;
		try { await new PreviewDialog(node) { XamlRoot = XamlRoot }.ShowAsync(); }
		finally { _previewOpen = false; }
	}
}
