/*
 * Builds the browser's root layout around a backend. Initialize must come first: the filter panel
 * reads the backend's type list in its constructor, and the other panels read Backend and
 * FilterPanel. The backend pushes state back through the public methods: the tags list, warnings,
 * query progress and filter requests. A filter request only sets a flag for the asset view's
 * FilterRefreshTick to act on. FilterPanel turns changes to the search text or the type selection
 * into such requests. Tag buttons run a backend call and refresh the tags catalogue only when that
 * call returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ContentBrowser.AssetView;

namespace ContentBrowser {

    /// <summary>
    /// Root control of the content browser: the filter bar, the sources panel, the asset view, the tags
    /// catalogue, and a status bar with the pane buttons.
    /// </summary>
    public class MainControl : UserControl {
        private readonly ListBox TagsList = new ListBox();
        private readonly TextBox TagNameBox = new TextBox();
        private readonly TextBlock WarningText = new TextBlock { Foreground = Brushes.DarkRed, Margin = new Thickness(8, 0, 8, 0) };
        private readonly TextBlock AssetCountText = new TextBlock { Margin = new Thickness(4, 0, 8, 0) };
        /// <summary>
        /// Hidden until a population starts. Its range is 0 to 100.
        /// </summary>
        private readonly ProgressBar QueryProgress = new ProgressBar { Width = 120, Maximum = 100, Visibility = Visibility.Collapsed };

        /// <summary>
        /// Null until Initialize runs.
        /// </summary>
        public IContentBrowserBackendInterface Backend { get; private set; }
        /// <summary>
        /// No Click handler is attached to these three buttons in this class; they are only placed
        /// in the status bar.
        /// </summary>
        public Button CloseButton { get; } = new Button { Content = "Close" };
        public Button CloneButton { get; } = new Button { Content = "Clone" };
        public Button FloatOrDockButton { get; } = new Button { Content = "Float / Dock" };
        public SourcesPanelModel MySources { get; } = new SourcesPanelModel();
        /// <summary>
        /// The unfiltered asset list behind the asset view. Its Count is the total shown in the
        /// asset count text.
        /// </summary>
        public ObservableCollection<AssetItem> MyAssets { get; } = new ObservableCollection<AssetItem>();
        public SourcesPanel MySourcesPanel { get; private set; }
        public FilterPanel FilterPanel { get; private set; }
        public AssetViewPanel AssetView { get; private set; }

        /// <summary>
        /// Keeps the backend and lays out the parts; the backend's type list must be ready.
        /// </summary>
        public void Initialize(IContentBrowserBackendInterface InBackend) {
            Backend = InBackend;
            // FilterPanel must exist before AssetViewPanel. Setting the view's Filter runs
            // PassesFilter on any assets already present, and PassesFilter reads FilterPanel's
            // search box.
            FilterPanel = new FilterPanel(this);
            MySourcesPanel = new SourcesPanel(this);
            AssetView = new AssetViewPanel(this);

            StackPanel statusBar = new StackPanel { Orientation = Orientation.Horizontal };
            // Parts appear in the status bar left to right in this order.
            foreach (UIElement part in new UIElement[] { AssetCountText, QueryProgress, WarningText, FloatOrDockButton, CloneButton, CloseButton }) {
                statusBar.Children.Add(part);
            }
            // Docked children take their edges in the order they are added. The status bar
            // therefore spans the full width at the bottom and the filter bar the full width at
            // the top. The asset view, added last, fills what is left.
            DockPanel root = new DockPanel();
            AddDocked(root, statusBar, Dock.Bottom);
            AddDocked(root, FilterPanel, Dock.Top);
            AddDocked(root, MySourcesPanel, Dock.Left);
            AddDocked(root, MakeTagsPanel(), Dock.Right);
            root.Children.Add(AssetView);
            Content = root;
            // Asks for the tags catalogue once all the panels exist.
            InBackend.UpdateTagsCatalogue();
        }

        /// <summary>
        /// The tags catalogue, with a name box and the buttons that edit tags and tag the selected assets.
        /// </summary>
        private DockPanel MakeTagsPanel() {
            WrapPanel buttons = new WrapPanel();
            // A local function, so each click reads the selection as it is at that moment.
            List<AssetItem> selectedAssets() => AssetView.AssetListView.SelectedItems.Cast<AssetItem>().ToList();
            AddButton(buttons, "New Tag", () => Backend.CreateTag(TagNameBox.Text));
            // Renaming is CopyTag with bInMove true. The `as` cast gives null when no tag is
            // selected.
            AddButton(buttons, "Rename Tag", () => Backend.CopyTag(TagsList.SelectedItem as string, TagNameBox.Text, true));
            AddButton(buttons, "Destroy Tag", () => Backend.DestroyTag(TagsList.SelectedItem as string));
            AddButton(buttons, "Tag Assets", () => Backend.AddTagToAssets(selectedAssets(), TagsList.SelectedItem as string));
            AddButton(buttons, "Untag Assets", () => Backend.RemoveTagFromAssets(selectedAssets(), TagsList.SelectedItem as string));
            DockPanel panel = new DockPanel { Width = 170 };
            AddDocked(panel, TagNameBox, Dock.Top);
            AddDocked(panel, buttons, Dock.Top);
            panel.Children.Add(TagsList);
            return panel;
        }

        /// <summary>Adds a button whose action, when it succeeds, refreshes the tags catalogue.</summary>
        internal void AddButton(Panel InPanel, string InText, Func<bool> InAction) {
            Button button = new Button { Content = InText, Margin = new Thickness(1) };
            button.Click += (Sender, Args) => {
                if (InAction()) {
                    Backend.UpdateTagsCatalogue();
                }
            };
            InPanel.Children.Add(button);
        }

        private static void AddDocked(DockPanel InPanel, UIElement InPart, Dock InDock) {
            DockPanel.SetDock(InPart, InDock);
            InPanel.Children.Add(InPart);
        }

        public void SetTagsCatalog(List<string> InTags) {
            // List<string> raises no change notifications, so the list view shows a change only
            // when a different list is passed.
            TagsList.ItemsSource = InTags;
        }

        public void PlayWarning(string InWarning) {
            // The warning stays until the next call. An empty string clears it.
            WarningText.Text = InWarning;
        }

        /// <summary>
        /// The quick-update flag is not used here. The bar restarts at 0 for every population.
        /// </summary>
        public void OnAssetPopulationStarted(bool bInQuickUpdate) {
            QueryProgress.Value = 0;
            QueryProgress.Visibility = Visibility.Visible;
        }

        public void OnAssetPopulationComplete(bool bInQuickUpdate) {
            QueryProgress.Visibility = Visibility.Collapsed;
            UpdateAssetCount();
        }

        public void SetAssetUpdateProgress(double InPercent) {
            // Expects a percentage, to match the bar's 0 to 100 range.
            QueryProgress.Value = InPercent;
        }

        public void RequestFilterRefresh(RefreshFlags InFlags) {
            // The flags are ignored. The filter is applied on the next FilterRefreshTick that sees
            // no query running.
            AssetView.bFilterRefreshRequested = true;
        }

        /// <summary>Shows how many assets the filter lets through, of how many.</summary>
        public void UpdateAssetCount() {
            // The format gets the filtered count, then the total; for example, 3 of 5 assets
            // passing gives arguments 3 and 5. A missing key comes back as the key itself.
            AssetCountText.Text = string.Format(Utils.Localize("ContentBrowser_AssetCount"), AssetView.AssetListView.Items.Count, MyAssets.Count);
        }
    }

    /// <summary>
    /// The search box and the list of browsable types to filter the assets by.
    /// </summary>
    public class FilterPanel : DockPanel {
        public TextBox SearchBox { get; } = new TextBox { MinWidth = 200 };
        public ListBox TypeList { get; } = new ListBox { SelectionMode = SelectionMode.Multiple, MaxHeight = 80 };

        public FilterPanel(MainControl InOwner) {
            // The type list is read once, at construction, so Backend must already be set. The
            // items must be strings, since SelectedTypes casts them to string.
            TypeList.ItemsSource = InOwner.Backend.GetObjectTypeFilterList();
            // A WrapPanel lets the type names flow across lines, up to the list's 80 maximum
            // height.
            TypeList.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            // Both handlers only request a refresh; nothing is filtered until the asset view's
            // tick.
            SearchBox.TextChanged += (Sender, Args) => InOwner.RequestFilterRefresh(RefreshFlags.Default);
            TypeList.SelectionChanged += (Sender, Args) => InOwner.RequestFilterRefresh(RefreshFlags.Default);
            SetDock(SearchBox, Dock.Left);
            Children.Add(SearchBox);
            Children.Add(TypeList);
        }

        /// <summary>
        /// Builds a new list on each read.
        /// </summary>
        public List<string> SelectedTypes => TypeList.SelectedItems.Cast<string>().ToList();

        public void GoToSearchBox() {
            SearchBox.Focus();
            // Selecting the existing text means that typing replaces the previous search.
            SearchBox.SelectAll();
        }
    }
}
