namespace KantanBroadcast;
using System.Collections.Generic;

/// <summary>
/// Saved by JavaScriptSerializer like AppData, so the lowercase names are the keys in the file.
/// </summary>
public sealed class PageData
{
    public string name { get; set; }
    public List<FileItem> songs { get; set; }
    public List<FileItem> displays { get; set; }
    public static PageData Create(string name) { return new PageData{name=name,songs=new List<FileItem>(),displays=new List<FileItem>()}; }
}
