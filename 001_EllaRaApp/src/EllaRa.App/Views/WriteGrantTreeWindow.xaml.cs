/*
 * A modal WPF dialog where the user picks which disk folders and single files may be written. The
 * window edits a draft WriteGrantTree, and the static Edit entry point writes it back to
 * WriteGrants only when the user confirms. Navigation works on a chain of nodes from the root down
 * to the folder on display. Open rebuilds the right-hand lists, breadcrumbs, nav selection and
 * buttons from that chain, and the back and forward stacks keep earlier chains. Every check change
 * goes through the tree and then Sync, which re-reads each visible item's state under the syncing
 * flag so that handlers ignore the control events Sync itself raises.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Views {
    /// <summary>哪些位置可写 · 磁盘目录树弹窗。一个列表，勾「文件夹」或单个「文件」。</summary>
    public partial class WriteGrantTreeWindow : Window {
        /// <summary>
        /// The draft being edited. All check state lives here, and the item objects only mirror it
        /// after each Sync.
        /// </summary>
        private readonly WriteGrantTree tree;

        // ItemsSource 一次设好，之后原地改。
        private readonly ObservableCollection<WriteGrantItem> rows = [];
        /// <summary>
        /// Quick Access entries, taken from the root's HomeFolder children. The nav list holds This
        /// PC and its other children, and expanded subfolders are inserted inline right after their
        /// parent.
        /// </summary>
        private readonly ObservableCollection<WriteGrantItem> pinned = [];
        private readonly ObservableCollection<WriteGrantItem> nav = [];
        private readonly ObservableCollection<WriteGrantItem> folderTiles = [];
        private readonly ObservableCollection<WriteGrantItem> driveTiles = [];
        private readonly ObservableCollection<WriteGrantItem> crumbs = [];
        /// <summary>
        /// Both stacks hold whole chains. Open pushes onto back only when remember is true and the
        /// target differs, and OnBack and OnForward move a chain from one stack to the other.
        /// </summary>
        private readonly Stack<IReadOnlyList<WriteGrantNode>> back = new(), forward = new();
        /// <summary>
        /// Debounce for typing. Each keystroke restarts it, and the Tick handler stops it before
        /// searching the current text.
        /// </summary>
        private readonly DispatcherTimer searchDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };

        /// <summary>
        /// Most code reads chain[^1] as the folder on display, so the chain must never be empty.
        /// </summary>
        private IReadOnlyList<WriteGrantNode> chain;   // 右边正在看的那条路径
        private string? requestFootnote;               // 「请求助手修改」那句要留在底部
        /// <summary>
        /// Set while Sync and SelectNav push values into controls, so the check, toggle and
        /// selection handlers skip the events this causes.
        /// </summary>
        private bool syncing;                          // 别递归
        /// <summary>
        /// True while rows hold search hits instead of folder contents. Open and an empty query
        /// clear it.
        /// </summary>
        private bool searching;
        /// <summary>
        /// Belongs to the latest background search. A new search or closing the window cancels it.
        /// </summary>
        private CancellationTokenSource? searchCancel;

        public WriteGrantTreeWindow(
            WriteGrantTree tree, string? requestedDirectory = null, string? requestedTarget = null, bool enabling = false) {
            // Each collection is bound once here and then changed in place, so the controls follow
            // without being rebound.
            InitializeComponent();
            this.tree = tree;
            Rows.ItemsSource = rows;
            PinnedNav.ItemsSource = pinned;
            Nav.ItemsSource = nav;
            Crumbs.ItemsSource = crumbs;
            FolderTiles.ItemsSource = folderTiles;
            DriveTiles.ItemsSource = driveTiles;

            // 导览窗格：「这台电脑」在上，常用位置钉进「快速访问」，其余挂在「这台电脑」下面。
            var thisPc = NavEntry(tree.Root, new[] { tree.Root }, 0);
            thisPc.IsExpanded = true;
            nav.Add(thisPc);
            // HomeFolder children of the root go to Quick Access at depth 0 with a pin slot. Every
            // other child hangs under This PC at depth 1.
            foreach (var node in tree.SubFolders(tree.Root)) {
                if (node.Kind is WriteGrantNodeKind.HomeFolder) {
                    var item = NavEntry(node, new[] { tree.Root, node }, 0);
                    item.ShowPinSlot = true;
                    pinned.Add(item);
                } else {
                    nav.Add(NavEntry(node, new[] { tree.Root, node }, 1));
                }
            }
            // Starts at the root so the chain has a value before any banner code or Open reads it.
            chain = new[] { tree.Root };
            searchDelay.Tick += (_, _) => {
                searchDelay.Stop();
                RunSearch(Search.Text);
            };
            // Stops the timer and cancels any running search, so no tick fires and no late result
            // is shown after the window closes.
            Closed += (_, _) => {
                searchDelay.Stop();
                searchCancel?.Cancel();
            };
            // The request case navigates on its own through Reveal, so the enabling banner and the
            // root Open are skipped.
            if (requestedDirectory is not null) {
                ShowRequest(requestedDirectory, requestedTarget ?? requestedDirectory);
                return;
            }
            if (enabling) ShowEnabling();
            Open(new[] { tree.Root }, remember: false);
        }

        public bool Confirmed { get; private set; }

        // 右边现在能看到的条目：电脑页是文件夹和驱动器两组，其余是列表。
        public IReadOnlyList<WriteGrantItem> VisibleRows
        {
            get
            {
                // On the computer page, when not searching, this returns a new collection with the
                // folder tiles first and then the drive tiles, as a snapshot. Otherwise it returns
                // the live rows collection.
                var chain = this.chain;
                if (chain[^1].IsRoot && !searching) {
                    var collection = new ObservableCollection<WriteGrantItem>();
                    foreach (var item in folderTiles) collection.Add(item);
                    foreach (var item in driveTiles) collection.Add(item);
                    return collection;
                }
                return rows;
            }
        }

        // ---------- 从外面进来的三种样子 ----------

        public static bool Edit(
            Window? owner, WriteGrants grants, HomePathResolver resolver, IWriteGrantFileSystem? fileSystem = null,
            string? directory = null, string? target = null, bool enabling = false, bool folders = false) {
            // The window only changes this draft. Grants is written only through CommitTo, and
            // only after a confirm, so Cancel leaves it alone here.
            var tree = WriteGrantTree.Draft(grants, resolver, fileSystem);
            // In folders mode the all-writable switch starts off, so the user picks single
            // locations.
            if (folders) tree.AllWritable = false;
            var window = new WriteGrantTreeWindow(tree, directory, target, enabling);
            // Owner is set only when the owner window is visible.
            if (owner is not null && owner.IsVisible) window.Owner = owner;
            var confirmed = window.ShowDialog() == true;
            if (confirmed) tree.CommitTo(grants);
            DiagnosticLog.Write("local",
                confirmed ? $"范围弹窗：确定，全部={tree.AllWritable}，{tree.Roots.Count} 个位置" : "范围弹窗：取消");
            return confirmed;
        }

        /// <summary>打开目录的上一级并选中它；openSelf 时直接打开它本身。</summary>
        public WriteGrantItem? Reveal(string directory, bool openSelf = false) {
            // Example: directory D:\Work with path [Root, D:, D:\Work] opens [Root, D:] and
            // selects D:\Work in Rows. With path [Root, D:] the parent is the computer page, so
            // the entry is a drive tile and DriveTiles gets the selection.
            IReadOnlyList<WriteGrantNode> path = tree.PathTo(directory);
            if (openSelf || path.Count == 1) {
                Open(path, remember: false);
                return null;
            }
            Open(path.Take(path.Count - 1).ToList(), remember: false);
            // Matches paths with ordinal, case-sensitive comparison against the items Open just
            // built.
            var entry = VisibleRows.FirstOrDefault(r => string.Equals(r.Node.Path, path[^1].Path, StringComparison.Ordinal));
            if (entry is not null) {
                var list = path.Count == 2
                    ? entry.Node.Kind == WriteGrantNodeKind.Drive ? DriveTiles : FolderTiles
                    : Rows;
                list.SelectedItem = entry;
                list.ScrollIntoView(entry);
            }
            return entry;
        }

        public static bool EditBeforeEnabling(Window? owner, WriteGrants grants, HomePathResolver resolver) =>
            Edit(owner, grants, resolver, enabling: true);

        public static bool EditFolders(Window? owner, WriteGrants grants, HomePathResolver resolver, IWriteGrantFileSystem? fileSystem = null) =>
            Edit(owner, grants, resolver, fileSystem, folders: true);

        // ---------- 横幅 ----------

        private void ShowEnabling() {
            Confirm.Content = "开启";
            Banner.Visibility = Visibility.Visible;
            BannerText.Text = "开启前先选助手可以编辑的位置：勾几个文件夹、文件。一个都不勾也能开，那样助手只能读和查找。点「取消」就不开。";
        }

        /// <summary>
        /// The footnote is stored so that every later Sync keeps showing it in place of the usual
        /// footnote text.
        /// </summary>
        private void ShowRequest(string directory, string target) {
            Confirm.Content = "允许并继续";
            requestFootnote = "拒绝后两分钟内不会为同一任务再问。";
            Banner.Visibility = Visibility.Visible;

            // Reveal opens the parent and returns the matching entry, or null when the parent has
            // no such row.
            WriteGrantItem? entry = Reveal(directory);
            string? canonicalDirectory = null;
            try {
                // When canonicalization throws one of these errors, canonicalDirectory stays null,
                // existing becomes false, and the entry is handled as a place where new content
                // would be created.
                canonicalDirectory = PathCanonicalizer.Default.Canonical(directory);
            } catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException) {
                // 规范化失败就当作不是现有的那一条。
            }
            // Existing is true only when the revealed entry's path equals the canonical requested
            // directory under the canonicalizer's own comparison.
            var existing = entry is not null && canonicalDirectory is not null
                && string.Equals(entry.Node.Path, canonicalDirectory, PathCanonicalizer.Default.Comparison);
            if (entry is null) {
                BannerText.Text = "助手想修改 " + target + "，但这个位置不在列表里。勾一个包含它的位置再点「允许并继续」，或者点「取消」。";
            } else {
                entry.IsHighlighted = true;
                if (existing) {
                    entry.Tag = "助手想写这里";
                    // A Partial or Unchecked entry is set to checked. An already Checked one is
                    // left as it is.
                    if (tree.StateOf(entry.Node) != WriteGrantCheck.Checked) tree.SetChecked(entry.Node, true);
                    BannerText.Text = "助手想修改 " + target + "。已经替你勾上它所在的文件夹，点「允许并继续」这次操作就直接进行；也可以改勾别的位置再确定。";
                } else {
                    entry.Tag = "助手想在这里新建";
                    BannerText.Text = "助手想在 " + target + " 新建内容，那一层还不存在。列表里标出了离它最近的上级，勾上它再点「允许并继续」。";
                }
            }
            // Refreshes the check states and the footnote after the request may have checked an
            // entry.
            Sync();
        }

        // ---------- 导览 ----------

        private void Open(IReadOnlyList<WriteGrantNode> path, bool remember = true) {
            // Navigating somewhere new drops the forward history, like a browser does. Back and
            // Forward pass remember false and manage the stacks themselves.
            if (remember && !SamePath(path, chain)) {
                back.Push(chain);
                forward.Clear();
            }
            chain = path;
            // The TextChanged handler is detached while the text is cleared, so the clear does not
            // fire OnSearchChanged and cause a second Open.
            if (searching) {
                searching = false;
                searchDelay.Stop();
                searchCancel?.Cancel();
                Search.TextChanged -= OnSearchChanged;
                Search.Text = string.Empty;
                SearchHint.Visibility = Visibility.Visible;
                Search.TextChanged += OnSearchChanged;
            }
            var node = path[^1];

            rows.Clear();
            folderTiles.Clear();
            driveTiles.Clear();
            EmptyText.Visibility = Visibility.Collapsed;
            int items = 0;
            // An Empty placeholder only shows the empty-folder text and is never listed. MoreFiles
            // rows are listed but left out of the item count. On the root page, drives go to
            // driveTiles and everything else to folderTiles.
            foreach (var child in tree.Children(node)) {
                if (child.Kind == WriteGrantNodeKind.Empty) {
                    EmptyText.Text = "此文件夹为空。";
                    EmptyText.Visibility = Visibility.Visible;
                    continue;
                }
                if (child.Kind != WriteGrantNodeKind.MoreFiles) items++;
                if (node.IsRoot) (child.Kind == WriteGrantNodeKind.Drive ? driveTiles : folderTiles).Add(NewEntry(child));
                else rows.Add(NewEntry(child));
            }
            PcPage.Visibility = node.IsRoot ? Visibility.Visible : Visibility.Collapsed;
            DetailsPage.Visibility = node.IsRoot ? Visibility.Collapsed : Visibility.Visible;
            FolderGroupText.Text = $"文件夹 ({folderTiles.Count})";
            DriveGroupText.Text = $"设备和驱动器 ({driveTiles.Count})";
            StatusText.Text = $"{items} 个项目";

            crumbs.Clear();
            // One breadcrumb per chain step, so a crumb's index equals its depth in the chain.
            // OnCrumb relies on this.
            foreach (var step in path) crumbs.Add(NewEntry(step));
            HereIcon.Content = crumbs[^1];
            CrumbScroll.ScrollToRightEnd();

            DateHeader.Text = "修改日期";
            SearchHint.Text = "在 " + node.Label + " 中搜索";

            // Keeps the nav pane's highlight on the entry that best matches the new chain.
            SelectNav(NavFor(path));

            HereCheck.Visibility = node.IsRoot ? Visibility.Collapsed : Visibility.Visible;
            RootHint.Visibility = node.IsRoot ? Visibility.Visible : Visibility.Collapsed;
            HereText.Text = "整个「" + node.Label + "」都允许写入";

            BackButton.IsEnabled = back.Count > 0;
            ForwardButton.IsEnabled = forward.Count > 0;
            UpButton.IsEnabled = path.Count > 1;
            Sync();
        }

        /// <summary>这一层在导览窗格里对应的条目：从最深一级往上找，同一位置有几条时取路径前缀一致的那条。</summary>
        private WriteGrantItem? NavFor(IReadOnlyList<WriteGrantNode> path) {
            // Only visible nav entries are searched, starting from the deepest step. The root
            // matches by IsRoot and other nodes match by ordinal path. When a folder appears more
            // than once, the entry whose NavChain is a prefix of the path wins. Otherwise the
            // first match wins, and Quick Access entries come first.
            var items = pinned.Concat(nav).Where(n => n.NavVisibility == Visibility.Visible).ToList();
            for (int depth = path.Count - 1; depth >= 0; depth--) {
                var node = path[depth];
                var candidates = items.Where(n =>
                    node.IsRoot ? n.Node.IsRoot : !n.Node.IsRoot && string.Equals(n.Node.Path, node.Path, StringComparison.Ordinal)).ToList();
                if (candidates.Count > 0) {
                    return candidates.FirstOrDefault(n => SamePrefix(n.NavChain, path)) ?? candidates[0];
                }
            }
            return null;
        }

        /// <summary>
        /// True when every step of chain matches the same position in path. Root steps are compared
        /// by IsRoot alone.
        /// </summary>
        private static bool SamePrefix(IReadOnlyList<WriteGrantNode> chain, IReadOnlyList<WriteGrantNode> path) =>
            chain.Count <= path.Count
            && Enumerable.Range(0, chain.Count).All(i =>
                chain[i].IsRoot ? path[i].IsRoot : string.Equals(chain[i].Path, path[i].Path, StringComparison.Ordinal));

        /// <summary>
        /// Nav entries start collapsed. The expander shows only when the node reports Expandable.
        /// </summary>
        private WriteGrantItem NavEntry(WriteGrantNode node, IReadOnlyList<WriteGrantNode> chain, int navDepth) {
            var entry = NewEntry(node, navDepth);
            entry.NavChain = chain;
            entry.HasExpander = node.Expandable;
            entry.IsExpanded = false;
            entry.SetState(tree.StateOf(node));
            return entry;
        }

        /// <summary>
        /// Both selections are set under syncing so OnNavSelected does not reopen the chain. The
        /// entry sits in at most one list, so the other list is cleared. UpdateLayout makes sure
        /// the item's container exists before BringIntoView.
        /// </summary>
        private void SelectNav(WriteGrantItem? entry) {
            syncing = true;
            try {
                PinnedNav.SelectedItem = entry is not null && pinned.Contains(entry) ? entry : null;
                Nav.SelectedItem = entry is not null && nav.Contains(entry) ? entry : null;
            } finally { syncing = false; }
            if (entry is not null) {
                var list = pinned.Contains(entry) ? PinnedNav : Nav;
                list.UpdateLayout();
                (list.ItemContainerGenerator.ContainerFromItem(entry) as FrameworkElement)?.BringIntoView();
            }
        }

        /// <summary>
        /// Compares only the length and the last node's path and kind. Two chains of the same
        /// length ending at the same node count as the same.
        /// </summary>
        private static bool SamePath(IReadOnlyList<WriteGrantNode> a, IReadOnlyList<WriteGrantNode> b) =>
            a.Count == b.Count
            && string.Equals(a[^1].Path, b[^1].Path, StringComparison.Ordinal)
            && a[^1].Kind == b[^1].Kind;

        /// <summary>
        /// Every item, including crumbs and nav entries, routes its checkbox clicks to
        /// OnCheckRequested. The node's note becomes the initial tag.
        /// </summary>
        private WriteGrantItem NewEntry(WriteGrantNode node, int navDepth = 0) {
            var entry = new WriteGrantItem(node, Glyph(node.Kind), tree.Info(node), navDepth,
                tree.IsSystemDrive(node), tree.Space(node)) { Tag = node.Note };
            entry.CheckRequested += OnCheckRequested;
            return entry;
        }

        private Geometry? Glyph(WriteGrantNodeKind kind) {
            // MoreFiles and Empty get no icon. Any kind not listed gets the folder icon.
            var key = kind switch {
                WriteGrantNodeKind.ThisPc => "TreePc",
                WriteGrantNodeKind.Home => "TreeHome",
                WriteGrantNodeKind.Drive => "TreeDrive",
                WriteGrantNodeKind.File => "TreeFile",
                WriteGrantNodeKind.Blocked => "TreeLock",
                WriteGrantNodeKind.MoreFiles or WriteGrantNodeKind.Empty => null,
                _ => "TreeFolder",
            };
            return key is null ? null : (Geometry)FindResource(key);
        }

        // ---------- 导览窗格 ----------

        private void OnNavSelected(object sender, SelectionChangedEventArgs e) {
            // Ignores selection changes made by SelectNav and any non-item selection, such as a
            // cleared selection.
            if (syncing || ((ListBox)sender).SelectedItem is not WriteGrantItem entry) return;
            Open(entry.NavChain);
        }

        private void OnNavExpander(object sender, RoutedEventArgs e) {
            e.Handled = true;   // 分支不准顺着往上冒。
            if ((sender as FrameworkElement)?.DataContext is not WriteGrantItem entry) return;
            ToggleNav(entry);
        }

        /// <summary>
        /// Collapsing the root only hides or shows the non-root nav entries and leaves Quick Access
        /// as it is. Other entries really remove or insert rows. Collapsing removes every following
        /// row that is deeper than the item. Expanding inserts the subfolders right after it at one
        /// level deeper, so an item at index 3 and depth 1 with two subfolders gains rows at 4 and
        /// 5 with depth 2.
        /// </summary>
        public void ToggleNav(WriteGrantItem item) {
            if (item.Node.IsRoot) {
                // 根收放时只切换它下面各条的可见性。
                item.IsExpanded = !item.IsExpanded;
                foreach (var n in nav.Where(n => !n.Node.IsRoot)) n.NavVisibility = item.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            var list = pinned.Contains(item) ? pinned : nav;
            var index = list.IndexOf(item);
            if (index < 0) return;
            if (item.IsExpanded) {
                while (index + 1 < list.Count && list[index + 1].NavDepth > item.NavDepth) list.RemoveAt(index + 1);
                item.IsExpanded = false;
                return;
            }
            var children = tree.SubFolders(item.Node);
            // A folder without subfolders loses its expander, so it is not offered again.
            if (children.Count == 0) { item.HasExpander = false; return; }
            foreach (var child in children) list.Insert(++index, NavEntry(child, [.. item.NavChain, child], item.NavDepth + 1));
            item.IsExpanded = true;
            // A newly inserted deeper entry may now match the current chain better.
            SelectNav(NavFor(chain));
        }

        /// <summary>导览窗格里现在的每一条，「快速访问」在前。</summary>
        public IReadOnlyList<WriteGrantItem> NavItems =>
            new[] { pinned, nav }.SelectMany(list => list).ToList();

        // ---------- 列表 ----------

        private void OnRefresh(object sender, RoutedEventArgs e) {
            // 正在搜就重新搜一遍。
            if (searching) { OnSearchChanged(Search, null!); return; }
            Open(chain, remember: false);
        }

        private void OnCrumb(object sender, RoutedEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is not WriteGrantItem entry) return;
            int cut = crumbs.IndexOf(entry);
            // The crumb's index is its depth, so taking cut + 1 steps opens that ancestor and
            // records it in history.
            if (cut >= 0) Open(chain.Take(cut + 1).ToList());
        }

        private void OnEntryDoubleClick(object sender, MouseButtonEventArgs e) {
            // 双击落在复选框上时照常切换勾选，不打开。
            if (IsInsideCheckBox(e.OriginalSource as DependencyObject)) return;
            if ((sender as FrameworkElement)?.DataContext is not WriteGrantItem entry
                || !entry.Node.Expandable) return;
            // 搜索结果按它的完整位置打开。
            var path = searching ? tree.PathTo(entry.Node.Path) : [.. chain, entry.Node];
            Open(path);
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree, or the logical tree for non-visual elements, until reaching
        /// the row. Any ToggleButton on the way counts, and CheckBox is one.
        /// </summary>
        private static bool IsInsideCheckBox(DependencyObject? source) {
            for (var node = source; node is not null and not ListBoxItem;
                 node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node)) {
                if (node is ToggleButton) return true;
            }
            return false;
        }

        private void OnBack(object sender, RoutedEventArgs e) {
            if (back.Count == 0) return;
            forward.Push(chain);
            Open(back.Pop(), remember: false);
        }

        private void OnForward(object sender, RoutedEventArgs e) {
            if (forward.Count == 0) return;
            back.Push(chain);
            Open(forward.Pop(), remember: false);
        }

        private void OnUp(object sender, RoutedEventArgs e) {
            // The root page has no parent, so Up does nothing there.
            if (chain.Count > 1) Open(chain.Take(chain.Count - 1).ToList());
        }

        // ---------- 搜索 ----------

        private void OnSearchChanged(object sender, TextChangedEventArgs e) {
            var query = Search.Text;
            SearchHint.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            searchDelay.Stop();
            searchCancel?.Cancel();
            // Clearing the box leaves search mode and reloads the current folder without recording
            // history.
            if (string.IsNullOrWhiteSpace(query)) {
                if (searching) { searching = false; Open(chain, remember: false); }
                return;
            }
            // The refresh path calls with no event arguments and searches at once. Typing starts
            // the debounce timer.
            if (e is null) RunSearch(query);
            else searchDelay.Start();
        }

        /// <summary>搜索在后台线程跑，新的一次会取消上一次。</summary>
        private async void RunSearch(string query) {
            // The folder to search is taken once at start. After the await the code runs back on
            // the UI thread, and the hits are dropped when this search was cancelled, search mode
            // was left, or the box text no longer matches the query.
            searchCancel?.Cancel();
            var cancel = new CancellationTokenSource();
            searchCancel = cancel;
            var within = chain[^1];
            searching = true;
            PcPage.Visibility = Visibility.Collapsed;
            DetailsPage.Visibility = Visibility.Visible;
            DateHeader.Text = "所在位置";
            HereCheck.Visibility = Visibility.Collapsed;
            RootHint.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Collapsed;
            StatusText.Text = "正在搜索…";

            IReadOnlyList<WriteGrantNode> hits;
            try {
                hits = await Task.Run(() => tree.Search(query, within, 50, 4000, null, cancel.Token), cancel.Token);
            } catch (OperationCanceledException) { return; }
            if (cancel.IsCancellationRequested || !searching || Search.Text != query) return;
            ShowHits(hits);
        }

        /// <summary>立即同步搜一次，搜索框同步写。</summary>
        public void SearchNow(string query) {
            Search.Text = query;
            searchDelay.Stop();
            searching = true;
            PcPage.Visibility = Visibility.Collapsed;
            DetailsPage.Visibility = Visibility.Visible;
            DateHeader.Text = "所在位置";
            HereCheck.Visibility = Visibility.Collapsed;
            RootHint.Visibility = Visibility.Collapsed;
            ShowHits(tree.Search(query, chain[^1]));
        }

        /// <summary>
        /// Hits are shown with their location column, and the empty text appears only when there is
        /// no hit.
        /// </summary>
        private void ShowHits(IReadOnlyList<WriteGrantNode> hits) {
            rows.Clear();
            foreach (var node in hits) {
                var item = NewEntry(node);
                item.ShowLocation = true;
                rows.Add(item);
            }
            StatusText.Text = $"{rows.Count} 个项目";
            EmptyText.Text = "没有与搜索条件匹配的项。";
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Sync();
        }

        // ---------- 勾选 ----------

        private void OnCheckRequested(WriteGrantItem entry, bool on) {
            // Ignores checkbox events that Sync raises while it writes states back.
            if (syncing) return;
            tree.SetChecked(entry.Node, on);
            Sync();
        }

        private void OnHereToggled(object sender, RoutedEventArgs e) {
            if (syncing) return;
            var node = chain[^1];
            // A Checked folder becomes unchecked. A Partial or Unchecked one becomes checked.
            tree.SetChecked(node, tree.StateOf(node) != WriteGrantCheck.Checked);
            Sync();
        }

        private void OnAllToggled(object sender, RoutedEventArgs e) {
            if (syncing) return;
            tree.SetChecked(tree.Root, AllSwitch.IsChecked == true);
            Sync();
        }

        /// <summary>
        /// All state flows from the tree to the controls here. When everything is writable, single
        /// items and the current-folder box are locked. The current-folder box maps Partial to the
        /// indeterminate state. The footnote prefers the request text, then the all-writable text,
        /// then the no-location text, and otherwise the count of checked locations.
        /// </summary>
        private void Sync() {
            syncing = true;
            try {
                AllSwitch.IsChecked = tree.AllWritable;
                foreach (var entry in rows.Concat(folderTiles).Concat(driveTiles)) {
                    entry.SetState(tree.StateOf(entry.Node));
                    entry.IsUnlocked = entry.Node.Selectable && !tree.AllWritable;
                }
                foreach (var entry in pinned.Concat(nav)) entry.SetState(tree.StateOf(entry.Node));
                var node = chain[^1];
                if (!node.IsRoot) {
                    HereCheck.IsChecked = tree.StateOf(node) switch { WriteGrantCheck.Partial => (bool?)null, WriteGrantCheck.Checked => true, _ => false };
                    HereCheck.IsEnabled = node.Selectable && !tree.AllWritable;
                }
                Footnote.Text = requestFootnote ?? (tree.AllWritable
                    ? "点确定后，所有本地磁盘上的普通位置都能写。"
                    : tree.Roots.Count == 0
                        ? "还没勾任何位置：助手现在只能读，不能写。左边点 › 展开文件夹，双击打开，文件也能单独勾。"
                        : $"已勾 {tree.Roots.Count} 个位置。勾文件夹等于里面全部，勾文件只管那一个。");
            }
            finally { syncing = false; }
        }

        /// <summary>
        /// Setting DialogResult closes the dialog, and Edit reads the same value from ShowDialog.
        /// </summary>
        private void OnConfirm(object sender, RoutedEventArgs e) { Confirmed = true; DialogResult = true; }
        private void OnCancel(object sender, RoutedEventArgs e) { Confirmed = false; DialogResult = false; }
    }
}
