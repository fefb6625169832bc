/*
 * Builds the collapsible section of the shared-space panel for groups and special permissions, and
 * rebuilds all of it from scratch on each call. Each click, pick or key press changes either the
 * editor model or one of the panel's fields (_advancedOpen, _groupName, _groupNameError,
 * _extraEditorAgent, _extraGroup, _extraMode). It then calls RefreshEditor, or RefreshAdvanced for
 * the expand toggle, to redraw. Because the controls are thrown away on every rebuild, all state
 * that must persist lives in those fields and is read back when the next rebuild seeds the new
 * controls.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EllaRa.Core.App;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel
{
    // MARK: Advanced block

    void RefreshAdvanced()
    {
        // The null-forgiving operator only silences the compiler, so _editor must be set before
        // this runs; a null here fails on the next line's call.
        var editor = _editor!;
        // Clearing first makes each call a full rebuild, so the controls from the last pass never
        // hold state that later code relies on.
        _advancedHost.Children.Clear();
        // When the editor says the section does not apply for this host, the host is left empty
        // and no divider is drawn.
        if (!editor.ShowsAdvanced(HostIsBox)) return;
        _advancedHost.Children.Add(Rule(new Thickness(0, 12, 0, 16)));

        // Stretch content plus the custom template lets the DockPanel row span the full width,
        // which puts the chevron at the far right.
        var toggle = new Button
        {
            Style = (Style)FindResource("SpLink"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        toggle.Template = LeftAlignedLink();
        var row = new DockPanel();
        var chevron = Icon(_advancedOpen ? "\uE70E" : "\uE70D",
            12, Tint("PrimaryText", 0.45));
        // The chevron is docked and added before the text, so the text, as the last child, fills
        // the space that remains.
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        // With at least one group the label shows the group count; with none it shows a hint that
        // groups are optional.
        row.Children.Add(Text(editor.Groups.Count > 0
            ? $"小组和特殊权限 · 已分 {editor.Groups.Count} 组"
            : "小组和特殊权限（人多时按小组分文件夹，可不设）",
            14, Token("PrimaryText"), FontWeights.Medium));
        toggle.Content = row;
        // The toggle flips only the local flag and redraws only this section, because the editor
        // model is unchanged.
        toggle.Click += (_, _) => { _advancedOpen = !_advancedOpen; RefreshAdvanced(); };
        _advancedHost.Children.Add(toggle);

        // When collapsed, only the divider and the toggle row are shown.
        if (!_advancedOpen) return;
        var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(Text("划分小组", 14, Token("PrimaryText"), FontWeights.Medium));
        panel.Children.Add(Text("成员较多时可按小组划分文件夹；总负责人不参与小组。", 12,
            Tint("PrimaryText", 0.55), null, new Thickness(0, 4, 0, 0)));

        var addRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var addGroup = new Button
        {
            Style = (Style)FindResource("SpOutline"),
            Padding = new Thickness(12, 8, 12, 8),
            BorderBrush = Tint("SpBrand", 0.3),
            Margin = new Thickness(8, 0, 0, 0),
            Content = Text("添加小组", 14, Token("SpBrand"), null, null, false),
        };
        addGroup.Click += (_, _) => AddGroupFromInput();
        DockPanel.SetDock(addGroup, Dock.Right);
        addRow.Children.Add(addGroup);
        // The box is new on each rebuild, so it is seeded from _groupName to keep typed text;
        // MaxLength caps input at 20 characters.
        _groupNameBox = new TextBox { Text = _groupName, MaxLength = 20 };
        _groupNameBox.TextChanged += (_, _) => { _groupName = _groupNameBox.Text; };
        // Return does the same as the add button, so both paths go through AddGroupFromInput.
        _groupNameBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) AddGroupFromInput(); };
        addRow.Children.Add(Field(_groupNameBox, "小组名称，例如 内容组", false, 38, false));
        panel.Children.Add(addRow);
        // The error from the last AddGroup attempt stays visible until a later attempt succeeds
        // and clears it.
        if (_groupNameError is { } error)
            panel.Children.Add(Text(error, 12, Token("Danger"), null, new Thickness(0, 4, 0, 0)));

        var grids = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var group in editor.Groups.ToList()) // copy, since remove/reassign mutate
        {
            var head = new DockPanel();
            // Removing a group calls RefreshEditor rather than RefreshAdvanced, since other parts
            // of the panel may depend on the group list.
            var remove = Link("删除小组", Token("Danger"), () => { editor.RemoveGroup(group.Name); RefreshEditor(); }, 12, null, null, true);
            DockPanel.SetDock(remove, Dock.Right);
            head.Children.Add(remove);
            head.Children.Add(Text(group.Name, 14, Token("PrimaryText"), FontWeights.Medium));
            var card = new StackPanel();
            card.Children.Add(head);
            var members = Wrap();
            members.Margin = new Thickness(0, 8, 0, 0);
            if (group.Members.Count == 0)
                members.Children.Add(Text("尚未添加成员", 12, Tint("PrimaryText", 0.45)));
            foreach (var member in group.Members)
            {
                // Each lambda captures its own group and member, because C# gives a foreach
                // variable a fresh binding on each pass.
                var remove2 = Link("", Token("SpBrand"), () => { editor.RemoveGroupMember(group.Name, member); RefreshEditor(); });
                remove2.Content = Icon("\uE711", 9, Token("SpBrand"));
                remove2.Margin = new Thickness(4, 0, 0, 0);
                var chip = Box(Row(Text(NameFor(member), 12, Token("PrimaryText"), null, null, false), remove2),
                    new Thickness(8, 4, 8, 4), 4, Tint("SpBrand", 0.05), edge: Token("Divider"));
                Gap(members, chip, 8);
            }
            card.Children.Add(members);
            var controls = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
            // The picker lists only ids the editor reports as available for this group, and starts
            // with no selection. An empty id is ignored, so nothing is added unless a real member
            // is picked.
            var addPicker = Select(editor.AvailableForGroup(group.Name)
                .Select(n => (n, NameFor(n))).ToList(), "", id =>
                { if (id.Length > 0) { editor.AddGroupMember(group.Name, id); RefreshEditor(); } }, placeholder: "添加未分组成员");
            addPicker.Margin = new Thickness(0, 0, 4, 0);
            controls.Children.Add(addPicker);
            // Leader choices are limited to the group's current members, and the picker shows the
            // stored leader, or nothing when none is set. Unlike the add picker, the chosen id
            // goes to SetGroupLeader without a check.
            var leaderPicker = Select(group.Members
                .Select(n => (n, NameFor(n))).ToList(), group.Leader ?? "", id =>
                { editor.SetGroupLeader(group.Name, id); RefreshEditor(); }, placeholder: "不设组长");
            leaderPicker.Margin = new Thickness(4, 0, 0, 0);
            controls.Children.Add(leaderPicker);
            card.Children.Add(controls);
            var borderGroup = Box(card, new Thickness(12), 12, Tint("PrimaryText", 0.035), edge: Token("Divider"));
            borderGroup.Margin = new Thickness(0, 0, 0, 12);
            grids.Children.Add(borderGroup);
        }
        panel.Children.Add(grids);

        // Special permissions appear only once at least one group exists, since an extra grant
        // always names a target group.
        if (editor.Groups.Count > 0)
        {
            panel.Children.Add(Rule(new Thickness(0, 8, 0, 16)));
            panel.Children.Add(Text("特殊权限", 14, Token("PrimaryText"), FontWeights.Medium));
            panel.Children.Add(Text("可额外允许成员或旁观查看其他小组文件；不会收回原有权限。",
                12, Tint("PrimaryText", 0.55), null, new Thickness(0, 4, 0, 0)));
            var shelf = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The overall leader (editor.Leader) is skipped, and the other participants keep the
            // order of OrderedParticipants.
            foreach (var agent in editor.OrderedParticipants.Where(a => a != editor.Leader))
            {
                var holder = new StackPanel();
                var holderRow = new DockPanel();
                var choices = editor.ExtraChoices(agent);
                // The add button appears only when the editor has choices for this agent. Clicking
                // it opens the composer for that agent and clears any earlier group pick, but
                // keeps the last access mode.
                if (choices.Count > 0)
                {
                    var add = new Button
                    {
                        Style = (Style)FindResource("SpOutline"),
                        Padding = new Thickness(8, 4, 8, 4),
                        BorderBrush = Tint("SpBrand", 0.3),
                        Content = Label("\uE70F", "特殊权限", Token("SpBrand"), 12, 11),
                    };
                    add.Click += (_, _) => { _extraEditorAgent = agent; _extraGroup = null; RefreshEditor(); };
                    DockPanel.SetDock(add, Dock.Right);
                    holderRow.Children.Add(add);
                }
                holderRow.Children.Add(Text(NameFor(agent), 14, Token("PrimaryText")));
                holder.Children.Add(holderRow);
                // Chips list this agent's existing grants. A Mode of "rw" shows the read-write
                // label; any other value shows the read-only label.
                var existing = editor.Extras.Where(e => e.Agent == agent).ToList();
                if (existing.Count > 0)
                {
                    var chips = Wrap();
                    chips.Margin = new Thickness(0, 8, 0, 0);
                    foreach (var extra in existing)
                    {
                        var remove = Link("", Token("SpBrand"), () => { editor.RemoveExtra(agent, extra.Group); RefreshEditor(); });
                        remove.Content = Icon("\uE711", 9, Token("SpBrand"));
                        remove.Margin = new Thickness(4, 0, 0, 0);
                        var chip = Box(Row(
                            Text($"{extra.Group}：{(extra.Mode == "rw" ? "可看可改" : "可看")}", 12, Token("PrimaryText"), null, null, false),
                            remove), new Thickness(8, 2, 8, 2), 4, Tint("SpBrand", 0.05), edge: Token("Divider"));
                        Gap(chips, chip, 8);
                    }
                    holder.Children.Add(chips);
                }
                var holderBox = Box(holder, new Thickness(12), 10, Tint("PrimaryText", 0.035), edge: Token("Divider"));
                holderBox.Margin = new Thickness(0, 0, 0, 8);
                shelf.Children.Add(holderBox);
            }
            panel.Children.Add(shelf);
            // The composer is drawn only inside the groups branch. If every group is removed, it
            // disappears even though _extraEditorAgent stays set.
            if (_extraEditorAgent is { } extraAgent)
            {
                var composer = new StackPanel();
                var composerHead = new DockPanel();
                var close = CloseX(() => { _extraEditorAgent = null; RefreshEditor(); });
                close.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(close, Dock.Right);
                composerHead.Children.Add(close);
                composerHead.Children.Add(Text($"为{NameFor(extraAgent)} 添加特殊权限",
                    14, Token("PrimaryText"), FontWeights.Medium));
                composer.Children.Add(composerHead);
                var bottom = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                var groupBox = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                groupBox.Children.Add(Text("目标小组", 12, Tint("PrimaryText", 0.6)));
                // Each option label adds the group's leader name, or a no-leader note. Picking an
                // empty id stores null, which disables the add button.
                var picker = Select(editor.ExtraTargetGroups(extraAgent)
                    .Select(g => (g.Name, $"{g.Name}（{(g.Leader is { } l ? NameFor(l) : "无组长")}）")).ToList(),
                    _extraGroup, id => { _extraGroup = id.Length > 0 ? id : null; RefreshEditor(); },
                    width: 180);
                picker.Margin = new Thickness(0, 4, 0, 0);
                groupBox.Children.Add(picker);
                bottom.Children.Add(groupBox);
                // A shared GroupName makes the two radios exclusive. IsChecked is seeded from
                // _extraMode so the choice survives rebuilds; a value other than "r" or "rw"
                // leaves both unchecked.
                const string tierGroup = "extra-mode";
                var viewer = new RadioButton
                {
                    Style = (Style)FindResource("SpRadio"),
                    GroupName = tierGroup,
                    Content = "可看",
                    IsChecked = _extraMode == "r",
                    Margin = new Thickness(0, 22, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var editorTier = new RadioButton
                {
                    Style = (Style)FindResource("SpRadio"),
                    GroupName = tierGroup,
                    Content = "可看可改",
                    IsChecked = _extraMode == "rw",
                    Margin = new Thickness(0, 22, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The handlers are attached after the initializers set IsChecked, so seeding the
                // initial state does not fire them.
                viewer.Checked += (_, _) => _extraMode = "r";
                editorTier.Checked += (_, _) => _extraMode = "rw";
                bottom.Children.Add(viewer);
                bottom.Children.Add(editorTier);
                var add = Primary("添加", () =>
                {
                    // With _extraGroup set to "Design", AddExtra(agent, "Design", mode) runs,
                    // error stays null, and the composer closes. With null, nothing is added and
                    // the composer stays open.
                    var error = _extraGroup is null ? "请选择小组" : null; if (_extraGroup is { } g) editor.AddExtra(extraAgent, g, _extraMode);
                    if (error is null) { _extraEditorAgent = null; _extraGroup = null; }
                    RefreshEditor();
                }, null, !string.IsNullOrEmpty(_extraGroup), new Thickness(12, 6, 12, 6));
                add.FontWeight = FontWeights.Normal;
                add.Margin = new Thickness(0, 18, 0, 0);
                bottom.Children.Add(add);
                composer.Children.Add(bottom);
                var composerBox = Box(composer, new Thickness(12), 12,
                    Tint("SpBrand", 0.05), Tint("SpBrand", 0.2), 1);
                composerBox.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(composerBox);
            }
        }
        _advancedHost.Children.Add(panel);
    }

    /// <summary>
    /// Replaces the button's chrome with a transparent Border. A transparent background, unlike a
    /// null one, still takes hits, so the whole row is clickable.
    /// </summary>
    ControlTemplate LeftAlignedLink()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        border.AppendChild(content);
        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// AddGroup returns an error message, or null on success. Only on success is the typed name
    /// cleared, and the panel is redrawn in either case.
    /// </summary>
    void AddGroupFromInput()
    {
        // Without an editor there is nothing to add to, so the call returns without redrawing.
        if (_editor is not { } editor) return;
        _groupNameError = editor.AddGroup(_groupName);
        if (_groupNameError is null) _groupName = "";
        RefreshEditor();
        // The field is read after RefreshEditor, so focus goes to whichever box that field holds
        // after the rebuild, keeping the cursor in the input for the next name.
        _groupNameBox?.Focus();
    }
}
