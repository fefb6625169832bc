using System.Text.Json.Nodes;
using EllaRa.Core;
using EllaRa.Core.App;

namespace EllaRa.App.Views;

/// <summary>One page of the marketplace view.</summary>
public enum MarketPage
{
    Market,
    Installed,
    Detail,
    Setup,
    BotDetail,
}

/// <summary>The listing tabs of the market page.</summary>
public enum MarketTab
{
    Mcp,
    Skill,
    Bot,
}

public delegate Task<SpaceApiResponse> SpaceApiCall(
    string method,
    string path,
    IReadOnlyDictionary<string, string>? query = null,
    JsonNode? body = null);

public enum MarkupTool { None, Rect, Ellipse, Line, Arrow, Pen, Text, Tag, Mosaic }

public enum TextLook { Plain, Filled, Outlined }
