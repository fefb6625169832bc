/*
 * Defines InspectorPage, four page values numbered zero to three in declaration order, Settings
 * being the default.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using EllaRa.App.Services;

namespace EllaRa.App.ViewModels;

public enum InspectorPage
{
    Settings,
    Screen,
    Computer,
    Library,
}
