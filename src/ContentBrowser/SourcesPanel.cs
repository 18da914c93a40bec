/*
 * Builds the sources side panel from the owner's SourcesPanelModel. Package nodes appear as check
 * boxes bound to each node's IsSelected, and shared and private collection lists show each
 * collection's name with its asset count. Ticking a box or changing a collection selection asks
 * the backend to update the assets in view, as does SetSelectedPackages when it actually changes a
 * node. What is selected can be read back through GetSelectedCollectionNames and
 * MakeSelectedPathNameAndOutermostFullNameList. Context menus send routed commands to the tree or
 * a list, with the name box's text as the parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace ContentBrowser {

    /// <summary>
    /// Shows the package tree, whose packages are ticked to browse them, and the shared and private
    /// collections with their asset counts. Each change of selection asks the backend for the assets.
    /// </summary>
    public class SourcesPanel : DockPanel {
        private readonly MainControl Owner;
        /// <summary>
        /// DisplayMemberPath shows DisplayText, so the count is visible. Collection raises a change
        /// for DisplayText whenever NumAssets is set.
        /// </summary>
        private readonly ListBox SharedList = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = "DisplayText" };
        private readonly ListBox PrivateList = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = "DisplayText" };
        /// <summary>
        /// One name box serves as the parameter of every menu command and as the name for both New
        /// buttons.
        /// </summary>
        private readonly TextBox CollectionNameBox = new TextBox();

        public SourcesPanel(MainControl InOwner) {
            Owner = InOwner;
            Width = 240;

            FrameworkElementFactory check = new FrameworkElementFactory(typeof(CheckBox));
            // IsChecked binds two-way by default, so a click writes the node's IsSelected.
            // ToggleButton toggles before it raises Click, so the handler below sees the new
            // state.
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            check.SetBinding(ContentControl.ContentProperty, new Binding("Name"));
            // Only user clicks raise Click. Code that sets IsSelected must request the update
            // itself, as SetSelectedPackages does.
            check.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((Sender, Args) => Owner.Backend.UpdateAssetsInView()));
            FrameworkElementFactory icon = new FrameworkElementFactory(typeof(TextBlock));
            // The enum value is shown as text, by its name.
            icon.SetBinding(TextBlock.TextProperty, new Binding("NodeIcon"));
            icon.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.AppendChild(check);
            row.AppendChild(icon);
            TreeView tree = new TreeView { ItemsSource = InOwner.MySources.RootNodes };
            // Children is the item source at every level, so nested groups show to any depth with
            // the same row template.
            tree.ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding("Children"), VisualTree = row };
            tree.ContextMenu = MakeMenu(tree, PackageCommands.FullyLoadPackage, PackageCommands.UnloadPackage, ApplicationCommands.Save, PackageCommands.CheckErrors);

            StackPanel collections = new StackPanel();
            // One loop builds both lists. The comparison with SharedList picks the source and the
            // heading for each.
            foreach (ListBox list in new[] { SharedList, PrivateList }) {
                list.ItemsSource = list == SharedList ? InOwner.MySources.SharedCollections : InOwner.MySources.PrivateCollections;
                list.SelectionChanged += (Sender, Args) => Owner.Backend.UpdateAssetsInView();
                list.ContextMenu = MakeMenu(list, CollectionCommands.Rename, CollectionCommands.CreateSharedCopy, CollectionCommands.CreatePrivateCopy, CollectionCommands.Destroy);
                collections.Children.Add(new TextBlock { Text = list == SharedList ? "Shared Collections" : "Private Collections" });
                collections.Children.Add(list);
            }
            collections.Children.Add(new TextBlock { Text = "New Name" });
            collections.Children.Add(CollectionNameBox);
            WrapPanel buttons = new WrapPanel();
            // Goes through the owner's AddButton, so a true result refreshes the tags catalogue.
            InOwner.AddButton(buttons, "New Shared", () => Owner.Backend.CreateCollection(CollectionNameBox.Text, EBrowserCollectionType.SharedCollection));
            InOwner.AddButton(buttons, "New Private", () => Owner.Backend.CreateCollection(CollectionNameBox.Text, EBrowserCollectionType.UserCollection));
            collections.Children.Add(buttons);
            // The collections are docked at the bottom; the tree, added last, fills the rest.
            SetDock(collections, Dock.Bottom);
            Children.Add(collections);
            Children.Add(tree);
        }

        /// <summary>A menu of the commands, sent to the target; each gets the name box's text.</summary>
        private ContextMenu MakeMenu(IInputElement InTarget, params RoutedUICommand[] InCommands) {
            ContextMenu menu = new ContextMenu();
            foreach (RoutedUICommand command in InCommands) {
                MenuItem item = new MenuItem { Command = command, CommandTarget = InTarget };
                // The parameter is bound rather than copied, so each command gets the box's text
                // at the moment it runs. The package commands get it too.
                item.SetBinding(MenuItem.CommandParameterProperty, new Binding("Text") { Source = CollectionNameBox });
                menu.Items.Add(item);
            }
            return menu;
        }

        public List<string> GetSelectedCollectionNames(EBrowserCollectionType InType) {
            // Any type other than SharedCollection selects the private list.
            ListBox list = InType == EBrowserCollectionType.SharedCollection ? SharedList : PrivateList;
            // Names come out in the order the items were selected.
            return list.SelectedItems.Cast<Collection>().Select(c => c.Name).ToList();
        }

        public void SetSelectedPackages(List<ObjectContainerNode> InNodes) {
            bool bChanged = false;
            // Only nodes whose state differs from their membership in InNodes are flipped. For
            // example, with A ticked, B not, and InNodes {B}, both flip. Membership is by
            // reference, and listed nodes that are not in the model are ignored.
            foreach (ObjectContainerNode node in Owner.MySources.AllNodes().Where(n => n.IsSelected != InNodes.Contains(n))) {
                node.IsSelected = !node.IsSelected;
                bChanged = true;
            }
            // One update for all changes, and none when the tree already matched.
            if (bChanged) {
                Owner.Backend.UpdateAssetsInView();
            }
        }

        /// <summary>
        /// Gives the path names of the selected packages and groups, the names of their outermost packages,
        /// and the names of the outermost packages that are selected themselves.
        /// </summary>
        public void MakeSelectedPathNameAndOutermostFullNameList(ref NameSet OutPathNames, ref NameSet OutOutermostPackageNames, ref NameSet OutExplicitlySelectedOutermostPackageNames) {
            // New sets replace whatever the caller passed in.
            OutPathNames = new NameSet();
            OutOutermostPackageNames = new NameSet();
            OutExplicitlySelectedOutermostPackageNames = new NameSet();
            // Each ticked node adds its path and its outermost package. Ticking Rocks.Diffuse adds
            // "Rocks.Diffuse" and "Rocks". Ticking Rocks itself adds "Rocks" to all three sets.
            // Duplicates collapse, ignoring case.
            foreach (ObjectContainerNode node in Owner.MySources.AllNodes().Where(n => n.IsSelected)) {
                OutPathNames.Add(node.PathName);
                OutOutermostPackageNames.Add(node.Outermost.Name);
                if (node.Parent == null) {
                    OutExplicitlySelectedOutermostPackageNames.Add(node.Name);
                }
            }
        }
    }
}
