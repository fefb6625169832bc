/*
 * Builds the create/edit layer of the shared-spaces panel: the step indicator and footer buttons,
 * the role help text, the agent picker and the list of chosen members. Each Refresh method clears
 * its host container and rebuilds its children from the current `_editor` state, so nothing is
 * data-bound. Click and select handlers change `_editor` first and then call `RefreshEditor` to
 * redraw. `_saving` disables the footer and back buttons, and `HostIsBox` switches the help text,
 * the member count and the role choices to the box-local model.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel
{
    /// <summary>
    /// Rebuilds the title, the two-step indicator (create mode only) and the footer from
    /// `_editor.Step` and `_saving`, so it must run again after either one changes. It dereferences
    /// `_editor` with `!`, so callers may only invoke it while an editor is open.
    /// </summary>
    private void RefreshEditorChrome()
    {
        var editor = _editor!;
        _editorTitle.Text = editor.IsCreate ? "新建协作空间" : "空间设置";
        _editorSteps.Children.Clear();
        _editorSteps.Visibility = editor.IsCreate ? Visibility.Visible : Visibility.Collapsed;
        if (editor.IsCreate)
        {
            var labels = new[] { "基本信息", "选人定角色" };
            // Worked example at Step 2: step 1 is done and shows a check icon; the connector
            // before step 2 is brand-coloured because step 2 is active; step 2 is active and shows
            // its number on the brand colour.
            for (var step = 1; step <= 2; step++)
            {
                var active = step == editor.Step;
                var done = step < editor.Step;
                // A connector is drawn only in front of the second and later dots, so there is one
                // line between the two dots.
                if (step > 1)
                    _editorSteps.Children.Add(new Border
                    {
                        Width = 28,
                        Height = 1.5,
                        Margin = new Thickness(10, 0, 10, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = done || active ? Token("SpBrand") : Token("Divider")
                    });
                var dot = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    Background = active || done ? Token("SpBrand") : Tint("PrimaryText", 0.08),
                    Child = done
                        ? Icon("\uE73E", 10, Token("SpOnBrand"))
                        : Text(step.ToString(System.Globalization.CultureInfo.InvariantCulture), 11,
                            active ? Token("SpOnBrand") : Tint("PrimaryText", 0.5), FontWeights.SemiBold)
                };
                ((FrameworkElement)dot.Child).HorizontalAlignment = HorizontalAlignment.Center;
                _editorSteps.Children.Add(dot);
                _editorSteps.Children.Add(Text(labels[step - 1], 13,
                    active ? Token("PrimaryText") : Tint("PrimaryText", 0.5), active ? FontWeights.SemiBold : null,
                    new Thickness(8, 0, 0, 0)));
            }
        }

        // The footer is a DockPanel whose last child fills the remaining space; the button panel
        // is docked right and something else always goes last.
        _footer.Children.Clear();
        var dock = new DockPanel();
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(right, Dock.Right);
        // Cancel stays clickable except while a save is in flight.
        var cancel = Outline(null, "取消", CloseEditorLayer, !_saving);
        cancel.Padding = new Thickness(16, 8, 16, 8);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(cancel);
        // Step 1 of create shows "next" instead of save; edit mode and step 2 fall through to the
        // save button.
        if (editor.IsCreate && editor.Step == 1)
        {
            // The trimmed name length only enables the button, for 1 to 40 characters: "  ab "
            // gives 2 and is enabled, while all-whitespace gives 0 and is disabled. On click,
            // `ValidateStepOne` still decides, and the step advances only when it returns null.
            var nameLength = editor.DisplayName.Trim().Length;
            var next = Primary("下一步", () =>
            {
                var problem = editor.ValidateStepOne();
                if (problem != null) ShowNotice(false, problem);
                else { editor.Step = 2; RefreshEditor(); }
            }, null, nameLength is >= 1 and <= 40);
            next.FontWeight = FontWeights.Normal;
            right.Children.Add(next);
        }
        else
        {
            // `SaveAsync` is started without awaiting. The "saving" label and the disabled state
            // appear only when this method runs again after `_saving` changes.
            var save = Primary(_saving ? "保存中…" : editor.IsCreate ? "确认创建" : "保存修改", () => _ = SaveAsync(),
                null, !_saving);
            save.FontWeight = FontWeights.Normal;
            right.Children.Add(save);
        }

        dock.Children.Add(right);
        // The back button appears only on create step 2. It fills the remaining dock space, so
        // `HorizontalAlignment.Left` keeps it at the left edge.
        if (editor.IsCreate && editor.Step > 1)
        {
            var previous = Outline(null, "上一步", () => { editor.Step = 1; RefreshEditor(); }, !_saving);
            previous.Padding = new Thickness(16, 8, 16, 8);
            previous.HorizontalAlignment = HorizontalAlignment.Left;
            dock.Children.Add(previous);
        }
        else
        {
            // An empty Border takes the fill slot so that the right-docked button panel is not the
            // last child, which would otherwise be stretched across the footer.
            dock.Children.Add(new Border());
        }

        _footer.Children.Add(dock);
    }

    /// <summary>
    /// A box host gets a single explanatory line and returns early. Otherwise a summary and a
    /// toggle link are shown, with the permission matrix only while `_roleHelpOpen` is set. Both
    /// links re-enter this method, which clears the host first, so nothing is duplicated.
    /// </summary>
    private void RefreshRoleHelp()
    {
        _roleHelpHost.Children.Clear();
        if (HostIsBox)
        {
            _roleHelpHost.Children.Add(Text(
                "盒内协作盘：文件保存在盒子本地、不经过中心，数据不出盒子；成员可读写，旁观只读。", 12,
                Tint("PrimaryText", 0.55), null, new Thickness(0, 4, 0, 0), true));
            return;
        }

        var summary = Text(
            "总负责人：分工、验收，所有成员的文件都能看能改 · 成员：公共文件能看能改，成员之间看不到彼此的文件 · 旁观：只看不改",
            12, Tint("PrimaryText", 0.55), null, null, true);
        summary.LineHeight = 20;
        _roleHelpHost.Children.Add(summary);
        var detail = Link("详细权限", Token("SpBrand"), () =>
        {
            _roleHelpOpen = !_roleHelpOpen;
            RefreshRoleHelp();
        }, 12, "\uE946");
        detail.HorizontalAlignment = HorizontalAlignment.Left;
        detail.Margin = new Thickness(0, 4, 0, 0);
        _roleHelpHost.Children.Add(detail);
        if (_roleHelpOpen)
        {
            var close = Link("收起", Tint("PrimaryText", 0.55), () => { _roleHelpOpen = false; RefreshRoleHelp(); }, 14, "\uE711");
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 12, 0, 8);
            _roleHelpHost.Children.Add(close);
            _roleHelpHost.Children.Add(PermissionMatrix(null));
        }
    }

    /// <summary>
    /// Returns silently without an editor. The empty-result message differs only when `_role` is
    /// "user" and the trimmed `AddQuery` is non-empty.
    /// </summary>
    private void RefreshPicker()
    {
        if (_editor == null) return;
        var candidates = AvailableAgents();
        if (candidates.Count == 0)
        {
            _pickerHost.Padding = new Thickness(8);
            _pickerHost.Child = Text(_role == "user" && _editor.AddQuery.Trim().Length > 0
                    ? "你自己的 Agent 里没有匹配的；搜同事的 Agent 请用「挑同事的 Agent」"
                    : "没有匹配的 Agent", 14, Tint("PrimaryText", 0.45), null, new Thickness(8), true);
            return;
        }

        _pickerHost.Padding = new Thickness(8, 8, 0, 0);
        var grid = new UniformGrid { Columns = 2 };
        foreach (var candidate in candidates)
        {
            var row = new DockPanel();
            row.Children.Add(Icon("\uE710", 12, Tint("SpBrand", 0.6), new Thickness(0, 0, 8, 0)));
            // `Children[0]` is the icon just added, docked left.
            DockPanel.SetDock(row.Children[0], Dock.Left);
            // The box tag is added before the name so that the name stays the last child and fills
            // the rest of the row.
            if (IsAggregate && candidate.IsBox)
            {
                var box = Text("· 盒子", 12, Tint("PrimaryText", 0.45), null, null);
                box.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(box, Dock.Right);
                row.Children.Add(box);
            }

            row.Children.Add(Text(NameFor(candidate.AgentId), 14, Token("PrimaryText"), null, null));
            var button = new Button
            {
                Style = (Style)FindResource("SpOutline"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 8),
                Content = row
            };
            button.Template = LeftAlignedOutline();
            // The per-candidate copy is what the click handler captures.
            var picked = candidate;
            button.Click += (_, _) =>
            {
                // Only box candidates that carry a `NodeId` go through `AddBoxMember`; every other
                // candidate, including a box without a node, is added as a plain participant.
                if (picked.IsBox && picked.NodeId is { } node)
                    _editor.AddBoxMember(node, picked.AgentId);
                else
                    _editor.AddParticipant(picked.AgentId);
                // Clears the search text before redrawing, so the picker is rebuilt for an empty
                // query.
                _addQueryBox.Text = "";
                RefreshEditor();
            };
            grid.Children.Add(button);
        }

        _pickerHost.Child = new ScrollViewer { Content = grid, MaxHeight = 256, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0) };
    }

    /// <summary>
    /// Builds a new template on each call. The Border is named "Chrome" so the hover setters can
    /// target it, its Padding is template-bound to the button's Padding, and the stretched
    /// ContentPresenter lets the DockPanel row span the full button width.
    /// </summary>
    private ControlTemplate LeftAlignedOutline()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Chrome");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        border.SetValue(Border.BackgroundProperty, Tint("PrimaryText", 0.035));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Tint("SpBrand", 0.4), "Chrome"));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Tint("SpBrand", 0.05), "Chrome"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// Lists participants first, then box members unless `HostIsBox`. Dereferences `_editor`.
    /// </summary>
    private void RefreshSelected()
    {
        var editor = _editor!;
        _selectedHost.Children.Clear();
        var participants = editor.OrderedParticipants;
        // For a box host, box members are neither counted nor listed. Example: 3 participants and
        // 2 box members on another host give 5.
        var boxCount = HostIsBox ? participants.Count : participants.Count + editor.BoxMembers.Count;
        _selectedHost.Children.Add(Text($"已选成员（{boxCount}）", 12, Tint("PrimaryText", 0.5), null, new Thickness(0, 0, 0, 8), true));
        if (participants.Count == 0 && editor.BoxMembers.Count == 0)
        {
            _selectedHost.Children.Add(Text("尚未添加成员", 14, Tint("PrimaryText", 0.45), null, null, true));
            return;
        }

        foreach (var agentId in participants)
        {
            var row = new DockPanel();
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(right, Dock.Right);
            right.Children.Add(ParticipantRole(agentId));
            var locked = IsLocked(agentId);
            // The remove link is hidden only for a locked agent while editing as a collaborator.
            if (!editor.Collaborator || !locked)
            {
                var remove = Link("移出", Token("Danger"), () => { editor.RemoveParticipant(agentId); RefreshEditor(); }, 14);
                remove.Margin = new Thickness(8, 0, 0, 0);
                right.Children.Add(remove);
            }

            row.Children.Add(right);
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(Text(NameFor(agentId), 14, Token("PrimaryText"), null, null));
            // The owner and join line appears only for locked agents of an existing share, and
            // only when `OwnersLabel` returns non-empty text.
            if (locked && EditedShare is { } share)
            {
                var owners = SharedWorkspacePage.OwnersLabel(share, agentId);
                if (owners is { Length: > 0 })
                    left.Children.Add(Text($"{owners} · {JoinLine(share, agentId)}", 11, AmberText, null, null));
            }

            row.Children.Add(left);
            var rowBox = Box(row, new Thickness(12), 10, Tint("PrimaryText", 0.035), null, 1);
            rowBox.Margin = new Thickness(0, 0, 0, 8);
            _selectedHost.Children.Add(rowBox);
        }

        if (!HostIsBox)
            foreach (var box in editor.BoxMembers.ToList())
            {
                var row = new DockPanel();
                var right = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(right, Dock.Right);
                // Locked box agents get a text note instead of the controls.
                if (IsLocked(box.AgentId))
                {
                    right.Children.Add(Text("同事的盒子 Agent，这里改不了", 12, Tint("PrimaryText", 0.45), null, null));
                }
                else
                {
                    var target = box;
                    // Mode "r" shows as observer and any other mode shows as member; choosing
                    // observer writes "r", and anything else writes "rw".
                    right.Children.Add(Select(BoxRoleOptions, box.Mode == "r" ? "observer" : "member",
                        value =>
                        {
                            editor.SetBoxMemberMode(target, value == "observer" ? "r" : "rw");
                            RefreshEditor();
                        }, 112));
                    right.Children.Add(Text("盒子 · 拉取式同步", 12, Tint("PrimaryText", 0.4), null, new Thickness(8, 0, 0, 0), true));
                    var remove = Link("移出", Token("Danger"), () => { editor.RemoveBoxMember(target); RefreshEditor(); }, 14);
                    remove.Margin = new Thickness(8, 0, 0, 0);
                    right.Children.Add(remove);
                }

                row.Children.Add(right);
                row.Children.Add(Row(Text(NameFor(box.AgentId), 14, Token("PrimaryText"), null, null),
                    Badge(null, "盒子", Tint("SpBrand", 0.1), Token("SpBrand"))));
                var rowBox = Box(row, new Thickness(12), 10, Tint("PrimaryText", 0.035), null, 1);
                rowBox.Margin = new Thickness(0, 0, 0, 8);
                _selectedHost.Children.Add(rowBox);
            }
    }

    /// <summary>
    /// The checks run in order: a box host first, then the legacy-rw label, then collaborator
    /// limits, and finally the full role list. The first match wins.
    /// </summary>
    private UIElement ParticipantRole(string agentId)
    {
        var editor = _editor!;
        if (HostIsBox)
            return Select(BoxRoleOptions, editor.RoleOf(agentId) == "observer" ? "observer" : "member",
                value => { editor.SetRole(agentId, value); RefreshEditor(); }, 112);
        if (editor.RoleOf(agentId) == "legacy-rw")
            return Text("旁观（可改·旧配置）", 14, AmberText, null, null);
        if (editor.Collaborator)
        {
            // A member editing a co-owned space must not move its owners; locked agents
            // and leaders render as a read-only label.
            if (IsLocked(agentId) || editor.RoleValue(agentId) == "leader")
                return Text(RoleOptions.First(option => option.Item1 == editor.RoleValue(agentId)).Item2, 14,
                    Tint("PrimaryText", 0.55), null, null);
            // Collaborators who may change a role pick only from `BoxRoleOptions`, not the full
            // `RoleOptions`.
            return Select(BoxRoleOptions, editor.RoleValue(agentId), value =>
            {
                editor.SetRole(agentId, value);
                // Queues `RefreshEditor` on the dispatcher instead of calling it inline, so the
                // rebuild runs after this callback returns rather than clearing the host while the
                // Select that raised the change is still handling it.
                Dispatcher.BeginInvoke(RefreshEditor);
            }, 112);
        }

        // Owners get the full role list for every participant that is not legacy-rw.
        return Select(RoleOptions, editor.RoleValue(agentId), value =>
        {
            editor.SetRole(agentId, value);
            Dispatcher.BeginInvoke(RefreshEditor);
        }, 112);
    }
}
