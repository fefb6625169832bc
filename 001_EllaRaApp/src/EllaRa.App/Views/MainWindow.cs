/*
 * Builds the card that offers a pending shared-space invite and carries out the user's accept or
 * decline. It also exposes diagnostic probes that report, as JSON, which transcript rows match an
 * id or text and what the title bar and any open tooltips actually rendered on screen, found by
 * walking the visual tree. The invite code shares the `_inviteBusy`, `_inviteError` and
 * `_invitesSnoozed` fields with the rest of the window. `DecideInviteFromCardAsync` sets or clears
 * those flags and calls `UpdateSpaceInviteCard` before and after its request, and `InviteCardBody`
 * reads both flags when it builds the buttons and the error line. Settable delegates let the host
 * supply password, account and platform-URL behaviour, and `OpenPlatformPathAsync` falls back to
 * the public origin when resolving fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Platform.Windows;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace EllaRa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>The body of the invite card: who asks, which agent goes into
    /// which space, and the two decisions.</summary>
    UIElement InviteCardBody(SharedSpaceInvite invite, int more)
    {
        // Rows stack top to bottom: the header row, the invite sentence, the mode note, an
        // optional error line, then the action row.
        var body = new StackPanel();

        // Snoozing puts every pending invite aside, not only the one shown.
        var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var later = new Button
        {
            Style = (Style)FindResource("IconButton"),
            Tag = Geometry.Parse("M4,4 L12,12 M12,4 L4,12"),
            ToolTip = "稍后再说（头像菜单里还能找到）",
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(later, "稍后再说");
        // Only invites present in `_model.SpaceInvites` at click time are snoozed; an invite that
        // arrives afterwards is not in the set.
        later.Click += (_, _) =>
        {
            foreach (var pending in _model.SpaceInvites) _invitesSnoozed.Add(pending.Id);
            HideSpaceInviteCard();
        };
        // `DockPanel` docks children in the order they are added, so the close button takes the
        // right edge first, the avatar the left, and the heading, added last, fills what remains.
        DockPanel.SetDock(later, Dock.Right);
        topRow.Children.Add(later);
        // The avatar circle's fill is the `Warning` brush at 16% opacity, taken from `Tinted`.
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 0, 10, 0),
            Background = Tinted("Warning", 0.16),
            Child = new TextBlock
            {
                Text = "\uE715",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("Warning"),
            },
        };
        DockPanel.SetDock(avatar, Dock.Left);
        topRow.Children.Add(avatar);

        // Head and badge share a column so they centre against both lines, the
        // avatar included.
        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(Words("协作邀请", 14, "PrimaryText", FontWeights.SemiBold));
        // `more` counts the other pending invites; at zero the second heading line is left out.
        if (more > 0)
        {
            heading.Children.Add(Words($"还有 {more} 条等你确认", 12, "Warning"));
        }
        topRow.Children.Add(heading);
        body.Children.Add(topRow);

        var line = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
        };
        // A resource reference rather than a fetched value, so the text follows the `PrimaryText`
        // brush if the resource changes.
        line.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        // A blank inviter must read as "someone", not as an absent clause with
        // a dangling "用户".
        if (string.IsNullOrEmpty(invite.InvitedBy))
        {
            line.Inlines.Add(new Run("一位用户"));
        }
        else
        {
            line.Inlines.Add(new Run("用户 "));
            line.Inlines.Add(new Run(invite.InvitedBy) { FontWeight = FontWeights.SemiBold });
        }
        line.Inlines.Add(new Run(" 想把你的 Agent「"));
        // An empty agent name falls back to the agent id, the same rule the success notice uses.
        line.Inlines.Add(new Run(string.IsNullOrEmpty(invite.AgentName) ? invite.AgentId : invite.AgentName)
        {
            FontWeight = FontWeights.SemiBold,
        });
        line.Inlines.Add(new Run("」拉进协作空间「"));
        line.Inlines.Add(new Run(invite.SpaceName) { FontWeight = FontWeights.SemiBold });
        line.Inlines.Add(new Run("」"));
        body.Children.Add(line);

        // Only the exact mode string `rw` gets the member wording; every other value, null
        // included, gets the read-only wording.
        var how = invite.Mode == "rw" ? "进去是成员，能看能改共享文件。" : "进去是旁观，只能看，不能改。";
        var note = Words(how + "同意前它看不到这个空间，之后随时可以撤出。", 12, "SecondaryText");
        note.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(note);
        // Matches only a non-null, non-empty error, so a cleared or blank error adds no line.
        if (_inviteError is { Length: > 0 } failure)
        {
            var problem = Words("没办成：" + failure, 12, "Danger");
            problem.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(problem);
        }

        var actions = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        // While a decision is in flight, both decision buttons are disabled and the accept button
        // shows the busy label instead of its normal text.
        var accept = new Button
        {
            Style = (Style)FindResource("PrimaryPillButton"),
            Content = _inviteBusy ? "处理中…" : "同意",
            IsEnabled = !_inviteBusy,
            MinWidth = 72,
        };
        // Bordered and held apart from the consent, never a third filled button.
        var decline = new Button
        {
            Style = (Style)FindResource("OutlineButton"),
            Content = "拒绝",
            IsEnabled = !_inviteBusy,
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 64,
        };
        // The handlers do not await the returned task; the `_inviteBusy` guard at the top of the
        // method stops a second click from starting another request.
        accept.Click += (_, _) => DecideInviteFromCardAsync(invite, accept: true);
        decline.Click += (_, _) => DecideInviteFromCardAsync(invite, accept: false);
        actions.Children.Add(accept);
        actions.Children.Add(decline);
        // The destination, end-aligned as a footnote — distinguishable from
        // both decisions, so a reader can still get there without consenting.
        var open = new Button
        {
            Style = (Style)FindResource("QuietLink"),
            Content = more > 0 ? "全部看看" : "去看看",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Opens the shared spaces view with its invite list shown; it works whether or not the
        // user decides first.
        open.Click += (_, _) => OpenSharedSpaces(showInvites: true);
        DockPanel.SetDock(open, Dock.Right);
        actions.Children.Add(open);
        body.Children.Add(actions);
        return body;
    }

    /// <summary>Accepts or declines an invite from the card, through the space
    /// API where the server offers it; a failure stays on the card until the
    /// next try.</summary>
    async Task DecideInviteFromCardAsync(SharedSpaceInvite invite, bool accept)
    {
        // Re-entry guard: a click that lands while a request is running does nothing.
        if (_inviteBusy)
        {
            return;
        }
        // Setting busy and clearing the last error before the refresh makes the card show the busy
        // state and drop the old failure while the request runs.
        _inviteBusy = true;
        _inviteError = null;
        UpdateSpaceInviteCard();

        bool ok;
        string? failure = null;
        // Servers that offer the space API get the decision as a POST with an action of accept or
        // decline; the other path goes through the model's own call.
        if (_model.SupportsSpaceApi)
        {
            var decision = await _model.SpaceApiAsync(
                "POST",
                $"/api/user/shared-workspace-invites/{invite.Id}",
                body: new System.Text.Json.Nodes.JsonObject { ["action"] = accept ? "accept" : "decline" });
            ok = decision.Ok;
            // The message comes from the first of these that is present: the response body's
            // `error` string, then `decision.Error`, then the generic retry text. A body such as
            // {"error":"full"} therefore shows "full".
            failure = ok ? null : EllaRa.Core.Protocol.Json.String((decision.Data as System.Text.Json.Nodes.JsonObject)?["error"])
                ?? decision.Error
                ?? "稍后再试";
        }
        else
        {
            ok = await _model.DecideSpaceInviteAsync(invite.Id, accept);
            failure = ok ? null : "稍后再试";
        }

        // Busy is cleared before either branch so that the final refresh re-enables the buttons on
        // both success and failure.
        _inviteBusy = false;
        if (ok)
        {
            // Adding the decided invite's id to the snoozed set keeps the card from offering it
            // again.
            _invitesSnoozed.Add(invite.Id);
            _model.ShowSpaceNotice(
                accept ? $"「{(string.IsNullOrEmpty(invite.AgentName) ? invite.AgentId : invite.AgentName)}」已加入「{invite.SpaceName}」" : "已拒绝这条邀请");
            _model.OpenSharedSpacesRefresh();
        }
        else
        {
            // The failure stays on the card until the next attempt, which clears it at the start.
            _inviteError = failure;
        }
        UpdateSpaceInviteCard();
    }

    /// <summary>
    /// Small text factory. The weight defaults to normal, and the brush is bound by resource key so
    /// it tracks the resource.
    /// </summary>
    TextBlock Words(string text, double size, string brush, FontWeight? weight = null)
    {
        var words = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = weight ?? FontWeights.Normal };
        words.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return words;
    }

    /// <summary>
    /// Copies a solid brush's colour with a new alpha; 0.16 gives round(40.8) = 41 out of 255. A
    /// missing or non-solid resource yields transparent, and the new brush is frozen.
    /// </summary>
    Brush Tinted(string key, double alpha)
    {
        if (TryFindResource(key) is SolidColorBrush solid)
        {
            var origin = solid.Color;
            var overlay = new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), origin.R, origin.G, origin.B));
            overlay.Freeze();
            return overlay;
        }
        return System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>Finds the transcript rows matching an id or a text and reports
    /// where each sits and what it actually renders, optionally scrolling the
    /// last match into view first.</summary>
    public JsonObject ProbeTranscript(string? id, string? text, bool reveal)
    {
        // Keeps each matching row's index in `Rows`, because reveal and the report both need the
        // position, not just the item.
        var matches = new List<(int Index, MessageItem Item)>();
        for (var index = 0; index < _model.Rows.Count; index += 1)
        {
            if (_model.Rows[index] is MessageItem item && ProbeMatches(item, id, text))
            {
                matches.Add((index, item));
            }
        }

        // The counts always appear, even with no matches, so a caller can tell an empty transcript
        // from a failed match.
        var report = new JsonObject
        {
            ["at"] = DateTimeOffset.Now.ToString("o"),
            ["rowCount"] = _model.Rows.Count,
            ["matchCount"] = matches.Count,
        };

        // Reveal the last match only: unpin, bring the index into view,
        // relayout, then bring the realised container into view.
        if (reveal && matches.Count > 0 && Transcript is { } transcript)
        {
            _chasing = false;
            _sticky.Unpin();
            var target = matches[^1].Index;
            // With a virtualizing panel a far-off row may have no container yet. Bringing its
            // index into view and forcing layout lets `ContainerFromIndex` return it for the final
            // `BringIntoView`.
            if (FindDescendant<VirtualizingStackPanel>(transcript) is { } stack)
            {
                stack.BringIndexIntoViewPublic(target);
            }
            transcript.UpdateLayout();
            if (TranscriptList.ItemContainerGenerator.ContainerFromIndex(target) is FrameworkElement revealedContainer)
            {
                revealedContainer.BringIntoView();
                transcript.UpdateLayout();
            }
            // `revealedIndex` appears only when a reveal actually ran.
            report["revealedIndex"] = target;
        }

        var rows = new JsonArray();
        foreach (var (index, item) in matches)
        {
            rows.Add(ProbeRow(index, item));
        }
        report["rows"] = rows;
        return report;
    }

    /// <summary>
    /// A non-empty id wins and the text is then ignored; it matches any of the five ids. Message
    /// text matches case-sensitively and attachment names ignore case. With neither id nor text
    /// given, nothing matches.
    /// </summary>
    static bool ProbeMatches(MessageItem item, string? id, string? text)
    {
        if (!string.IsNullOrEmpty(id))
        {
            var source = item.Source;
            return id == item.Id || id == item.MessageId || id == source.Id
                || id == source.ServerId || id == source.IdempotencyKey;
        }
        return !string.IsNullOrEmpty(text) && (item.Text.Contains(text, StringComparison.Ordinal)
            || item.Attachments.Any(attachment => attachment.Name.Contains(text, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Describes the row's model data, with the text cut to its first 200 characters. Rendering
    /// facts are added only when the row has a visible container.
    /// </summary>
    JsonObject ProbeRow(int index, MessageItem item)
    {
        var source = item.Source;
        var attachments = new JsonArray();
        foreach (var attachment in item.Attachments)
        {
            attachments.Add(new JsonObject
            {
                ["name"] = attachment.Name,
                ["isImage"] = attachment.IsImage,
                ["showsImage"] = attachment.ShowsImage,
                ["showsCard"] = attachment.ShowsCard,
            });
        }

        var report = new JsonObject
        {
            ["index"] = index,
            ["rowId"] = item.Id,
            ["messageId"] = item.MessageId,
            ["serverId"] = source.ServerId,
            ["idempotencyKey"] = source.IdempotencyKey,
            ["role"] = item.Role.ToString(),
            ["kind"] = source.Kind,
            ["delivery"] = source.Delivery.ToString(),
            ["sendFailed"] = item.ShowsSendFailed,
            ["timestamp"] = item.Timestamp.ToString("o"),
            ["text"] = item.Text.Length > 200 ? item.Text[..200] : item.Text,
            ["attachments"] = attachments,
        };

        // A row with no realized container, or one that is not visible, is reported as not
        // realized and gets no rendered or geometry fields.
        if (TranscriptList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container
            || !container.IsVisible)
        {
            report["realized"] = false;
            return report;
        }

        // What the row actually displays — its rendered texts and images — not
        // the backing field.
        var texts = new JsonArray();
        var images = 0;
        CollectVisible(container, value => texts.Add(value), ref images);
        // Converts the collected JSON nodes back to strings so the file-name check can search
        // them.
        var shown = texts.Select(node => (string?)node ?? string.Empty).ToList();
        report["realized"] = true;
        report["visibleTexts"] = texts;
        report["visibleImages"] = images;
        // True when any attachment's full name, or its non-empty stem, appears case-insensitively
        // inside any rendered text. A stem of zero length is skipped, since every string would
        // contain it.
        report["fileNameVisible"] = item.Attachments.Any(attachment =>
            shown.Any(value => value.Contains(attachment.Name, StringComparison.OrdinalIgnoreCase)
                || (attachment.NameStem.Length > 0 && value.Contains(attachment.NameStem, StringComparison.OrdinalIgnoreCase))));

        // `screenRect` is "left,top,width,height" in screen coordinates, each truncated to an
        // integer.
        var topLeft = container.PointToScreen(new Point(0, 0));
        var bottomRight = container.PointToScreen(new Point(container.ActualWidth, container.ActualHeight));
        report["screenRect"] = $"{(int)topLeft.X},{(int)topLeft.Y},{(int)(bottomRight.X - topLeft.X)},{(int)(bottomRight.Y - topLeft.Y)}";
        if (Transcript is { } viewport)
        {
            var top = container.TranslatePoint(new Point(0, 0), viewport).Y;
            // The row counts as in view when its vertical span overlaps the viewport. For example,
            // top -30 with height 50 gives a bottom at 20 > 0, so it is true.
            report["inViewport"] = top + container.ActualHeight > 0 && top < viewport.ViewportHeight;
        }
        return report;
    }

    /// <summary>Text and image counts of everything actually rendered. A node
    /// below an invisible one stays out, so collapsed content cannot pass for
    /// something the reader sees.</summary>
    static void CollectVisible(DependencyObject node, Action<string> add, ref int images)
    {
        // Returning at an invisible element prunes its whole subtree, because the recursion below
        // never runs for it.
        if (node is UIElement element && !element.IsVisible)
        {
            return;
        }
        if (node is TextBlock block)
        {
            if (block.Text.Length > 0)
            {
                add(block.Text);
            }
        }
        else if (node is TextBox input)
        {
            if (input.Text.Length > 0)
            {
                add(input.Text);
            }
        }
        else if (node is Image { Source: not null })
        {
            images += 1;
        }
        // Recurses through visual children only, in tree order, so texts arrive in layout order
        // and images are counted through the shared `ref` counter.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index += 1)
        {
            CollectVisible(VisualTreeHelper.GetChild(node, index), add, ref images);
        }
    }

    /// <summary>Where each piece of the title bar actually rendered, and what
    /// the open tooltips say — screen rectangles, so a probe can assert the
    /// pill stops short of the model badge and that a tooltip reads the text
    /// its control was actually given.</summary>
    public JsonObject ProbeHeaderBounds()
    {
        // Each entry is null when that element is missing, hidden or not attached to a
        // presentation source.
        var report = new JsonObject
        {
            ["pill"] = ScreenRect(HeaderPill),
            ["title"] = ScreenRect(HeaderTitle),
            ["model"] = ScreenRect(HeaderModel),
        };
        var tooltips = new JsonArray();
        // Tooltips are shown in popups with their own presentation sources, so every current
        // source is searched, not just this window's tree.
        foreach (PresentationSource source in PresentationSource.CurrentSources)
        {
            if (source.RootVisual is not FrameworkElement root)
            {
                continue;
            }
            // Only the first tooltip found under each source is considered, and it is reported
            // only when open and measurable.
            var tip = FindToolTip(root);
            if (tip is { IsOpen: true })
            {
                var bounds = ScreenRect(tip);
                if (bounds is not null)
                {
                    bounds["text"] = tip.Content?.ToString();
                    tooltips.Add(bounds);
                }
            }
        }
        report["tooltips"] = tooltips;
        return report;
    }

    static JsonObject? ScreenRect(FrameworkElement? element)
    {
        // `PointToScreen` throws when an element is not connected to a presentation source, so
        // that case returns null first.
        if (element is null || !element.IsVisible || PresentationSource.FromVisual(element) is null)
        {
            return null;
        }
        var origin = element.PointToScreen(new Point(0, 0));
        var far = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return new JsonObject
        {
            ["left"] = Math.Round(origin.X),
            ["top"] = Math.Round(origin.Y),
            ["right"] = Math.Round(far.X),
            ["bottom"] = Math.Round(far.Y),
        };
    }

    /// <summary>
    /// Depth-first search returning the first `ToolTip` met, or null when the subtree holds none.
    /// </summary>
    static ToolTip? FindToolTip(DependencyObject node)
    {
        if (node is ToolTip tip)
        {
            return tip;
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index += 1)
        {
            if (FindToolTip(VisualTreeHelper.GetChild(node, index)) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Host-supplied hooks; each stays null until the host assigns it.
    /// </summary>
    internal Func<string, string, Task<PasswordChangeOutcome>>? ChangePassword { get; set; }

    internal Func<Task<Uri>>? ResolvePlatformUrl { get; set; }

    internal Func<string, Task<Uri>>? ResolvePlatformPathUrl { get; set; }

    /// <summary>Opens a platform page in the browser, falling back to the
    /// public origin when the resolver is missing or fails.</summary>
    internal async Task OpenPlatformPathAsync(string path)
    {
        Uri target;
        try
        {
            // Reading the property once means the same delegate is both null-checked and called.
            var resolve = ResolvePlatformPathUrl;
            // Without a resolver, the path is resolved against `EllaRaApi.Origin`; a path starting
            // with "/" replaces the origin's own path.
            target = resolve is not null ? await resolve(path) : new Uri(EllaRaApi.Origin, path);
        }
        catch (Exception error)
        {
            // Only the exception's type name is logged, and the fallback target is used instead.
            DiagnosticLog.Write("platform-entry", "resolve " + path + " failed: " + error.GetType().Name);
            target = new Uri(EllaRaApi.Origin, path);
        }
        try
        {
            // Shell execution hands the URL to the system's default handler; a failure is logged,
            // not thrown to the caller.
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("platform-entry", "open " + path + " failed: " + error.GetType().Name);
        }
    }

    internal Func<bool>? ReadAutoPrompt { get; set; }

    internal Func<bool>? ReadIdleInstall { get; set; }

    internal Func<string, Task<AccountDeletionOutcome>>? DeleteAccount { get; set; }

    internal Action<string>? AccountDeleted { get; set; }

    /// <summary>The ScrollViewer inside the transcript list's template, looked
    /// up once and kept.</summary>
    ScrollViewer? Transcript
    {
        get
        {
            // Looked up lazily. `ApplyTemplate` makes sure the template parts exist before
            // `FindName`; if no `Scroller` is found, the field stays null and the next access
            // tries again.
            if (_transcript is null)
            {
                TranscriptList.ApplyTemplate();
                _transcript = TranscriptList.Template.FindName("Scroller", TranscriptList) as ScrollViewer;
            }
            return _transcript;
        }
    }
}
