/*
 * Lays out the asset view in two grid rows. The top row is a ListView with thumbnail, name and
 * type columns, shown over a filtered default view of the owner's MyAssets. The bottom row is an
 * AssetCanvas, which redraws the same listed items as framed thumbnails. An item passes the filter
 * if its name contains the search box text, ignoring case, and, when any types are chosen, if the
 * backend accepts its type. Filter changes only set bFilterRefreshRequested; FilterRefreshTick
 * applies them later, once no query is running. Selections requested by full name wait in
 * DeferredSelection until SelectDeferredAssetsIfNeeded applies them to the filtered items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ContentBrowser.AssetView {

    /// <summary>
    /// The asset view: the list of the assets that pass the filter, and a canvas of their thumbnails.
    /// </summary>
    public class AssetViewPanel : Grid {
        /// <summary>
        /// The owner supplies the backend, the search text, the chosen types and the asset count
        /// display.
        /// </summary>
        private readonly MainControl Owner;
        /// <summary>
        /// GetDefaultView returns the same view for the same collection, so the filter set below
        /// applies to every binding that uses MyAssets' default view.
        /// </summary>
        private readonly ICollectionView FilteredAssets;
        /// <summary>
        /// Holds the full names waiting to be selected. Each call to SelectAssetsDeferred replaces
        /// this list rather than adding to it.
        /// </summary>
        private readonly List<string> DeferredSelection = new List<string>();
        /// <summary>
        /// A snapshot of the filter panel's types, taken in FilterRefreshTick, so PassesFilter does
        /// not read the list box on every call. An empty list means no type filter.
        /// </summary>
        private List<string> ChosenTypes = new List<string>();
        /// <summary>
        /// Set by the owner's RequestFilterRefresh and cleared only by FilterRefreshTick.
        /// </summary>
        public bool bFilterRefreshRequested;

        public ListView AssetListView { get; } = new ListView { SelectionMode = SelectionMode.Extended };
        public AssetCanvas AssetCanvas { get; }
        public event EventHandler<AssetSelectionChangedEventArgs> AssetSelectionChanged;

        public AssetViewPanel(MainControl InOwner) {
            Owner = InOwner;
            // The canvas draws from the list view's Items and SelectedItems, so it shows exactly
            // the filtered items, in list order.
            AssetCanvas = new AssetCanvas(InOwner.Backend, AssetListView);
            FilteredAssets = CollectionViewSource.GetDefaultView(InOwner.MyAssets);
            FilteredAssets.Filter = PassesFilter;
            // Any add, remove or refresh of the filtered view only marks the canvas dirty. Nothing
            // is redrawn until UpdateAssetCanvas is called.
            FilteredAssets.CollectionChanged += (Sender, Args) => AssetCanvas.Invalidate();

            // The thumbnail column is an Image bound to each item's Thumbnail at 32 high.
            // AssetItem raises PropertyChanged when Thumbnail is set, so thumbnails that arrive
            // later still appear.
            FrameworkElementFactory image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding("Thumbnail"));
            image.SetValue(HeightProperty, 32.0);
            GridView columns = new GridView();
            columns.Columns.Add(new GridViewColumn { CellTemplate = new DataTemplate { VisualTree = image } });
            columns.Columns.Add(new GridViewColumn { Header = "Name", DisplayMemberBinding = new Binding("Name") });
            columns.Columns.Add(new GridViewColumn { Header = "Type", DisplayMemberBinding = new Binding("AssetType") });
            AssetListView.View = columns;
            AssetListView.ItemsSource = FilteredAssets;
            // The canvas's frames depend on the selection, so it is dirtied here. The event
            // carries no data; handlers must read the selection from AssetListView.
            AssetListView.SelectionChanged += (Sender, Args) => {
                AssetCanvas.Invalidate();
                AssetSelectionChanged?.Invoke(this, new AssetSelectionChangedEventArgs());
            };
            // This first menu is replaced by a new one each time the menu opens.
            AssetListView.ContextMenu = new ContextMenu();
            AssetListView.ContextMenuOpening += OnContextMenuOpening;

            // Two equal rows: the list stays in row 0, the default, and the canvas goes in row 1.
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition());
            SetRow(AssetCanvas, 1);
            Children.Add(AssetListView);
            Children.Add(AssetCanvas);
        }

        /// <summary>
        /// The menu of the selected assets, or the New menu when nothing is selected.
        /// </summary>
        private void OnContextMenuOpening(object Sender, ContextMenuEventArgs Args) {
            // A new menu is built at each opening, so items from earlier openings never pile up.
            ContextMenu menu = new ContextMenu();
            if (AssetListView.SelectedItems.Count > 0) {
                Owner.Backend.PopulateAssetContextMenu(menu);
            } else {
                Owner.Backend.PopulateObjectFactoryContextMenu(menu);
            }
            // Targets are set before the menu is shown, so every command, including those in
            // submenus, is routed from the list view.
            SetCommandTarget(menu.Items);
            AssetListView.ContextMenu = menu;
            // Marking the event handled when the backend added nothing keeps an empty menu from
            // opening.
            Args.Handled = menu.Items.Count == 0;
        }

        /// <summary>
        /// Walks nested submenus recursively. Entries that are not MenuItems, such as separators,
        /// are skipped along with anything under them.
        /// </summary>
        private void SetCommandTarget(ItemCollection InItems) {
            foreach (MenuItem item in InItems.OfType<MenuItem>()) {
                item.CommandTarget = AssetListView;
                SetCommandTarget(item.Items);
            }
        }

        private bool PassesFilter(object InItem) {
            AssetItem item = (AssetItem)InItem;
            // IndexOf with an empty search text returns 0, so an empty box passes every name. For
            // example, "gran" matches "Granite_D". The backend's type check runs only when at
            // least one type is chosen.
            return item.Name.IndexOf(Owner.FilterPanel.SearchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0
                && (ChosenTypes.Count == 0 || Owner.Backend.IsAssetAnyOfBrowsableTypes(item, ChosenTypes));
        }

        /// <summary>Applies a requested filter change once no query is running.</summary>
        public void FilterRefreshTick(bool bInQueryRunning) {
            // While a query is running the request stays set, so a later tick still applies it.
            if (bFilterRefreshRequested && !bInQueryRunning) {
                bFilterRefreshRequested = false;
                // SelectedTypes builds a new list, so later clicks in the type list do not change
                // this snapshot until the next refresh.
                ChosenTypes = Owner.FilterPanel.SelectedTypes;
                // Refresh runs PassesFilter on every item again, so the count is updated only
                // after it finishes.
                FilteredAssets.Refresh();
                Owner.UpdateAssetCount();
            }
        }

        /// <summary>Queues assets, by full name, to select once the query is done.</summary>
        public void SelectAssetsDeferred(IEnumerable<string> InFullNames) {
            // Replaces any earlier pending names.
            DeferredSelection.Clear();
            DeferredSelection.AddRange(InFullNames);
        }

        public void SelectDeferredAssetsIfNeeded() {
            // With nothing pending, the current selection is left as it is.
            if (DeferredSelection.Count > 0) {
                AssetListView.SelectedItems.Clear();
                // Only items that pass the filter can be selected. List.Contains compares full
                // names exactly, with case.
                foreach (AssetItem item in FilteredAssets.Cast<AssetItem>().Where(a => DeferredSelection.Contains(a.FullName))) {
                    AssetListView.SelectedItems.Add(item);
                    AssetListView.ScrollIntoView(item);
                }
                // Names that matched no listed item are dropped here too, not kept for a later
                // call.
                DeferredSelection.Clear();
            }
        }
    }

    /// <summary>
    /// The thumbnails of the listed assets, framed in their type's colour; the selected ones are framed in
    /// orange while this browser's selection is authoritative, in grey otherwise.
    /// </summary>
    public class AssetCanvas : ScrollViewer {
        private readonly IContentBrowserBackendInterface Backend;
        private readonly ListView AssetListView;
        private readonly WrapPanel Thumbnails = new WrapPanel();
        /// <summary>
        /// Starts dirty, so the first UpdateAssetCanvas builds the thumbnails.
        /// </summary>
        private bool bIsDirty = true;
        /// <summary>
        /// Only changes which colour selected frames get. Setting it dirties the canvas so the
        /// change shows on the next update.
        /// </summary>
        private bool bSelectionAppearsAuthoritative = true;

        public AssetCanvas(IContentBrowserBackendInterface InBackend, ListView InAssetListView) {
            Backend = InBackend;
            AssetListView = InAssetListView;
            Content = Thumbnails;
        }

        public void Invalidate() {
            bIsDirty = true;
        }

        public void SetSelectionAppearsAuthoritative(bool bInAuthoritative) {
            bSelectionAppearsAuthoritative = bInAuthoritative;
            bIsDirty = true;
        }

        public void UpdateAssetCanvas() {
            // When nothing has changed since the last build, no work is done.
            if (!bIsDirty) {
                return;
            }
            bIsDirty = false;
            // Every rebuild discards all borders and recreates one for each listed item.
            Thumbnails.Children.Clear();
            foreach (AssetItem item in AssetListView.Items) {
                Image image = new Image { Width = 64, Height = 64 };
                // The binding's Source is the item itself, so a thumbnail set later replaces the
                // image without a rebuild.
                image.SetBinding(Image.SourceProperty, new Binding("Thumbnail") { Source = item });
                bool bIsSelected = AssetListView.SelectedItems.Contains(item);
                // An unselected item gets its type's colour from the backend at thickness 1. A
                // selected item gets orange, or grey when the selection is not authoritative, at
                // thickness 3.
                Brush frame = !bIsSelected ? new SolidColorBrush(Backend.GetAssetVisualBorderColorForObjectTypeName(item.AssetType))
                    : bSelectionAppearsAuthoritative ? Brushes.Orange : Brushes.Gray;
                Thumbnails.Children.Add(new Border { Child = image, BorderBrush = frame, BorderThickness = new Thickness(bIsSelected ? 3 : 1), Margin = new Thickness(2), ToolTip = item.Name });
            }
        }
    }
}
