/*
 * Models one launcher tile for the desktop shell, with its key, translated title, glyph, colour,
 * optional shell icon and a running indicator colour that notifies bindings when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RIFT.Desktop;

public sealed class DesktopApp : INotifyPropertyChanged
{
    private readonly string key,title,glyph,color;
    private readonly RIFT.WindowsIntegration.ShellIcon? icon;
    public DesktopApp(string key,string title,string glyph,string color,
        RIFT.WindowsIntegration.ShellIcon? icon=null)
    { this.key=key;this.title=title;this.glyph=glyph;this.color=color;this.icon=icon;Indicator="Transparent"; }
    /// <summary>
    /// Tiles with a shell icon get a transparent backdrop. Otherwise the colour is chosen by key,
    /// and unknown keys fall back to grey.
    /// </summary>
    public string Backdrop=>icon!=null?"Transparent":key switch{
        "terminal"=>"#24272D",
        "connections"=>"#2D5DAA",
        "code"=>"#1467A4",
        "transfers"=>"#237250",
        "sync"=>"#6653AB",
        "agents"=>"#6653AB",
        "browser"=>"#3667AB",
        _=>"#535B69"};
    public string Key=>key;
    /// <summary>
    /// The title is looked up through TextCatalog on every read, so it follows the current
    /// language.
    /// </summary>
    public string Title=>RIFT.Core.TextCatalog.T(title);
    public string Glyph=>glyph;
    public string Color=>color;
    public RIFT.WindowsIntegration.ShellIcon? Icon=>icon;
    public string Indicator{get;private set;}
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Only the Indicator property changes here, so only its change is raised.
    /// </summary>
    internal void Running(bool running){Indicator=running?"#969CFF":"Transparent";PropertyChanged?.Invoke(this,new(nameof(Indicator)));}
}
