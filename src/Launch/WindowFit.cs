/*
 * Record of an optional window width and height plus a maximize flag.
 */
using Launcher.Core.Api;

namespace Launcher.Core.Launch;

public sealed record WindowFit(int? Width, int? Height, bool Maximize);
