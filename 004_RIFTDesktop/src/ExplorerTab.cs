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
}
