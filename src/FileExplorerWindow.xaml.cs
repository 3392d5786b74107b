/*
 * A WPF window that browses folders, drives, favorite folders and recently opened files, keeping a
 * list of visited locations for back and forward. Each load bumps a generation counter, lists the
 * location on a worker thread, and shows the result only if no newer load or close happened
 * meanwhile. Thumbnails are then fetched one entry at a time under a cancellation token that the
 * next load replaces. Favorites and recent files are read from a JSON preferences file at startup,
 * cleaned up, and rewritten after each change.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DockLite;

/// <summary>
/// Thumbnail raises PropertyChanged so a bound list updates when an image arrives after the entries
/// are already shown.
/// </summary>
public sealed record ExplorerEntry(string Name,string Path,bool IsDirectory,string Kind):INotifyPropertyChanged
{
    private ImageSource? thumbnail;
    public string Symbol=>IsDirectory?"▣":"▤";
    public ImageSource? Thumbnail{get=>thumbnail;set{thumbnail=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Thumbnail)));}}
    public event PropertyChangedEventHandler? PropertyChanged;
}
public partial class FileExplorerWindow:Window
{
    /// <summary>
    /// The empty string stands for the home view, so history starts there; historyIndex points at
    /// the current location.
    /// </summary>
    private readonly List<string> history=new(){""}; private int historyIndex;
    /// <summary>
    /// generation identifies the latest load: a worker or await that sees a different value drops
    /// its result.
    /// </summary>
    private int generation; private bool closed; private CancellationTokenSource imageCancellation=new();
    private string Current=>history[historyIndex];
    private List<ExplorerEntry> entries=new();
    private ExplorerPreferences preferences=new();
    private readonly string preferencesPath;
    public FileExplorerWindow(ResourceDictionary resources,string? preferencesFile=null)
    {
        preferencesPath=preferencesFile??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"DockLite","explorer.json");
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        // Clamps the window so it never exceeds the screen's work area.
        Width=Math.Min(Width,SystemParameters.WorkArea.Width);Height=Math.Min(Height,SystemParameters.WorkArea.Height);
        // A missing, unreadable or malformed file leaves the default preferences in place.
        try{if(File.Exists(preferencesPath))preferences=JsonSerializer.Deserialize<ExplorerPreferences>(File.ReadAllText(preferencesPath))??new();}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){}
        // JSON can set either list to null, which would break the Where calls below.
        preferences.Favorites??=new();preferences.Recent??=new();
        // Keeps the first 100 fully qualified, case-insensitively distinct paths; for example
        // "docs", "C:\A" and "c:\a" reduce to just "C:\A".
        preferences.Favorites=preferences.Favorites.Where(p=>!string.IsNullOrWhiteSpace(p)&&Path.IsPathFullyQualified(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        preferences.Recent=preferences.Recent.Where(p=>!string.IsNullOrWhiteSpace(p)&&Path.IsPathFullyQualified(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList();
        // Bumping generation on close makes a running enumeration stop and any pending load
        // discard its result.
        Closed+=(_,_)=>{closed=true;generation++;imageCancellation.Cancel();imageCancellation.Dispose();};
        // The load is not awaited; with history at "" it shows the home view.
        BuildSidebar();LoadAsync();
    }
    private static IEnumerable<ExplorerEntry> CommonFolders()
    {
        foreach(var(name,folder)in new[]{("Desktop",Environment.SpecialFolder.DesktopDirectory),("Documents",Environment.SpecialFolder.MyDocuments),("Pictures",Environment.SpecialFolder.MyPictures),("Music",Environment.SpecialFolder.MyMusic),("Videos",Environment.SpecialFolder.MyVideos),("User folder",Environment.SpecialFolder.UserProfile)})
        {
            string path=Environment.GetFolderPath(folder);
            if(Directory.Exists(path))yield return new(name,path,true,"Folder");
        }
        // Downloads is derived from the user profile path and listed only when it exists.
        string downloads=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
        if(Directory.Exists(downloads))yield return new("Downloads",downloads,true,"Folder");
    }
    private void BuildSidebar()
    {
        Sidebar.Children.Clear();Link("⌂ Home","");
        void Heading(string title)=>Sidebar.Children.Add(new TextBlock{Text=title,Margin=new(6,12,0,4)});
        void Link(string title,string path)
        {
            var button=new Button{Content=title,ToolTip=path};button.Click+=(_,_)=>Navigate(path);Sidebar.Children.Add(button);
        }
        Heading("Favorites");foreach(var path in preferences.Favorites.Take(100))Link(FavoriteName(path),path);
        Heading("Folders");foreach(var folder in CommonFolders())Link(folder.Name,folder.Path);
        Heading("Drives");foreach(var drive in DriveInfo.GetDrives())Link(drive.Name,drive.Name);
    }
    /// <summary>
    /// Trailing separators are trimmed so "C:\Projects\" shows "Projects"; a root such as "C:\"
    /// yields an empty name, so the full path is shown instead.
    /// </summary>
    private static string FavoriteName(string path)=>Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))is {Length:>0}s?s:path;
    private void Navigate(string path)
    {
        // The empty home path is not passed to GetFullPath.
        if(path.Length>0)
            try{path=Path.GetFullPath(path);}
            catch(Exception ex) when(ex is ArgumentException or NotSupportedException or PathTooLongException){Status.Text=ex.Message;return;}
        // Navigating to the current location (ignoring case) only reloads; otherwise forward
        // entries are dropped, e.g. ["", "C:\A", "C:\B"] at index 1 going to "C:\C" becomes ["",
        // "C:\A", "C:\C"] at index 2.
        if(!string.Equals(Current,path,StringComparison.OrdinalIgnoreCase))
        {
            history.RemoveRange(historyIndex+1,history.Count-historyIndex-1);
            history.Add(path);historyIndex++;
        }
        Search.Clear();LoadAsync();
    }
    private async Task LoadAsync()
    {
        int request=++generation;
        // Cancels thumbnail loading for the previous listing before issuing a fresh token for this
        // one.
        imageCancellation.Cancel();imageCancellation.Dispose();imageCancellation=new();var imageToken=imageCancellation.Token;
        string path=Current;Address.Text=path;Back.IsEnabled=historyIndex>0;Forward.IsEnabled=historyIndex<history.Count-1;
        entries=new();Entries.ItemsSource=entries;Status.Text="Loading…";
        // Copies the lists so the worker thread never reads lists the UI thread may change.
        string[]favorites=preferences.Favorites.ToArray();string[]recent=preferences.Recent.ToArray();
        try
        {
            var loaded=await Task.Run(()=>
            {
                // Home view: common folders, existing favorites, drives, then up to 30 recent
                // files that still exist.
                if(path.Length==0)
                    return CommonFolders()
                        .Concat(favorites.Where(Directory.Exists).Select(p=>new ExplorerEntry(FavoriteName(p),p,true,"Favorite")))
                        .Concat(DriveInfo.GetDrives().Select(d=>new ExplorerEntry(d.Name,d.Name,true,"Drive")))
                        .Concat(recent.Where(File.Exists).Take(30).Select(p=>new ExplorerEntry(Path.GetFileName(p),p,false,"Recent file")))
                        .ToList();
                var list=new List<ExplorerEntry>();
                foreach(var child in Directory.EnumerateFileSystemEntries(path))
                {
                    // generation is changed on the UI thread, so it is read with Volatile to stop
                    // enumerating as soon as a newer load starts.
                    if(request!=Volatile.Read(ref generation))break;
                    try
                    {
                        var attrs=File.GetAttributes(child);
                        // Hidden and system items are skipped; an item whose attributes cannot be
                        // read is skipped without failing the listing.
                        if((attrs&(FileAttributes.Hidden|FileAttributes.System))!=0)continue;
                        bool directory=(attrs&FileAttributes.Directory)!=0;
                        list.Add(new ExplorerEntry(Path.GetFileName(child),child,directory,directory?"Folder":Path.GetExtension(child)));
                    }
                    catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
                    // Caps the listing at 5,000 entries; Filter reports when the cap is reached.
                    if(list.Count>=5000)break;
                }
                // Folders sort before files, then names sort case-insensitively.
                return list.OrderByDescending(e=>e.IsDirectory).ThenBy(e=>e.Name,StringComparer.OrdinalIgnoreCase).ToList();
            });
            if(closed||request!=generation)return;
            entries=loaded;Filter();
            _ = LoadImagesAsync(loaded,imageToken);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Failure to open the location itself lands here; the message is shown only if this
            // load is still current.
            if(!closed&&request==generation)Status.Text="Cannot open this location: "+ex.Message;
        }
    }

    private async Task LoadImagesAsync(IReadOnlyList<ExplorerEntry> items,CancellationToken token)
    {
        try
        {
            foreach(var entry in items)
            {
                var image=await ExplorerImages.LoadAsync(entry.Path,token);
                // Checked after each await because the window may have closed or a newer load may
                // have started meanwhile.
                if(closed||token.IsCancellationRequested)return;
                entry.Thumbnail=image;
            }
        }
        catch(OperationCanceledException){}
    }
    private void Filter()
    {
        // Returns early while the named controls are still null.
        if(Entries==null||Status==null)return;
        var visible=entries.Where(e=>e.Name.Contains(Search.Text,StringComparison.OrdinalIgnoreCase)).ToList();
        Entries.ItemsSource=visible;
        // The 5,000 notice tests the unfiltered list, so it still shows while a search narrows the
        // visible items.
        Status.Text=$"{visible.Count} items · Click a folder to browse or a file to open."+(entries.Count>=5000?" Showing the first 5,000 entries.":"")+(Current.Length==0?" Recent files are files opened here.":"");
    }
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);
            // Writing to a temporary file and then moving it over the target replaces the old
            // preferences only after the new content is fully written.
            string temp=preferencesPath+".tmp";
            File.WriteAllText(temp,JsonSerializer.Serialize(preferences));File.Move(temp,preferencesPath,true);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { Status.Text="Could not save explorer preferences: "+ex.Message; }
    }
    private void Entry_Click(object sender,RoutedEventArgs e){if(sender is Button {Tag:ExplorerEntry entry})
        {
            if(entry.IsDirectory){Navigate(entry.Path);return;}
            try
            {
                Process.Start(new ProcessStartInfo(entry.Path){UseShellExecute=true});
                // Only files that started without throwing reach this point; the path moves to the
                // front without duplicates, capped at 30.
                preferences.Recent.RemoveAll(p=>string.Equals(p,entry.Path,StringComparison.OrdinalIgnoreCase));
                preferences.Recent.Insert(0,entry.Path);preferences.Recent=preferences.Recent.Take(30).ToList();Save();
            }catch(Exception ex){Status.Text="Could not open file: "+ex.Message;}
        }}
    private void Favorite_Click(object sender,RoutedEventArgs e){
        if(Current.Length==0||!Directory.Exists(Current)){Status.Text="Open a folder first to favorite it.";return;}
        // Toggles the favorite: removes the current folder if present, otherwise adds it.
        if(preferences.Favorites.RemoveAll(p=>string.Equals(p,Current,StringComparison.OrdinalIgnoreCase))==0)preferences.Favorites.Add(Current);
        Save();BuildSidebar();
    }
    /// <summary>
    /// Back and Forward only move the index, leaving the history list intact.
    /// </summary>
    private void Back_Click(object sender,RoutedEventArgs e){if(historyIndex>0){historyIndex--;Search.Clear();LoadAsync();}}
    private void Forward_Click(object sender,RoutedEventArgs e){if(historyIndex<history.Count-1){historyIndex++;Search.Clear();LoadAsync();}}
    /// <summary>
    /// At a drive root GetParent returns null, so Up goes to the home view.
    /// </summary>
    private void Up_Click(object sender,RoutedEventArgs e){if(Current.Length>0)Navigate(Directory.GetParent(Current)?.FullName??"");}
    private void Home_Click(object sender,RoutedEventArgs e)=>Navigate("");
    /// <summary>
    /// Rebuilding the sidebar also picks up drives added or removed since the last build.
    /// </summary>
    private void Refresh_Click(object sender,RoutedEventArgs e){BuildSidebar();LoadAsync();}
    private void Address_KeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter){Navigate(Address.Text.Trim());e.Handled=true;}}
    private void Search_Changed(object sender,TextChangedEventArgs e)=>Filter();
}
/// <summary>
/// Serialized shape of the preferences file.
/// </summary>
public sealed class ExplorerPreferences{public List<string> Favorites{get;set;}=new();public List<string> Recent{get;set;}=new();}
