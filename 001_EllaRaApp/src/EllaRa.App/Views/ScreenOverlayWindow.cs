/*
 * Pairs an image name with an async function that resolves its path.
 */
using System;
using System.Threading.Tasks;
using EllaRa.App.Services;

namespace EllaRa.App.Views;

public sealed record ViewerImage(string Name, Func<Task<string>> Resolve);
