/*
 * Builds one viewer's chat timeline, in which agent-to-agent relay exchanges are folded into
 * divider rows placed between ordinary message bodies. It also builds a read-only page for one
 * peer inside a divider and a one-line list preview. Exchange records are combined with exchanges
 * recovered from history rows, then reduced to one exchange per normalized relay id. Each exchange
 * is split into request and reply legs. Legs are then grouped into dividers, and each divider gets
 * direction, label and status text. Build, ReadonlyPage and ListPreview all share Relevant, Legs
 * and IsCollaborationBody, so they agree on which rows count as collaboration.
 */
using System.Text.RegularExpressions;

namespace EllaRa.Core.Chat;

/// <summary>
/// One entry on the read-only page. Type is "time", "msg", "status" or "missing". ShowName and
/// ShowAvatar are filled in only after every item has been collected, because they depend on the
/// neighbouring items.
/// </summary>
public record CollaborationPageItem(
    string Type,
    string Text,
    string? Id = null,
    string? Sender = null,
    string? SenderName = null,
    bool? IsViewer = null,
    bool? IsIdentity = null,
    string? Quote = null,
    string? RelayId = null,
    string? Tone = null,
    bool ShowName = false,
    bool ShowAvatar = false);

public static partial class CollaborationTimeline
{
    /// <summary>
    /// A pending exchange counts as freshly waiting for this long after its latest activity. For
    /// example, with activity at 100000 and now at 110000 it is still waiting and is rechecked at
    /// 115000; at 120000 it counts as still processing.
    /// </summary>
    public const long StillAfterMs = 15_000;

    /// <summary>
    /// For example, "12.0" becomes "12", while "12.5" and non-numeric ids are returned unchanged.
    /// </summary>
    public static string NormalizeRelayId(string id) => RelayNumberSuffix().Replace(id, "$1");
    // A relay id may arrive serialized as "6.0"; keep token and integer spellings on one row.

    public static bool IsReplied(string state) => state == "replied";
    /// <summary>
    /// A state outside all three groups counts as neither replied, pending nor failed, so Status
    /// and the receipts treat it only through their default branches.
    /// </summary>
    public static bool IsPending(string state) => state is "pending" or "queued" or "delivered" or "observing";
    public static bool IsFailed(string state) => state is "failed" or "timeout" or "busy_expired" or "denied";

    /// <summary>
    /// With no filter, a MergedInto that names another relay always suppresses the reply leg,
    /// because the host is assumed to be present.
    /// </summary>
    public static IReadOnlyList<CollaborationLeg> Legs(CollaborationExchange exchange) =>
        Legs(exchange, null);

    /// <summary>
    /// Always yields a request leg with id "relay:req". A reply leg "relay:rep" is added only when
    /// the exchange is replied, FinishedMs is set, and the exchange is not merged into a different
    /// relay found in among. For example, relay 7 merged into "5" keeps its reply only if among
    /// lacks relay 5. A MergedInto equal to the exchange's own id is ignored.
    /// </summary>
    public static IReadOnlyList<CollaborationLeg> Legs(CollaborationExchange exchange,
        IReadOnlyCollection<CollaborationExchange>? among)
    {
        var relay = NormalizeRelayId(exchange.RelayId);
        var legs = new List<CollaborationLeg> {
            new(relay + ":req", relay, exchange.FromAgentId, exchange.FromName, exchange.ToAgentId, exchange.ToName, "request", exchange.StartedMs, exchange.RequestText)
        };
        var mergedHost = exchange.MergedInto is { Length: > 0 } m ? NormalizeRelayId(m) : null;
        // An orphan pointer folds nothing: without its host in this view the peer's reply still shows once as its own single exchange.
        var merged = mergedHost != null && mergedHost != relay && (among?.Any(o => NormalizeRelayId(o.RelayId) == mergedHost) ?? true);
        if (IsReplied(exchange.State) && !merged && exchange.FinishedMs is { } finished)
            legs.Add(new(relay + ":rep", relay, exchange.ToAgentId, exchange.ToName, exchange.FromAgentId, exchange.FromName, "reply", finished, exchange.ReplyText ?? ""));
        return legs;
    }

    /// <summary>
    /// True when the row is the raw delivery of an exchange addressed to the viewer. That means
    /// either a user row carrying the relay id, or an assistant row whose RunId is "relay-" plus
    /// the normalized id. Rows belonging to exchanges the viewer sent are never hidden by this
    /// check.
    /// </summary>
    public static bool IsCollaborationBody(CollaborationBody row, string viewer, IEnumerable<CollaborationExchange> exchanges) =>
        exchanges.Any(ex => ex.ToAgentId == viewer &&
            (row.Role == "user" && row.RelayId is { } relay && NormalizeRelayId(relay) == NormalizeRelayId(ex.RelayId)
             || row.Role == "assistant" && row.RunId == "relay-" + NormalizeRelayId(ex.RelayId)));

    /// <summary>
    /// Returns rows in display order: ordinary bodies by id, with collaboration dividers placed
    /// between them. nowMs only affects the waiting versus still-processing status text.
    /// </summary>
    public static IReadOnlyList<CollaborationTimelineRow> Build(
        string viewer,
        IReadOnlyList<CollaborationBody> rows,
        IReadOnlyList<CollaborationExchange> exchanges,
        long? nowMs = null)
    {
        // FromHistoryRows skips relays already covered by records, and Relevant then keeps one
        // exchange per relay.
        var relevant = Relevant(viewer, exchanges.Concat(FromHistoryRows(viewer, rows, exchanges)));
        // Bodies sort by time; bodies with equal timestamps keep their input order.
        var bodies = rows.Where(row => !IsCollaborationBody(row, viewer, relevant)).Select((row, index) => (row, index))
            .OrderBy(x => x.row.At).ThenBy(x => x.index).Select(x => x.row).ToArray();
        // Counts the bodies at or before the given time; a divider at that slot sits before
        // bodies[slot]. For example, with bodies at 100, 200 and 300, a time of 200 gives slot 2,
        // which puts the divider after the body at 200. This depends on bodies being sorted.
        int SlotAt(long at)
        {
            var i = 0;
            while (i < bodies.Length && bodies[i].At <= at) i++;
            return i;
        }
        var standalone = new List<(int Slot, long At, (CollaborationLeg, CollaborationExchange)[] Legs)>();
        // Keyed by sender plus turn id, with a control character as separator so the two parts
        // cannot run together.
        var byCluster = new Dictionary<string, List<(CollaborationLeg, CollaborationExchange)>>(StringComparer.Ordinal);
        foreach (var ex in relevant)
            foreach (var leg in Legs(ex, relevant))
                if (ex.FromAgentId == viewer && ex.TurnId is { Length: > 0 } turn)
                {
                    var key = ex.FromAgentId + "\u0001" + turn;
                    if (!byCluster.TryGetValue(key, out var list)) byCluster[key] = list = new();
                    list.Add((leg, ex));
                }
                else standalone.Add((leg.Kind == "request" ? SlotAt(ex.StartedMs) : SlotAt(leg.At), leg.At, new[] { (leg, ex) }));
        // CountAt splits a turn cluster wherever a user message falls between its legs. For
        // example, legs at 100 and 400 with a user body at 250 give counts 0 and 1, which become
        // two dividers.
        var userAts = bodies.Where(b => b.Role == "user").Select(b => b.At).ToArray();
        int CountAt(long at) => userAts.Count(u => u <= at);
        foreach (var list in byCluster.Values)
            foreach (var g in list.GroupBy(x => CountAt(x.Item1.At)))
            {
                var legs = g.OrderBy(x => x.Item1.At).ToArray();
                var at = legs[0].Item1.At;
                standalone.Add((SlotAt(at), at, legs));
            }
        // All entries that share a slot are merged into one burst, ordered by time with insertion
        // order breaking ties. The result is at most one divider per slot.
        var group = standalone.Select((item, index) => (item, index)).GroupBy(x => x.item.Slot)
            .ToDictionary(g => g.Key, g => new[] { g.OrderBy(x => x.item.At).ThenBy(x => x.index).SelectMany(x => x.item.Legs).ToArray() });
        var output = new List<CollaborationTimelineRow>();
        // The loop runs to bodies.Length inclusive so that legs after the last body are still
        // emitted. At each slot the divider comes before that slot's body.
        for (var slot = 0; slot <= bodies.Length; slot++)
        {
            if (group.TryGetValue(slot, out var up))
                foreach (var burst in up)
                    output.Add(new(Divider: Divider(viewer, burst, nowMs)));
            if (slot < bodies.Length)
                output.Add(new(bodies[slot].Id));
        }
        return output;
    }

    /// <summary>
    /// Reconstructs exchanges to the viewer that appear only in history. Replies are matched from
    /// assistant rows, using the last matching row for each relay. Display names are mapped to
    /// agent ids from the known exchanges, and the first mapping for a name wins.
    /// </summary>
    public static IReadOnlyList<CollaborationExchange> FromHistoryRows(
        string viewer, IReadOnlyList<CollaborationBody> rows, IReadOnlyList<CollaborationExchange> exchanges)
    {
        var covered = exchanges.Select(ex => NormalizeRelayId(ex.RelayId)).ToHashSet(StringComparer.Ordinal);
        var matches = rows
            .Where(row => row.Role == "assistant" && row.RelayId is { Length: > 0 } && (row.RelayLeg == "reply" || row.RunId == "relay-" + NormalizeRelayId(row.RelayId!)))
            .GroupBy(row => NormalizeRelayId(row.RelayId!))
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var identities = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var ex in exchanges)
        {
            if (ex.FromName is { Length: > 0 } fromName && ex.FromAgentId is { Length: > 0 })
                identities.TryAdd(fromName, ex.FromAgentId);
            if (ex.ToName is { Length: > 0 } toName && ex.ToAgentId is { Length: > 0 })
                identities.TryAdd(toName, ex.ToAgentId);
        }
        var recovered = new List<CollaborationExchange>();
        foreach (var row in rows)
        {
            // Only user rows that are request legs, or that carry no leg marker, and that have a
            // relay id can start a recovered exchange.
            if (row.Role != "user" || row.RelayLeg is not (null or "" or "request") || row.RelayId is not { Length: > 0 } rawRelay)
                continue;
            var relay = NormalizeRelayId(rawRelay);
            // covered.Add also drops later rows for a relay already recovered, so the first row
            // wins.
            if (!covered.Add(relay))
                continue;
            // When the header does not parse, the sender falls back to "Bot" and the whole row
            // text becomes the request. An unknown name is used as its own agent id.
            var header = HeaderRegex().Match(row.Text);
            var sender = header.Success ? header.Groups["name"].Value : "Bot";
            var reply = matches.GetValueOrDefault(relay);
            recovered.Add(new(
                relay,
                identities.GetValueOrDefault(sender, sender),
                sender,
                viewer,
                "",
                reply is null ? "delivered" : "replied",
                row.At,
                reply?.At,
                header.Success ? header.Groups["body"].Value : row.Text,
                reply?.Text,
                null,
                null,
                null,
                null,
                false,
                null,
                null));
        }
        return recovered;
    }

    /// <summary>
    /// Keeps exchanges the viewer sent or received, one per normalized relay id. A replied copy is
    /// preferred; otherwise the latest FinishedMs (or StartedMs) wins. For example, "6" queued at
    /// 100 loses to "6.0" replied at 50.
    /// </summary>
    static CollaborationExchange[] Relevant(string viewer, IEnumerable<CollaborationExchange> exchanges) =>
        exchanges.Where(ex => ex.FromAgentId == viewer || ex.ToAgentId == viewer)
            .GroupBy(ex => NormalizeRelayId(ex.RelayId))
            .Select(g => g.OrderByDescending(ex => IsReplied(ex.State))
                          .ThenByDescending(ex => ex.FinishedMs ?? ex.StartedMs)
                          .First())
            .ToArray();

    /// <summary>
    /// Turns one burst into a divider. Peers are the other party on each leg, distinct by id.
    /// Direction is "send" when every leg is the viewer's, "from" for a single incoming leg, and
    /// "with" otherwise.
    /// </summary>
    static CollaborationDivider Divider(
        string viewer,
        IReadOnlyList<(CollaborationLeg Leg, CollaborationExchange Ex)> burst,
        long? nowMs)
    {
        var legs = burst.Select(x => x.Leg).ToArray();
        var peers = legs.Select(l => l.From == viewer ? (l.To, l.ToName) : (l.From, l.FromName)).DistinctBy(p => p.Item1).ToArray();
        // manifest d3: deleting a roster entry/rename must not leave two raw ids;
        // same display name means same currently recognizable peer -> one row, first id.
        peers = peers.Where(p => p.Item1 != p.Item2 || !peers.Any(q => q.Item1 != q.Item2 && q.Item2 == p.Item2)).ToArray();
        var mine = legs.Count(l => l.From == viewer);
        var direction = mine == legs.Length ? "send" : legs.Length == 1 ? "from" : "with";
        var noun = direction == "send" ? "发消息给" : direction == "from" ? "消息来自" : $"{legs.Length} 条消息，与";
        var target = peers.Length == 1 ? peers[0].Item2 : $"{peers.Length} 个 Bot";
        // Exchanges that a later exchange in the burst retries are left out of the status, so a
        // superseded failure no longer colours the divider.
        var exchanges = burst.Select(x => x.Ex).DistinctBy(ex => NormalizeRelayId(ex.RelayId)).ToArray();
        var retried = exchanges.Where(ex => ex.RetryOf is { Length: > 0 }).Select(ex => NormalizeRelayId(ex.RetryOf!)).ToHashSet(StringComparer.Ordinal);
        var fresh = exchanges.Where(ex => !retried.Contains(NormalizeRelayId(ex.RelayId))).ToArray();
        var status = Status(viewer, fresh, nowMs);
        // The divider id comes from the first leg, and its span runs from that leg's time to the
        // latest leg. A single failed exchange replaces the usual label with the first peer's name
        // alone.
        return new("collab-" + legs[0].Id, legs[0].At, legs.Max(l => l.At), direction, legs.Length,
            status.SingleFailed ? "与 " + peers[0].Item2 : noun + " " + target, peers.Take(3).Select(p => p.Item1).ToArray(), peers.Select(p => p.Item1).ToArray(), peers.Select(p => p.Item2).ToArray(),
            legs.Select(l => l.Id).ToArray(), fresh.Any(ex => IsPending(ex.State) && ex.FromAgentId == viewer), fresh.All(ex => IsFailed(ex.State)))
        { Tail = status.Tail, Shimmer = status.Shimmer, RecheckAt = status.RecheckAt };
    }

    /// <summary>
    /// Throws ArgumentException when peer is not in the divider. Only legs listed in the divider
    /// are shown. A time separator appears before the first leg, after a gap of 30 minutes
    /// (1,800,000 ms) or more, or on a change of local date.
    /// </summary>
    public static CollaborationPage ReadonlyPage(
        string viewer,
        CollaborationDivider divider,
        IReadOnlyList<CollaborationExchange> exchanges,
        long nowMs,
        string peer,
        TimeZoneInfo? zone = null,
        bool includeLegacyStatus = true)
    {
        if (!divider.Peers.Contains(peer)) throw new ArgumentException("Bot is not in this divider", nameof(peer));
        var relevant = Relevant(viewer, exchanges);
        var thread = relevant.Where(ex => ex.FromAgentId == peer || ex.ToAgentId == peer).ToArray();
        var byId = thread.ToDictionary(ex => NormalizeRelayId(ex.RelayId), StringComparer.Ordinal);
        var legIds = divider.LegIds.ToHashSet(StringComparer.Ordinal);
        var legs = thread.SelectMany(ex => Legs(ex, relevant)).Where(l => legIds.Contains(l.Id)).OrderBy(l => l.At).ToArray();
        var items = new List<CollaborationPageItem>();
        long? last = null;
        foreach (var leg in legs)
        {
            if (last is null || leg.At - last.Value >= 30 * 60_000 || LocalDate(leg.At, zone) != LocalDate(last.Value, zone))
                items.Add(new("time", TimeLabel(leg.At, nowMs, zone), IsViewer: true, IsIdentity: true));
            last = leg.At;
            // Relevant left one exchange per normalized id, so thread has unique keys and every
            // leg's relay is present in byId.
            var ex = byId[leg.RelayId];
            // A reply whose request is not part of this divider quotes the first 40 runes of the
            // request text.
            items.Add(new("msg", leg.Text, leg.Id, leg.From, leg.FromName, IsViewer: true, IsIdentity: true, Quote: leg.Kind == "reply" && !legIds.Contains(leg.RelayId + ":req") ? Clip(ex.RequestText, 40) : null));
            // A request without its reply in the divider gets an inline status line when the
            // legacy status is enabled.
            if (includeLegacyStatus && leg.Kind == "request" && !legIds.Contains(leg.RelayId + ":rep"))
            {
                if (IsPending(ex.State))
                    items.Add(new("status", Busy(ex) ? ex.ToName + " 正忙，空闲后送达"
                        : ex.State == "observing" ? ex.ToName + " 仍在处理中"
                        : ex.ToName + " 正在处理", IsViewer: true, IsIdentity: true, RelayId: leg.RelayId, Tone: "gray"));
                if (IsFailed(ex.State))
                {
                    var tail = FailureTail(ex.State);
                    // Uses FinishedMs when it is positive, else LastActivityMs, else StartedMs.
                    var finished = ex.FinishedMs is > 0 ? ex.FinishedMs.Value : ex.LastActivityMs ?? ex.StartedMs;
                    items.Add(new("status", $"{ex.ToName} {tail.Text} · {Local(finished, zone):HH:mm}", IsViewer: true, IsIdentity: true, RelayId: leg.RelayId, Tone: tail.Tone));
                }
            }
        }
        // Leg ids are "relay:kind", so the part before the last colon gives the relay. For
        // example, "12:rep" gives "12". Legs whose relay the viewer has no exchange for at all get
        // a placeholder item.
        var knownRelays = Relevant(viewer, exchanges).Select(ex => NormalizeRelayId(ex.RelayId)).ToHashSet(StringComparer.Ordinal);
        foreach (var missing in divider.LegIds.Where(id => !knownRelays.Contains(id[..id.LastIndexOf(':')])))
            items.Add(new("missing", "这段协作的原文不在本机", missing, IsViewer: true, IsIdentity: true));
        // Within a run of messages from the same sender, the first shows the name and the last
        // shows the avatar. For example, A, A, B gives the name on the first A, the avatar on the
        // second A, and both on B.
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].Type != "msg") continue;
            var prev = i > 0 ? items[i - 1] : null;
            var next = i + 1 < items.Count ? items[i + 1] : null;
            items[i] = items[i] with
            {
                ShowName = prev?.Type != "msg" || prev.Sender != items[i].Sender,
                ShowAvatar = next?.Type != "msg" || next.Sender != items[i].Sender,
            };
        }
        // Receipts cover the viewer's own requests on this page. The list is empty when every one
        // is replied, which includes the case of no requests. A reason is added only to failed
        // receipts, and only failed exchanges can be resendable.
        var acks = legs.Where(l => l.Kind == "request" && l.From == viewer).Select(l => byId[l.RelayId]).ToArray();
        return new(
            new[] { viewer, peer },
            items,
            "只读")
        {
            Receipts = acks.All(ex => IsReplied(ex.State)) ? [] : acks.Select(ex =>
            {
                var stateLabel = ex.State switch
                {
                    "queued" => Busy(ex) ? "排队中" : "送达中",
                    "replied" => "已回复",
                    "observing" => "仍在处理中",
                    "failed" => "失败",
                    "timeout" => "超时未回复",
                    "busy_expired" => "仍忙，已放弃",
                    "denied" => "被拦截",
                    _ => "已送达",
                };
                var failed = IsFailed(ex.State);
                var reasonText = failed && !string.IsNullOrEmpty(ex.Reason) ? " — " + ex.Reason : "";
                return new CollaborationReceipt(
                    NormalizeRelayId(ex.RelayId),
                    ex.ToName + "：" + stateLabel + reasonText,
                    failed ? FailureTail(ex.State).Tone : "gray",
                    failed ? ex.Detail ?? "" : "",
                    ex.Resendable && failed);
            }).ToArray(),
        };
    }

    /// <summary>
    /// A queued exchange counts as busy when its Reason contains either marker.
    /// </summary>
    static bool Busy(CollaborationExchange ex) => ex.State == "queued" && (ex.Reason?.Contains('忙') == true || ex.Reason?.Contains("排队", StringComparison.Ordinal) == true);
    /// <summary>
    /// "denied" is the only red tone. Any other state, including "failed", takes the default amber
    /// entry unless listed.
    /// </summary>
    static CollaborationTail FailureTail(string state) => state switch
    {
        "timeout" => new("超时未回复", "amber"),
        "busy_expired" => new("仍忙，已放弃", "amber"),
        "denied" => new("被拦截", "red"),
        _ => new("未回复（出错）", "amber"),
    };

    sealed record DividerStatus(IReadOnlyList<CollaborationTail> Tail, bool Shimmer = false, long? RecheckAt = null, bool SingleFailed = false);

    /// <summary>
    /// Only exchanges the viewer sent affect the status; with nothing pending or failed the tail is
    /// empty. The clock is the latest activity among pending exchanges. A single exchange gets one
    /// specific message. Several exchanges get replied, failed and pending counts, where failed is
    /// red only when all are denied. Without nowMs pending always reads as waiting, with no recheck
    /// time.
    /// </summary>
    static DividerStatus Status(string viewer, IReadOnlyList<CollaborationExchange> exchanges, long? nowMs)
    {
        var mine = exchanges.Where(ex => ex.FromAgentId == viewer).ToArray();
        var pending = mine.Where(ex => IsPending(ex.State)).ToArray();
        var failed = mine.Where(ex => IsFailed(ex.State)).ToArray();
        var replied = mine.Count(ex => IsReplied(ex.State));
        if (pending.Length == 0 && failed.Length == 0) return new([], false, null);
        var clock = pending.Length == 0 ? 0 : pending.Max(ex => ex.LastActivityMs is > 0 ? ex.LastActivityMs.Value : ex.StartedMs);
        var still = pending.Length > 0 && nowMs is { } n && n - clock < StillAfterMs;
        long? recheck = still ? clock + StillAfterMs : null;
        if (mine.Length == 1)
        {
            var e = mine[0];
            if (pending.Length == 0) return new([FailureTail(e.State)], false, null, true);
            if (Busy(e)) return new([new("排队中，空闲后送达", "gray")], false, null);
            if (e.State == "observing") return new([new(e.ToName + " 仍在处理中", "gray")], false, null);
            if (!still && nowMs is not null) return new([new(e.ToName + " 仍在处理", "gray")], false, null);
            return new([new("等待回复…", "gray")], true, recheck);
        }
        var tail = new List<CollaborationTail>();
        if (replied > 0) tail.Add(new($"{replied} 已回复", "gray"));
        if (failed.Length > 0) tail.Add(new($"{failed.Length} 未回复", failed.All(ex => ex.State == "denied") ? "red" : "amber"));
        var waiting = pending.Length > 0 && (still || nowMs is null);
        if (pending.Length > 0) tail.Add(new(waiting ? "等待回复…" : $"{pending.Length} 仍在处理", "gray"));
        // Adjacent gray parts join into one entry with a comma. A gray part followed by a coloured
        // part keeps a trailing comma, and an entry after a coloured part starts with one, so the
        // separators survive the tone split.
        var merged = new List<CollaborationTail>();
        foreach (var t in tail)
            if (merged.Count == 0) merged.Add(t);
            else if (merged[^1].Tone == "gray" && t.Tone == "gray") merged[^1] = merged[^1] with { Text = merged[^1].Text + "，" + t.Text };
            else if (merged[^1].Tone == "gray") { merged[^1] = merged[^1] with { Text = merged[^1].Text + "，" }; merged.Add(t); }
            else merged.Add(t with { Text = "，" + t.Text });
        return new(merged, waiting, recheck);
    }

    /// <summary>
    /// DayOfWeek is zero for Sunday, which matches the array order.
    /// </summary>
    static string Weekday(DayOfWeek day) => new[]{"星期日","星期一","星期二","星期三","星期四","星期五","星期六"}[(int)day];

    /// <summary>
    /// Converts Unix milliseconds into the given zone, or into the machine's local zone when zone
    /// is null.
    /// </summary>
    static DateTimeOffset Local(long ms, TimeZoneInfo? zone) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone ?? TimeZoneInfo.Local);

    static DateTime LocalDate(long ms, TimeZoneInfo? zone) => Local(ms, zone).Date;

    /// <summary>
    /// The same day, or a future day, shows the time. One to six days back shows the weekday. Older
    /// dates show the date, with the year only when it differs from the current one.
    /// </summary>
    public static string ListTime(long at, long nowMs, TimeZoneInfo? zone = null)
    {
        var value = Local(at, zone);
        var now = Local(nowMs, zone);
        var days = (now.Date - value.Date).Days;
        if (days <= 0) return value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        if (days > 0 && days < 7) return Weekday(value.DayOfWeek);
        return value.Year != now.Year ? $"{value.Year}年{value.Month}月{value.Day}日" : $"{value.Month}月{value.Day}日";
    }

    /// <summary>
    /// Previews the latest ordinary body unless the viewer sent legs after it. In that case the
    /// preview describes the last sent leg, counting peers only within the divider that Build
    /// placed it in.
    /// </summary>
    public static CollaborationPreview ListPreview(string viewer, IReadOnlyList<CollaborationBody> rows, IReadOnlyList<CollaborationExchange> exchanges)
    {
        // CLIENT_UI_BEHAVIOR.zh-CN.md row d2: surface the same fold rule as the
        // timeline so both renderings agree on what is collaboration.
        var relevant = Relevant(viewer, exchanges);
        var body = rows
            .Where(r => !IsCollaborationBody(r, viewer, relevant))
            .OrderBy(r => r.At)
            .LastOrDefault();
        var legs = relevant
            .SelectMany(ex => Legs(ex, relevant))
            .Where(l => l.From == viewer && l.At > (body?.At ?? long.MinValue))
            .OrderBy(l => l.At)
            .ToArray();
        if (legs.Length == 0) return new(null, OneLine(body?.Text ?? ""), body?.At);
        var last = legs[^1];
        var shown = Build(viewer, rows, exchanges).LastOrDefault(row => row.Divider?.LegIds.Contains(last.Id) == true)?.Divider;
        if (shown != null) legs = legs.Where(l => shown.LegIds.Contains(l.Id)).ToArray();
        // Peers are counted by display name, falling back to the id when the name is empty, so one
        // peer under two ids counts once.
        var peers = legs.GroupBy(l => l.To, StringComparer.Ordinal).Select(g => g.First() is { ToName.Length: > 0 } to ? to.ToName : g.Key).Distinct(StringComparer.Ordinal).Count();
        var target = peers == 1 ? last.ToName : $"{peers} 个 Bot";
        return new("paperplane", "已发消息给 " + target + "：" + OneLine(last.Text), last.At);
    }

    /// <summary>
    /// Days 0 and 1 get their own labels, 2 to 6 use a short weekday, and anything else, including
    /// future days, shows a date.
    /// </summary>
    public static string TimeLabel(long at, long nowMs, TimeZoneInfo? zone = null)
    {
        var value = Local(at, zone);
        var now = Local(nowMs, zone);
        var days = (now.Date - value.Date).Days;
        var day = days == 0 ? "今天" : days == 1 ? "昨天" : days > 1 && days < 7 ? new[]{"周日","周一","周二","周三","周四","周五","周六"}[(int)value.DayOfWeek] : value.Year != now.Year ? $"{value.Year}年{value.Month}月{value.Day}日" : $"{value.Month}月{value.Day}日";
        return $"{day} {value:HH:mm}";
    }

    /// <summary>
    /// Collapses each whitespace run, newlines included, into one space and trims the ends.
    /// </summary>
    public static string OneLine(string text) => RunRegex().Replace(text, " ").Trim();
    /// <summary>
    /// Counts Unicode runes so that a surrogate pair is never split. For example, 45 runes become
    /// the first 40 plus an ellipsis, while 40 or fewer are returned whole.
    /// </summary>
    static string Clip(string text, int count)
    {
        var all = OneLine(text).EnumerateRunes().ToArray();
        return string.Concat(all.Take(count).Select(r => r.ToString())) + (all.Length > count ? "…" : "");
    }

    [GeneratedRegex(@"^(\d+)\.0$", RegexOptions.Compiled)]
    private static partial Regex RelayNumberSuffix();

    /// <summary>
    /// Matches a bracketed sender name followed by a full-width or ASCII colon. The body may span
    /// lines, and the name cannot contain the closing bracket.
    /// </summary>
    [GeneratedRegex(@"^「(?<name>[^」]+)」[：:]\s*(?<body>[\s\S]*)$")]
    private static partial Regex HeaderRegex();

    [GeneratedRegex(@"\s+", RegexOptions.Compiled)]
    private static partial Regex RunRegex();
}
