/*
 * Holds one browsing tab's server session, display name, current path and back and forward history
 * stacks.
 */
using RIFT.Core;
using System.IO;

namespace RIFT.Desktop;

public sealed class ExplorerTab
{
    public ServerSession? Session;
    public string Name { get; set; } = TextCatalog.T("Giriş");
    public string Path { get; set; } = "";
    public Stack<ExplorerLocation> Back = new();
    public Stack<ExplorerLocation> Forward = new();
    // Set by "Open in new tab", which copies the two overrides from the tab it was opened from.
    public Guid Id { get; init; } = Guid.NewGuid(); public bool Pinned; public string? AuthorityOverride, SupervisorOverride;
}
