/*
 * Builds the panel's visual pieces in code and gives preview entry points that open its invite,
 * destroy, archive, member and file dialogs directly with chosen input. Colours come from
 * resources looked up by key, falling back to black (or white for the page background) when a key
 * is missing or is not a solid brush. Amber brushes switch between tints of the Warning resource
 * in dark mode and fixed colours in light mode. Overlays are built by Layer, which stacks a
 * click-to-dismiss scrim under the content; Lift then moves a card's placement onto a shadowed
 * host.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;
namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel {
	#region 预览接口
	/// <summary>
	/// The query is filled in only when OpenInvite has left an invite context and the query is
	/// non-empty.
	/// </summary>
	internal void PreviewInvite(long shareId, string query) {
		var share = PreviewShare(shareId);
		if (share is null) return;
		OpenInvite(share);
		if (_inviteContext is { } context && query.Length > 0) context.State.Query.Text = query;
	}
	/// <summary>
	/// PersonId is set before the picks, and RenderInviteAll runs once after all of them are
	/// recorded.
	/// </summary>
	internal void PreviewInvitePick(long personId, params string[] agentIds) {
		if (_inviteContext is not { } context) return;
		context.State.PersonId = personId;
		foreach (var id in agentIds) {
			// Each agent is paired with its owning person's Id. When no agent matches,
			// FirstOrDefault yields a default tuple whose agent is null, so that id is skipped
			// rather than recorded.
			if (context.State.People.SelectMany(person => person.Agents.Select(agent => (person.Id, agent))).FirstOrDefault(item => item.agent.AgentId == id) is var (owner, found) && found is not null) context.State.Picked[id] = owner;
		}
		RenderInviteAll(context.State);
	}
	internal void PreviewDraftPicker() => OpenDraftInvitePicker();
	/// <summary>
	/// This acts only when the open invite is a draft: it hands the state to OnDraftDone, if one is
	/// set, and then calls Item3.
	/// </summary>
	internal void PreviewInviteDone() { if (_inviteContext is { State.IsDraft: true } context) { context.State.OnDraftDone?.Invoke(context.State); context.Item3(); } }
	internal void PreviewDestroy(long shareId, string typed) {
		var share = PreviewShare(shareId);
		if (share is null) return;
		AskDestroy(share, null);
		// AskDestroy is expected to have appended its popup as the last child of Layers; the typed
		// text goes into the first TextBox found inside it.
		var popup = Layers.Children[^1];
		if (FindFirst<TextBox>(popup) is { } box) box.Text = typed;
	}
	internal void PreviewArchive(long shareId) { if (PreviewShare(shareId) is { } share) AskArchiveToggle(share, null); }
	internal void PreviewNotice(bool ok, string text) => ShowNotice(ok, text);
	/// <summary>
	/// Searches depth-first, returning the root itself if it matches, otherwise the first match
	/// among its logical children in order. Non-DependencyObject children such as plain strings are
	/// dropped by OfType.
	/// </summary>
	private static T? FindFirst<T>(DependencyObject root) where T : DependencyObject
		=> root is T hit ? hit : LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().Select(FindFirst<T>).FirstOrDefault(item => item is not null);
	internal void PreviewMemberCard(long shareId, string? agentId = null) {
		var share = AllShares.FirstOrDefault(item => item.Id == shareId);
		if (share is null) return;
		// Without an agent id the last member is shown. The role is leader when the id equals
		// Leader, member when Members holds it, and observer otherwise. For example, with Members
		// [a, b] and Leader a, the default id b gets role member.
		var id = agentId ?? share.Members.Last();
		var role = share.Leader == id ? "leader" : share.Members.Contains(id) ? "member" : "observer";
		// Only the first group that lists the id is used, and the "组长" title is given only when
		// that group's Leader is the id.
		var group = share.Groups.FirstOrDefault(item => item.Members.Contains(id));
		OpenMemberCard(share, new(id, group?.Leader == id ? "组长" : null, role == "observer", role, group?.Name)); }
	/// <summary>
	/// The card shows a fixed size of 2048 and a time three minutes before _now(). Unlike the other
	/// previews, an unknown share id throws from First instead of returning quietly.
	/// </summary>
	internal void PreviewFileCard(long shareId, string path) => OpenFileCard(AllShares.First(item => item.Id == shareId), new(path, 2048, _now().AddMinutes(-3), false));
	#endregion

	#region 配色与面
	/// <summary>
	/// Only a SolidColorBrush resource supplies a colour; any other brush type, or a missing key,
	/// gives the fallback.
	/// </summary>
	private System.Windows.Media.Color ColorOf(string key, System.Windows.Media.Color fallback)
		=> TryFindResource(key) is System.Windows.Media.SolidColorBrush brush ? brush.Color : fallback;

	/// <summary>
	/// Scales the resource colour's own alpha rather than replacing it. An opaque colour at .4
	/// gives Math.Round(255 * .4) = 102. The brush is frozen so it cannot change after it is
	/// returned.
	/// </summary>
	internal Brush Tint(string key, double alpha) { var c = ColorOf(key, Colors.Black); var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(c.A * alpha), c.R, c.G, c.B)); b.Freeze(); return b; }
	internal Brush Token(string key) => TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Black;
	/// <summary>
	/// Uses the weighted luma .299R + .587G + .114B against 128. A page of (30, 30, 30) scores 30
	/// and counts as dark, and a missing key falls back to white, so the panel is treated as light.
	/// </summary>
	private bool IsDark { get { var page = ColorOf("PageBackground", System.Windows.Media.Colors.White); return page.R * .299 + page.G * .587 + page.B * .114 < 128; } }

	/// <summary>
	/// The amber brushes are recomputed on every read, so each access builds a new brush that
	/// follows the current theme.
	/// </summary>
	private Brush AmberFill => IsDark ? Tint("Warning", .12) : Frozen(System.Windows.Media.Color.FromRgb(255, 251, 235));
	private Brush AmberEdge => IsDark ? Tint("Warning", .4) : Frozen(System.Windows.Media.Color.FromRgb(253, 230, 138));
	private Brush AmberInk => IsDark ? Token("Warning") : Frozen(System.Windows.Media.Color.FromRgb(120, 53, 15));
	private Brush AmberInkSoft => IsDark ? Tint("Warning", .75) : Frozen(System.Windows.Media.Color.FromArgb(179, 120, 53, 15));
	private Brush AmberText => IsDark ? Token("Warning") : Frozen(System.Windows.Media.Color.FromRgb(180, 83, 9));
	private static Brush Frozen(System.Windows.Media.Color color) { var brush = new System.Windows.Media.SolidColorBrush(color); brush.Freeze(); return brush; }

	/// <summary>
	/// With wrap on, text wraps and is never trimmed. With wrap off, it stays on one line and ends
	/// in an ellipsis when clipped.
	/// </summary>
	internal TextBlock Text(string text, double size, Brush foreground, FontWeight? weight = null, Thickness? margin = null, bool wrap = true) => new TextBlock {
		Text = text, FontSize = size, Foreground = foreground, FontWeight = weight ?? FontWeights.Normal,
		TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
		VerticalAlignment = VerticalAlignment.Center, Margin = margin ?? default,
	};
	internal static TextBlock Icon(string glyph, double size, Brush foreground, Thickness? margin = null) => new TextBlock {
		Text = glyph, FontFamily = IconFont, FontSize = size, Foreground = foreground,
		VerticalAlignment = VerticalAlignment.Center, Margin = margin ?? new Thickness(0),
	};
	private static StackPanel Row(params UIElement[] children) { var panel = new StackPanel { Orientation = Orientation.Horizontal }; foreach (var child in children) panel.Children.Add(child); return panel; }
	private UIElement Label(string? glyph, string text, Brush foreground, double size = 14, double glyphSize = 13) {
		var row = Row();
		if (glyph is not null) row.Children.Add(Icon(glyph, glyphSize, foreground, new(0, 0, 6, 0)));
		row.Children.Add(Text(text, size, foreground, wrap: false));
		return row; }
	/// <summary>
	/// FindResource throws when the style key is absent. Outline content takes the PrimaryText
	/// colour, while Primary uses SpOnBrand.
	/// </summary>
	internal Button Outline(string? glyph, string text, Action click, bool enabled = true) { var button = new Button { Style = (Style)FindResource("SpOutline"), IsEnabled = enabled, Content = Label(glyph, text, Token("PrimaryText")) }; button.Click += (_, _) => click(); return button; }
	internal Button Primary(string text, Action click, string? glyph = null, bool enabled = true, System.Windows.Thickness? padding = null)
	{
		var button = new Button { Style = (Style)FindResource("SpPrimary"), IsEnabled = enabled };
		if (padding is not null) button.Padding = padding.Value;
		button.Content = Label(glyph, text, Token("SpOnBrand")); button.Click += (_, _) => click(); return button; }
	/// <summary>
	/// Icons are sized from the text size: leading at size - 1 and trailing at size - 3, so text at
	/// 14 gets icons of 13 and 11.
	/// </summary>
	internal Button Link(string text, Brush foreground, Action click, double size = 14, string? leading = null, string? trailing = null, bool enabled = true) {
		var button = new Button { Style = (Style)FindResource("SpLink"), IsEnabled = enabled };
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		if (leading is not null) row.Children.Add(Icon(leading, size - 1, foreground, new(0, 0, 4, 0)));
		row.Children.Add(Text(text, size, foreground, wrap: false));
		if (trailing is not null) row.Children.Add(Icon(trailing, size - 3, foreground, new(6, 1, 0, 0)));
		button.Content = row; button.Click += (_, _) => click(); return button;
	}
	/// <summary>
	/// A null fill becomes Transparent, which keeps the box hit-testable. With no edge, the border
	/// thickness is zero so no space is reserved.
	/// </summary>
	internal Border Box(UIElement child, Thickness padding, double radius, Brush? fill, Brush? edge = null, double edgeWidth = 1)
		=> new() { Child = child, Padding = padding, CornerRadius = new(radius), Background = fill ?? System.Windows.Media.Brushes.Transparent,
			BorderBrush = edge, BorderThickness = edge is null ? new(0) : new(edgeWidth), SnapsToDevicePixels = true };
	internal Border Card(UIElement child, Thickness padding, double radius = 16) => Box(child, padding, radius, Token("PanelBackground"), Token("Divider"));
	internal Border Rule(Thickness margin) => new() { Height = 1, Background = Token("Divider"), Margin = margin, SnapsToDevicePixels = true };
	/// <summary>
	/// Returns a Grid that lays a placeholder, and optionally a search icon, over the box. A left
	/// padding of 36 leaves room for that icon. In multiline mode the height is a minimum so the
	/// box can grow; otherwise it is fixed.
	/// </summary>
	internal System.Windows.FrameworkElement Field(TextBox box, string placeholder, bool searchIcon = false, double? height = null, bool multiline = false) {
		box.Style = (Style)FindResource("SpField"); if (searchIcon) box.Padding = new(36, 8, 12, 8);
		if (height is { } control) if (multiline) box.MinHeight = control; else box.Height = control;
		if (multiline) { box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.VerticalContentAlignment = VerticalAlignment.Top; }
		else box.VerticalContentAlignment = VerticalAlignment.Center;
		var hint = Text(placeholder, box.FontSize, Tint("PrimaryText", .4), wrap: false);
		// The hint starts 3 past the box's left padding, so with the search icon it sits at 36 + 3
		// = 39. Hit testing is off so clicks reach the box beneath.
		hint.IsHitTestVisible = false; hint.Margin = new(box.Padding.Left + 3, multiline ? box.Padding.Top + 1 : 0, 12, 0); hint.VerticalAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center;
		hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
		box.TextChanged += (_, _) => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
		var grid = new Grid(); grid.Children.Add(box); grid.Children.Add(hint);
		if (searchIcon) { var icon = Icon("\uE721", 14, Tint("PrimaryText", .45), new(12, 0, 0, 0)); icon.IsHitTestVisible = false; icon.HorizontalAlignment = HorizontalAlignment.Left; grid.Children.Add(icon); }
		return grid;
	}
	internal TextBlock Rich(IEnumerable<(string Text, bool Strong)> runs, double size, Brush foreground, double lineHeight = 0) {
		var block = new TextBlock { FontSize = size, Foreground = foreground, TextWrapping = TextWrapping.Wrap };
		if (lineHeight > 0) block.LineHeight = lineHeight;
		foreach (var (text, strong) in runs) block.Inlines.Add(new System.Windows.Documents.Run(text) { FontWeight = strong ? FontWeights.Bold : FontWeights.Normal });
		return block; }
	/// <summary>
	/// Option values are kept in each item's Tag. The placeholder's Tag is "", so a null selection
	/// matches it. When nothing matches and there is a placeholder, the first item, which is the
	/// placeholder, is chosen. Without a placeholder, nothing is selected.
	/// </summary>
	internal ComboBox Select(IReadOnlyList<(string Value, string Text)> options, string? selected, Action<string> changed, double width = double.NaN, string? placeholder = null) {
		var combo = new ComboBox { Style = (Style)FindResource("Picker"), Height = 34, FontSize = 14, MinWidth = 0 };
		if (!double.IsNaN(width)) combo.Width = width;
		if (placeholder is not null) combo.Items.Add(new ComboBoxItem { Content = placeholder, Tag = "", Foreground = Tint("PrimaryText", .45) });
		foreach (var (value, text) in options) combo.Items.Add(new ComboBoxItem { Content = text, Tag = value });
		combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == (selected ?? "")) ?? (placeholder is not null ? combo.Items[0] : null);
		// The handler is attached after the initial selection, so setting it does not call
		// changed. Picking the placeholder reports "".
		combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is ComboBoxItem item && item.Tag is string value) changed(value); };
		return combo; }
	#endregion

	private static WrapPanel Wrap() => new() { Orientation = Orientation.Horizontal };
	/// <summary>
	/// Replaces the child's whole margin, discarding any margin it already had.
	/// </summary>
	private static void Gap(Panel panel, UIElement child, double right = 8, double bottom = 8) { if (child is FrameworkElement element) element.Margin = new(0, 0, right, bottom); panel.Children.Add(child); }

	private Grid Layer(UIElement content, byte scrimAlpha, Action dismiss) {
		var grid = new Grid();
		// The scrim's alpha is capped at 64, so a request of 100 still draws at 64.
		var scrim = new Border { Background = Frozen(System.Windows.Media.Color.FromArgb(Math.Min(scrimAlpha, (byte)64), 0, 0, 0)) };
		scrim.MouseLeftButtonDown += (_, args) => { args.Handled = true; dismiss(); };
		grid.Children.Add(scrim); grid.Children.Add(Lift(content)); return grid; }
	/// <summary>
	/// Only a Border with a background is lifted. Its corner radius, background, alignment, margin
	/// and max width are copied to a shadow host, and the card itself is reset to fill that host.
	/// </summary>
	private UIElement Lift(UIElement content) {
		if (content is not Border source || source.Background is null) return content;
		source.BorderThickness = new(0);
		var shadow = new Border {
			CornerRadius = source.CornerRadius, Background = source.Background,
			HorizontalAlignment = source.HorizontalAlignment, VerticalAlignment = source.VerticalAlignment,
			Margin = source.Margin, MaxWidth = source.MaxWidth,
			Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 48, ShadowDepth = 12, Direction = 270, Opacity = IsDark ? .5 : .16, Color = System.Windows.Media.Colors.Black },
		};
		source.Margin = new(0); source.HorizontalAlignment = HorizontalAlignment.Stretch; source.VerticalAlignment = VerticalAlignment.Stretch;
		// Left clicks on the card are marked handled at the shadow host so they stop bubbling to
		// the layer's ancestors.
		StopClicks(shadow); shadow.Child = source;
		return shadow;
	}
	private static void StopClicks(UIElement element) => element.MouseLeftButtonDown += (_, args) => args.Handled = true;
	private static Cursor Hand => Cursors.Hand;

	/// <summary>
	/// Forwards to the fuller constructor with a delegate that passes method, path, query and body
	/// unchanged to the model's SpaceApiAsync, and null as the third argument.
	/// </summary>
	public SharedSpacesWebPanel(MainViewModel model)
		: this(model, (method, path, query, body) => model.SpaceApiAsync(method, path, query, body), null) { }
}
