/*
 * Builds the content of the files, activity and permissions tabs for a shared space in this panel.
 * LoadInspectAsync fetches a space's inspect result and caches it in _inspects by share id, while
 * _inspecting marks the ids whose request is still outstanding. FilesTab and ActivityTab read that
 * cached result through InspectFor, and PermissionsTab combines RoleLinesView with a
 * PermissionMatrix that it shows or hides. Every action that changes what is shown, such as
 * refresh or expanding the matrix, updates a field and then rebuilds the whole tab body through
 * TabBody rather than editing the live controls.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using Wpf = System.Windows.Controls;
using CoreTask = System.Threading.Tasks.Task;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel
{
    // 拉一次盒内目录；盒子不在线或忙，就摆出还在路上的说明。
    private async CoreTask LoadInspectAsync(WebShare share)
    {
        // The id goes into the in-flight set before the await, so other code can see a request is
        // pending while the call runs.
        _inspecting.Add(share.Id);
        var response = await _api(
            "GET", $"/api/admin/shared-workspaces/{share.Id}/inspect", null, null);
        _inspecting.Remove(share.Id);
        // A failed call is still cached, as a WebInspect whose first argument is false and whose
        // lists are empty. Its message comes from the response body's "error" field if there is
        // one, then from response.Error, then from the fixed fallback text.
        _inspects[share.Id] = response.Ok
            ? SharedWorkspaceWeb.ParseInspect(response.Data)
            : new WebInspect(false,
                Json.String((response.Data as JsonObject)?["error"])
                    ?? response.Error ?? "节点暂时无法访问",
                Array.Empty<WebInspectFile>(), Array.Empty<WebInspectFile>(), false);
        // The reply may arrive after the user has moved on. The body is redrawn only if no special
        // view is open, the same share is still selected, a tab that uses inspect data is showing,
        // and the host exists.
        if (_special is null && _selectedId == share.Id
            && (_detailTab is "files" or "activity") && _tabBodyHost is not null)
        {
            var body = TabBody(share);
            _tabBodyHost.Child = body;
            FadeIn(body);
        }
    }

    private void FilesTab(StackPanel body, WebShare share)
    {
        // A null result means there is no inspect data to draw for now, so the tab stops here.
        var inspect = InspectFor(share, body);
        if (inspect is null) return;
        var bar = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
        };
        // 操作在右，计数描述在左、吃剩余宽度；按钮旁边别放长描述，窗口一窄就摞叠。
        var refresh = Link("刷新", Tint("PrimaryText", 0.55), () =>
        {
            // Dropping the cached entry before the rebuild means the new body no longer finds the
            // old result.
            _inspects.Remove(share.Id);
            if (_tabBodyHost is not null) _tabBodyHost.Child = TabBody(share);
        }, leading: "\uE72C");
        DockPanel.SetDock(refresh, Dock.Right);
        bar.Children.Add(refresh);
        // The count skips directory entries, so a listing with 3 files and 2 folders reads "3
        // 个文件".
        bar.Children.Add(Text(
            $"{inspect.Files.Count(file => !file.Dir)} 个文件 · 文件由成员 Agent 维护，点文件可以让 Agent 发给你",
            12, Tint("PrimaryText", 0.45)));
        body.Children.Add(bar);
        // The file list is empty here, so the placeholder is shown instead of any group and the
        // truncation note is skipped.
        if (inspect.Files.Count == 0)
        {
            body.Children.Add(Centered("\uE8B7", "还没有文件",
                "在飞书里吩咐任一成员 Agent 把文件放进协作区，这里就能看到。"));
            return;
        }
        var now = _now();
        // Files come grouped into sections built from the share's groups, and each section becomes
        // its own bordered list with a header row.
        foreach (var section in SharedWorkspacePage.GroupInspectFiles(inspect.Files, share.Groups))
        {
            var panel = new StackPanel();
            panel.Children.Add(new Border
            {
                Child = Row(Icon("\uE8B7", 14, Token("SpBrand"),
                    new Thickness(0, 0, 8, 0)),
                    Text(section.Name, 13, Token("PrimaryText"),
                        FontWeights.SemiBold)),
                Background = Token("SidebarBackground"),
                Padding = new Thickness(12, 8, 12, 8),
                BorderBrush = Token("Divider"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            });
            for (var index = 0; index < section.Files.Count; index++)
            {
                var file = section.Files[index];
                var panel1 = new DockPanel();
                var detail = (file.Dir
                    ? "文件夹"
                    : SharedWorkspacePage.FormatBytes(file.Size)) + " · "
                        + SharedWorkspacePage.RelativeTime(file.Mtime, now);
                // In a DockPanel the last child fills the space that is left. The right-docked
                // detail and the left-docked icon must be added before the path text so that the
                // path takes the middle.
                var text = Text(detail, 12, Tint("PrimaryText", 0.45), null, null, false);
                text.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(text, Dock.Right);
                panel1.Children.Add(text);
                var icon = Icon(file.Dir ? "\uE8B7" : "\uE8A5", 14,
                    file.Dir ? Token("SpBrand") : Tint("PrimaryText", 0.45),
                    new Thickness(0, 0, 10, 0));
                DockPanel.SetDock(icon, Dock.Left);
                panel1.Children.Add(icon);
                // Leading slashes are stripped for display, so "/docs/a.txt" shows as
                // "docs/a.txt". A bare "/" ends up empty and is labelled as the root.
                var path = file.Path.TrimStart('/');
                var textBlock = Text(path.Length > 0 ? path : "根目录", 13, Token("PrimaryText"), null, null, false);
                textBlock.ToolTip = path;
                panel1.Children.Add(textBlock);
                var item = new Border
                {
                    Child = panel1,
                    Padding = new Thickness(12, 8, 12, 8),
                    BorderBrush = Token("Divider"),
                    BorderThickness = new Thickness(0, 0, 0, index == section.Files.Count - 1 ? 0 : 1),
                    Background = Brushes.Transparent,
                };
                item.MouseEnter += (_, _) => item.Background = Token("SidebarHover");
                item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
                // Only files are clickable. Folders keep the hover highlight but get no tooltip
                // and no action.
                if (!file.Dir)
                {
                    // The lambda captures this row's file, so each click opens the card for its
                    // own entry.
                    var captured = file;
                    item.ToolTip = "点开：让 Agent 发给你，或复制路径";
                    Clickable(item, () => OpenFileCard(share, captured));
                }
                panel.Children.Add(item);
            }
            // Clipping keeps the header and row backgrounds inside the box bounds.
            var list = Box(panel, new Thickness(0), 12, null, Token("Divider"), 1);
            list.ClipToBounds = true;
            list.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(list);
        }
        // The server's truncation flag adds a note under the lists. The limit wording is fixed
        // text, not read from the response.
        if (inspect.Truncated)
        {
            body.Children.Add(Text("文件较多，只列出前 200 条",
                12, Tint("PrimaryText", 0.5), margin: new Thickness(0, 4, 0, 0)));
        }
    }

    private void ActivityTab(StackPanel body, WebShare share)
    {
        var inspect = InspectFor(share, body);
        if (inspect is null) return;
        var invites = HistoryFor(share);
        // Events are merged from the inspect's recent file changes and the share's invite history.
        // Names are resolved through NameFor, with the current user's username passed in.
        var events = ActivityEvents(
            share, inspect.Recent, invites, NameFor, _me?.Username);
        if (events.Count == 0)
        {
            body.Children.Add(Centered("\uE823", "最近没有动静",
                "有人进出空间、成员 Agent 往协作区放文件或改文件，都会出现在这里。"));
            return;
        }
        var now = _now();
        for (var index = 0; index < events.Count; index++)
        {
            var captured = events[index];
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var track = new Grid();
            // The connecting line is drawn for every event except the last, so the timeline ends
            // at the final dot.
            if (index < events.Count - 1)
            {
                track.Children.Add(new Border
                {
                    Width = 1, Background = Token("Divider"),
                    Margin = new Thickness(0, 14, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
            // The dot colour depends on Kind: "file" and "people" have their own colours, and any
            // other kind uses the brand colour.
            var dotColor = captured.Kind switch
            {
                "file" => Tint("PrimaryText", 0.25),
                "people" => AmberText,
                _ => Token("SpBrand"),
            };
            track.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, Fill = dotColor,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 0, 0),
            });
            row.Children.Add(track);
            var panel = new StackPanel { Margin = new Thickness(8, 0, 0, 18) };
            panel.Children.Add(Text(captured.Text, 13, Token("PrimaryText")));
            panel.Children.Add(Text(SharedWorkspacePage.RelativeTime(captured.At, now),
                12, Tint("PrimaryText", 0.45), margin: new Thickness(0, 2, 0, 0)));
            Grid.SetColumn(panel, 1);
            row.Children.Add(panel);
            body.Children.Add(row);
        }
    }

    private void PermissionsTab(StackPanel body, WebShare share)
    {
        var node = NodeOf(share);
        // When the first item of NodeOf is true, only the one-line in-box drive note is shown and
        // none of the role or matrix content.
        if (node.Item1)
        {
            body.Children.Add(Text("盒内盘：成员可读写，旁观只读，文件不出盒子。",
                14, Token("SecondaryText")));
            return;
        }
        body.Children.Add(Text(
            "空间里有三种角色：总负责人、成员、旁观；分了小组时，每组还能设一位组长。"
                + "点成员卡就能改角色，小组在「空间设置」里分。",
            13, Tint("PrimaryText", 0.55),
            margin: new Thickness(0, 0, 0, 14)));
        body.Children.Add(RoleLinesView(share));
        // 「详细权限」只留左侧一个文字入口，点一下展开、再点收起。
        var link = Link(
            _matrixOpen ? "收起详细权限" : "详细权限",
            Token("SpBrand"),
            () => {}, 13, trailing: _matrixOpen ? "\uE70E" : "\uE70D");
        link.HorizontalAlignment = HorizontalAlignment.Left;
        link.Margin = new Thickness(0, 16, 0, 10);
        // The link is built with an empty action, and its real work is in this Click handler. The
        // handler flips _matrixOpen and rebuilds the body, so the label and arrow are recreated
        // for the new state.
        link.Click += (_, _) =>
        {
            _matrixOpen = !_matrixOpen;
            if (_tabBodyHost is not null) _tabBodyHost.Child = TabBody(share);
        };
        body.Children.Add(link);
        if (_matrixOpen)
        {
            body.Children.Add(PermissionMatrix(share.Extras));
        }
        else if (share.Extras.Count > 0)
        {
            body.Children.Add(Text(
                $"另有 {share.Extras.Count} 条特殊权限，展开详细权限能看到",
                12, Tint("PrimaryText", 0.5)));
        }
    }

    private UIElement RoleLinesView(WebShare share)
    {
        var grid = new Wpf.Primitives.UniformGrid { Columns = 2 };
        var page = DataOrEmpty;
        // The lookup keys must match every first item in RoleLines, because the indexer below
        // throws for a missing key. Members exclude the leader, so the leader is listed only once.
        // With no groups, the group-leader line says so instead of being empty.
        var descriptions = new Dictionary<string, string>
        {
            ["总负责人"] = RoleName(share.Leader is null
                ? Array.Empty<string>() : new[] { share.Leader }),
            ["成员"] = RoleName(share.Members.Where(member => member != share.Leader)),
            ["旁观"] = RoleName(share.Oneway.Select(entry => entry.Agent)),
            ["组长"] = share.Groups.Count == 0 ? "还没分小组"
                : RoleName(share.Groups.Where(group => group.Leader is not null)
                    .Select(group => group.Leader!)),
        };
        string RoleName(IEnumerable<string> logins) => string.Join("、", logins
            .Select(login => NameFor(login)));
        var index = 0;
        foreach (var line in SharedWorkspacePage.RoleLines)
        {
            var role = new StackPanel();
            role.Children.Add(Text(line.Item1, 14, Token("PrimaryText"), FontWeights.SemiBold));
            var meaning = Text(line.Item2, 13, Tint("PrimaryText", 0.6),
                margin: new Thickness(0, 4, 0, 0));
            meaning.LineHeight = 20;
            role.Children.Add(meaning);
            role.Children.Add(Text(descriptions[line.Item1], 12, Tint("PrimaryText", 0.45),
                margin: new Thickness(0, 6, 0, 0)));
            var card = Box(role, new Thickness(14, 12, 14, 12), 12,
                Tint("PrimaryText", 0.035), null, 1);
            // Cards alternate between the two columns. Even-index cards get 5 on the right and
            // odd-index cards get 5 on the left, which leaves a gap of 10 between them.
            card.Margin = new Thickness(index % 2 == 0 ? 0 : 5, 0, index % 2 == 0 ? 5 : 0, 10);
            grid.Children.Add(card);
            index++;
        }
        return grid;
    }

    // 详细权限矩阵。
    private Border PermissionMatrix(IReadOnlyList<WebShareExtra> extras)
    {
        var panel = new StackPanel();
        var grid = new Grid();
        // There are five relative column widths, so the two 1.6 columns each get 1.6 of the 6.45
        // parts.
        var widths = new[] { 1.0, 1.25, 1.0, 1.6, 1.6 };
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(width, GridUnitType.Star) });
        var rows = new List<IReadOnlyList<string>>
        {
            SharedWorkspacePage.MatrixHeader,
        };
        rows.AddRange(SharedWorkspacePage.MatrixRows);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A band spanning all columns is added before the row's cells, so it draws behind them
            // and gives the row its background and top divider. Row 0 is the header, and only rows
            // from index 2 on get a top line.
            var band = new Border
            {
                Background = rowIndex == 0
                    ? Token("SidebarBackground") : Brushes.Transparent,
                BorderBrush = Token("Divider"),
                BorderThickness = new Thickness(0, rowIndex > 1 ? 1 : 0, 0, 0),
            };
            Grid.SetRow(band, rowIndex);
            Grid.SetColumnSpan(band, widths.Length);
            grid.Children.Add(band);
            for (var column = 0; column < rows[rowIndex].Count; column++)
            {
                var value = rows[rowIndex][column];
                // Text colour follows the cell. Header cells are dimmed, first-column labels use
                // the full text colour, and values starting with "看不到" are faint while those
                // starting with "只能看" are secondary.
                var color = rowIndex == 0
                    ? Tint("PrimaryText", 0.6)
                    : column == 0 ? Token("PrimaryText")
                    : value.StartsWith("看不到", StringComparison.Ordinal)
                        ? Tint("PrimaryText", 0.35)
                        : value.StartsWith("只能看", StringComparison.Ordinal)
                            ? Token("SecondaryText") : Token("PrimaryText");
                var cell = Text(value, 13, color,
                    rowIndex == 0 || column == 0 ? FontWeights.SemiBold : null,
                    new Thickness(12, 9, 12, 9));
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }
        panel.Children.Add(grid);
        // Special permission lines are added only when the list is non-null and not empty. Each
        // line is formatted by ExtraLine with names resolved through NameFor.
        if (extras is { Count: > 0 })
        {
            var extrasPanel = new StackPanel();
            extrasPanel.Children.Add(Text("特殊权限", 12,
                Tint("PrimaryText", 0.55), FontWeights.SemiBold,
                new Thickness(0, 0, 0, 4)));
            foreach (var extra in extras)
            {
                var extraText = Text(SharedWorkspacePage.ExtraLine(extra, NameFor), 13,
                    Token("PrimaryText"));
                extraText.LineHeight = 22;
                extrasPanel.Children.Add(extraText);
            }
            panel.Children.Add(new Border
            {
                Child = extrasPanel,
                BorderBrush = Token("Divider"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
            });
        }
        // The closing note is always added, whether or not there are special permissions.
        panel.Children.Add(new Border
        {
            Child = Text("总负责人和组长只能看、改成员放在空间里的文件；"
                + "每个 Agent 的记忆和私人设置谁都看不到。",
                12, Tint("PrimaryText", 0.5)),
            BorderBrush = Token("Divider"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Token("SidebarBackground"),
            Padding = new Thickness(12, 8, 12, 8),
        });
        var box = Box(panel, new Thickness(0), 12, null, Token("Divider"), 1);
        box.ClipToBounds = true;
        return box;
    }
}
