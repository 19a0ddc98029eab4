namespace KantanBroadcast;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;

internal sealed class MainForm : Form
{
    private static readonly string[] SongTypes={".mp3",".wav",".wma",".m4a",".aac"};
    private static readonly string[] DisplayTypes={".jpg",".jpeg",".png",".bmp",".gif",".pdf"};
    private readonly string folder,dataFile;
    internal readonly AppData Data;
    internal readonly CheckBox LockBox=new CheckBox{Text="ページ管理をロック",AutoSize=true};
    internal readonly CheckBox CopyBox=new CheckBox{Text="登録ファイルをアプリ内へコピー",AutoSize=true};
    private readonly ComboBox pageBox=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=200};
    private readonly SplitContainer split=new SplitContainer{Dock=DockStyle.Fill};
    private readonly BufferedFlowLayoutPanel songList=List(),displayList=List();
    private readonly Label message=new Label{AutoSize=true,ForeColor=Color.Firebrick,Margin=new Padding(8,8,0,0)};
    private readonly Button[] pageButtons;

    public MainForm(string folder)
    {
        this.folder=folder; dataFile=Path.Combine(folder,"broadcast-data.json"); Data=LoadData(dataFile);
        Text="らくらく放送がかり"; Font=new Font("Yu Gothic UI",10F); MinimumSize=new Size(900,600);
        Size=new Size(Math.Max(Data.windowWidth,900),Math.Max(Data.windowHeight,600)); StartPosition=FormStartPosition.CenterScreen;
        if (Data.windowMaximized) WindowState=FormWindowState.Maximized;
        pageButtons=new[]{Tool("ページ追加",(_,__)=>AddPage(Ask("新しいページの名前",""))),Tool("名前変更",(_,__)=>RenamePage(Ask("ページの名前",Page.name))),
            Tool("ページ削除",(_,__)=>{ if (MessageBox.Show(this,"「"+Page.name+"」を削除しますか？",Text,MessageBoxButtons.YesNo)==DialogResult.Yes) DeletePage(); })};
        var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(6)};
        top.Controls.Add(new Label{Text="ページ",AutoSize=true,Margin=new Padding(3,8,0,0)}); top.Controls.Add(pageBox); top.Controls.AddRange(pageButtons);
        top.Controls.AddRange(new Control[]{LockBox,CopyBox,Tool("使い方",(_,__)=>{ using var help=new HelpForm(); help.ShowDialog(this); }),message});
        pageBox.SelectedIndexChanged+=(_,__)=>{ if (pageBox.SelectedIndex>=0&&pageBox.SelectedIndex!=Data.currentPage) ShowPage(pageBox.SelectedIndex); };
        LockBox.Checked=Data.pageManagementLocked;
        LockBox.CheckedChanged+=(_,__)=>{ Data.pageManagementLocked=LockBox.Checked; EnablePageButtons(); Save(); };
        Side(split.Panel1,"曲（ファイル・フォルダをドロップして登録）",songList,true);
        Side(split.Panel2,"表示素材（ファイル・フォルダをドロップして登録）",displayList,false);
        Controls.Add(split); Controls.Add(top);
        EnablePageButtons(); RefreshPages();
    }

    private PageData Page { get { return Data.pages[Data.currentPage]; } }

    private static BufferedFlowLayoutPanel List() { return new BufferedFlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,AllowDrop=true,BackColor=Color.White}; }
    private static Button Tool(string text,EventHandler click) { var b=new Button{Text=text,AutoSize=true}; b.Click+=click; return b; }
    private static string Ask(string prompt,string value) { return Interaction.InputBox(prompt,"らくらく放送がかり",value); }

    private void Side(Control panel,string title,BufferedFlowLayoutPanel list,bool songs)
    {
        list.DragEnter+=(_,e)=>e.Effect=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;
        list.DragDrop+=(_,e)=>Register((string[])e.Data.GetData(DataFormats.FileDrop),songs);
        // Item labels follow the list's width, since a top-down flow does not stretch them.
        list.Resize+=(_,__)=>{ foreach (Control c in list.Controls) c.Width=list.ClientSize.Width-8; };
        panel.Controls.Add(list); panel.Controls.Add(new Label{Text=title,Dock=DockStyle.Top,Height=28,TextAlign=ContentAlignment.MiddleLeft});
    }

    private static AppData LoadData(string file)
    {
        AppData data=null;
        try { data=new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Deserialize<AppData>(File.ReadAllText(file)); } catch {}
        if (data==null||data.pages==null||data.pages.Count==0) return AppData.Create();
        foreach (var page in data.pages) { page.songs??=new List<FileItem>(); page.displays??=new List<FileItem>(); }
        data.inkDocuments??=new Dictionary<string,List<InkStrokeData>>();
        data.currentPage=Math.Max(0,Math.Min(data.pages.Count-1,data.currentPage));
        return data;
    }

    internal void Save() { File.WriteAllText(dataFile,new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Serialize(Data)); }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        int distance=Data.splitterRatio>0?(int)(Data.splitterRatio*split.Width):Data.splitterDistance>0?Data.splitterDistance:split.Width/2;
        split.SplitterDistance=Math.Max(split.Panel1MinSize,Math.Min(split.Width-split.Panel2MinSize-split.SplitterWidth,distance));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        var bounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
        Data.windowWidth=bounds.Width; Data.windowHeight=bounds.Height; Data.windowMaximized=WindowState==FormWindowState.Maximized;
        Data.splitterDistance=split.SplitterDistance; Data.splitterRatio=split.SplitterDistance/(double)Math.Max(1,split.Width);
        Save();
    }

    private void RefreshPages()
    {
        pageBox.Items.Clear(); foreach (var page in Data.pages) pageBox.Items.Add(page.name);
        ShowPage(Data.currentPage);
    }

    internal void ShowPage(int index)
    {
        Data.currentPage=index; pageBox.SelectedIndex=index; FillLists(); Save();
    }

    private void FillLists()
    {
        Fill(songList,Page.songs,i=>{});
        Fill(displayList,Page.displays,i=>{});
    }

    private static void Fill(BufferedFlowLayoutPanel list,List<FileItem> items,Action<int> click)
    {
        list.SuspendLayout();
        foreach (Control c in list.Controls.Cast<Control>().ToList()) c.Dispose();
        for (int i=0;i<items.Count;i++)
        {
            int index=i; var label=new Label{Text=(i+1)+". "+items[i].name,AutoSize=false,Height=30,Width=list.ClientSize.Width-8,TextAlign=ContentAlignment.MiddleLeft,Cursor=Cursors.Hand};
            label.Click+=(_,__)=>click(index); list.Controls.Add(label);
        }
        list.ResumeLayout();
    }

    /// <summary>
    /// Folders add their own files of the list's kind, in name order; other files are skipped.
    /// </summary>
    internal void Register(IEnumerable<string> paths,bool songs)
    {
        var types=songs?SongTypes:DisplayTypes; var items=songs?Page.songs:Page.displays;
        foreach (var file in paths.SelectMany(p=>Directory.Exists(p)?Directory.GetFiles(p).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase).ToArray():new[]{p}))
        {
            if (!types.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            var item=new FileItem{id=Guid.NewGuid().ToString("N"),name=Path.GetFileName(file),path=file};
            if (CopyBox.Checked) item.path=CopyIn(file,item.id);
            items.Add(item);
        }
        Save(); FillLists();
    }

    private string CopyIn(string file,string id)
    {
        var dir=Path.Combine(folder,"放送素材"); Directory.CreateDirectory(dir);
        var copy=Path.Combine(dir,Path.GetFileName(file));
        // A file of the same name already there may be another material, so it is never replaced.
        if (File.Exists(copy)) copy=Path.Combine(dir,id+"_"+Path.GetFileName(file));
        File.Copy(file,copy); return copy;
    }

    private void EnablePageButtons() { foreach (var b in pageButtons) b.Enabled=!Data.pageManagementLocked; }

    internal void AddPage(string name)
    {
        if (Data.pageManagementLocked||string.IsNullOrWhiteSpace(name)) return;
        Data.pages.Add(PageData.Create(name.Trim())); Data.currentPage=Data.pages.Count-1; RefreshPages();
    }

    internal void RenamePage(string name)
    {
        if (Data.pageManagementLocked||string.IsNullOrWhiteSpace(name)) return;
        Page.name=name.Trim(); RefreshPages();
    }

    internal void DeletePage()
    {
        if (Data.pageManagementLocked||Data.pages.Count<2) return;
        Data.pages.RemoveAt(Data.currentPage); Data.currentPage=Math.Min(Data.currentPage,Data.pages.Count-1); RefreshPages();
    }
}
