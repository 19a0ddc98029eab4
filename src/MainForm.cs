namespace KantanBroadcast;
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    private readonly Label message=new Label{AutoSize=true,ForeColor=Color.Firebrick,Margin=new Padding(8,8,0,0)},liveLabel=new Label{AutoSize=true,Margin=new Padding(4,8,0,0)};
    private readonly Button[] pageButtons;
    internal readonly AudioPlayer Player=new AudioPlayer();
    private readonly Button playButton;
    private readonly LevelMeter meter=new LevelMeter{Size=new Size(56,30),Margin=new Padding(8,4,8,0)};
    private readonly Label volumeLabel=new Label{AutoSize=true,Margin=new Padding(8,10,0,0)},timeLabel=new Label{AutoSize=true,Text="0:00",Margin=new Padding(0,10,0,0)};
    private readonly Timer playTimer=new Timer{Interval=100};
    private int songIndex;
    private bool ducked,started;
    internal int Volume { get; private set; }=80;
    internal bool Playing { get; private set; }
    internal readonly InkViewer Viewer=new InkViewer{Dock=DockStyle.Fill,BackColor=Color.DimGray};
    private readonly Panel viewerHost=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.DimGray};
    private readonly Label pageLabel=new Label{AutoSize=true,Margin=new Padding(4,8,8,0)};
    private readonly Button fitButton;
    private FileItem shownItem;
    private List<string> shownPages;
    private int shownPage;
    private string inkKey;
    internal readonly LiveModeController Live=new LiveModeController();
    private readonly LiveScreenController screen=new LiveScreenController();
    internal readonly CheckBox LiveBox=new CheckBox{Text="本番モード",Appearance=Appearance.Button,AutoSize=true};
    private readonly Timer liveTimer=new Timer{Interval=3000};
    private FormBorderStyle savedBorder;
    private FormWindowState savedState;
    private Rectangle savedBounds;

    public MainForm(string folder)
    {
        this.folder=folder; dataFile=Path.Combine(folder,"broadcast-data.json"); Data=LoadData(dataFile);
        Text="らくらく放送がかり"; Font=new Font("Yu Gothic UI",10F); MinimumSize=new Size(900,600);
        Size=new Size(Math.Max(Data.windowWidth,MinimumSize.Width),Math.Max(Data.windowHeight,MinimumSize.Height)); StartPosition=FormStartPosition.CenterScreen;
        if (Data.windowMaximized) WindowState=FormWindowState.Maximized;
        pageButtons=new[]{Tool("ページ追加",(_,__)=>AddPage(Ask("新しいページの名前",""))),Tool("名前変更",(_,__)=>RenamePage(Ask("ページの名前",Page.name))),
            Tool("ページ削除",(_,__)=>{ if (MessageBox.Show(this,"「"+Page.name+"」を削除しますか？",Text,MessageBoxButtons.YesNo)==DialogResult.Yes) DeletePage(); })};
        var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(6)};
        top.Controls.Add(new Label{Text="ページ",AutoSize=true,Margin=new Padding(3,8,0,0)}); top.Controls.Add(pageBox); top.Controls.AddRange(pageButtons);
        top.Controls.AddRange(new Control[]{LockBox,CopyBox,LiveBox,liveLabel,Tool("使い方",(_,__)=>{ using var help=new HelpForm(); help.ShowDialog(this); }),message});
        pageBox.SelectedIndexChanged+=(_,__)=>{ if (pageBox.SelectedIndex>=0&&pageBox.SelectedIndex!=Data.currentPage) ShowPage(pageBox.SelectedIndex); };
        LockBox.Checked=Data.pageManagementLocked;
        LockBox.CheckedChanged+=(_,__)=>{ Data.pageManagementLocked=LockBox.Checked; EnablePageButtons(); Save(); };
        playButton=Tool("再生",(_,__)=>TogglePlay());
        var controls=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(4)};
        controls.Controls.AddRange(new Control[]{playButton,Tool("緊急停止",(_,__)=>EmergencyStop()),volumeLabel,meter,timeLabel});
        // Docking runs in reverse add order, so the fill control is added first and gets what is left.
        Side(split.Panel1,"曲（ファイル・フォルダをドロップして登録）",songList,true);
        split.Panel1.Controls.Add(controls);
        fitButton=Tool("",(_,__)=>{ Data.viewerFit=Data.viewerFit=="width"?"length":"width"; Save(); Fit(); });
        var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(4)};
        bar.Controls.AddRange(new Control[]{Tool("前のページ",(_,__)=>MovePage(-1)),Tool("次のページ",(_,__)=>MovePage(1)),pageLabel,fitButton,
            Tool("ペン",(_,__)=>Viewer.Mode=InkMode.Pen),Tool("消しゴム",(_,__)=>Viewer.Mode=InkMode.Eraser),Tool("手書きオフ",(_,__)=>Viewer.Mode=InkMode.Off),
            Tool("色",(_,__)=>{ using var dialog=new ColorDialog{Color=Viewer.InkColor}; if (dialog.ShowDialog(this)==DialogResult.OK) Viewer.InkColor=dialog.Color; }),
            Tool("元に戻す",(_,__)=>Viewer.UndoInk()),Tool("全消去",(_,__)=>Viewer.ClearInk())});
        viewerHost.Controls.Add(Viewer); split.Panel2.Controls.Add(viewerHost); split.Panel2.Controls.Add(bar);
        displayList.Dock=DockStyle.Top; displayList.Height=150;
        Side(split.Panel2,"表示素材（ファイル・フォルダをドロップして登録）",displayList,false);
        viewerHost.Resize+=(_,__)=>Fit();
        // The wheel reaches the form from the viewer on Windows and directly under Mono, so it is taken here by the pointer's place.
        MouseWheel+=(_,e)=>{ if (Data.viewerFit!="width"&&viewerHost.ClientRectangle.Contains(viewerHost.PointToClient(MousePosition))) MovePage(e.Delta<0?1:-1); };
        Viewer.InkChanged=()=>{ if (inkKey!=null&&!Data.inkDocuments.ContainsKey(inkKey)) Data.inkDocuments[inkKey]=Viewer.Strokes; Save(); };
        Controls.Add(split); Controls.Add(top);
        playTimer.Tick+=(_,__)=>Tick(); playTimer.Start();
        LiveBox.CheckedChanged+=(_,__)=>SetLive(LiveBox.Checked);
        liveTimer.Tick+=(_,__)=>{ screen.KeepAppInFront(this); Live.RefreshMute(); };
        ChangeVolume(0); EnablePageButtons(); RefreshPages(); ShowDisplayPage();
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

    private void Save() { File.WriteAllText(dataFile,new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Serialize(Data)); }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        int distance=Data.splitterRatio>0?(int)(Data.splitterRatio*split.Width):Data.splitterDistance>0?Data.splitterDistance:split.Width/2;
        split.SplitterDistance=Math.Max(split.Panel1MinSize,Math.Min(split.Width-split.Panel2MinSize-split.SplitterWidth,distance));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e); LiveBox.Checked=false;
        var bounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
        Data.windowWidth=bounds.Width; Data.windowHeight=bounds.Height; Data.windowMaximized=WindowState==FormWindowState.Maximized;
        Data.splitterDistance=split.SplitterDistance; Data.splitterRatio=split.SplitterDistance/(double)Math.Max(1,split.Width);
        Save(); playTimer.Stop(); Player.Dispose(); Live.Dispose();
    }

    private void RefreshPages()
    {
        pageBox.Items.Clear(); foreach (var page in Data.pages) pageBox.Items.Add(page.name);
        ShowPage(Data.currentPage);
    }

    internal void ShowPage(int index)
    {
        Data.currentPage=index; pageBox.SelectedIndex=index; songIndex=0; FillLists(); Save();
        Player.Preload(Page.songs.Select(s=>s.path)); Stopped();
    }

    private void FillLists()
    {
        Fill(songList,Page.songs,SelectSong); SelectSong(songIndex);
        Fill(displayList,Page.displays,ShowDisplay);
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

    protected override bool ProcessCmdKey(ref Message msg,Keys keyData) { return HandleKey(keyData)||base.ProcessCmdKey(ref msg,keyData); }

    // A focused button clicks when Space or Enter is released, so those releases never reach it.
    protected override bool ProcessKeyPreview(ref Message m)
    {
        var key=(Keys)(int)m.WParam&Keys.KeyCode;
        return m.Msg==0x101&&(key==Keys.Space||key==Keys.Enter)||base.ProcessKeyPreview(ref m);
    }

    /// <summary>
    /// Runs before the focused control sees the key, so a focused button never takes Enter or Space.
    /// </summary>
    internal bool HandleKey(Keys key)
    {
        switch (key)
        {
            case Keys.Enter: TogglePlay(); return true;
            case Keys.Space: EmergencyStop(); return true;
            case Keys.Left: SelectSong(songIndex-1); return true;
            case Keys.Right: SelectSong(songIndex+1); return true;
            case Keys.Up: ChangeVolume(2); return true;
            case Keys.Down: ChangeVolume(-2); return true;
            case Keys.D: ducked=!ducked; ChangeVolume(0); return true;
            case >=Keys.F1 and <=Keys.F9 when LiveBox.Checked: ShowDisplay(key-Keys.F1); return true;
            case Keys.PageUp: MovePage(-1); return true;
            case Keys.PageDown: MovePage(1); return true;
            case Keys.Shift|Keys.Up: if (!Playing&&Data.currentPage>0) ShowPage(Data.currentPage-1); return true;
            case Keys.Shift|Keys.Down: if (!Playing&&Data.currentPage<Data.pages.Count-1) ShowPage(Data.currentPage+1); return true;
        }
        return false;
    }

    private void SelectSong(int index)
    {
        songIndex=Math.Max(0,Math.Min(Page.songs.Count-1,index));
        for (int i=0;i<songList.Controls.Count;i++) songList.Controls[i].BackColor=i==songIndex?Color.FromArgb(255,226,150):Color.White;
    }

    private void TogglePlay()
    {
        if (Playing) { Player.Stop(); Stopped(); return; }
        if (songIndex>=Page.songs.Count) return;
        try { Player.Open(Page.songs[songIndex].path); ChangeVolume(0); Player.PlayFromStart(); }
        catch (Exception e) { message.Text=e.Message; return; }
        Playing=true; started=false; meter.Moving=true; playButton.Text="停止"; message.Text="";
    }

    private void EmergencyStop() { Player.Stop(); Stopped(); }

    private void Stopped() { Playing=false; meter.Moving=false; meter.Invalidate(); playButton.Text="再生"; }

    private void ChangeVolume(int step)
    {
        Volume=Math.Max(0,Math.Min(100,Volume+step));
        // Ducking plays at a third of the set volume, so D again returns to it unchanged.
        Player.SetVolume(ducked?Volume/3:Volume); volumeLabel.Text="音量 "+Volume+"%"+(ducked?"（ダッキング中）":"");
    }

    private void Tick()
    {
        if (!Playing) return;
        var mode=Player.Mode;
        // A player may pass other states before it plays, so only "stopped" or leaving "playing" ends the song.
        if (mode=="playing") started=true; else if (started||mode=="stopped") { Stopped(); return; }
        meter.Frame=(meter.Frame+1)%5; meter.Invalidate();
        var t=TimeSpan.FromMilliseconds(Player.Position); timeLabel.Text=(int)t.TotalMinutes+":"+t.Seconds.ToString("00");
    }

    private void SetLive(bool on)
    {
        if (on)
        {
            savedBorder=FormBorderStyle; savedState=WindowState; savedBounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
            Live.Enable(); screen.HideTaskbars();
            FormBorderStyle=FormBorderStyle.None; WindowState=FormWindowState.Normal; Bounds=Screen.FromControl(this).Bounds; TopMost=true;
            liveTimer.Start(); liveLabel.Text=Live.PowerButtonMessage;
        }
        else
        {
            liveTimer.Stop(); Live.Disable(); screen.RestoreTaskbars();
            TopMost=false; FormBorderStyle=savedBorder; Bounds=savedBounds; WindowState=savedState; liveLabel.Text="";
        }
    }

    internal void ShowDisplay(int index)
    {
        if (index<0||index>=Page.displays.Count) return;
        shownItem=Page.displays[index]; shownPages=null; shownPage=0; ShowDisplayPage();
    }

    private void MovePage(int step)
    {
        if (shownPages==null||shownPage+step<0||shownPage+step>=shownPages.Count) return;
        shownPage+=step; ShowDisplayPage();
    }

    private void ShowDisplayPage()
    {
        var old=Viewer.Image; Viewer.Image=null; old?.Dispose(); Viewer.Strokes=new List<InkStrokeData>(); inkKey=null; pageLabel.Text="";
        if (shownItem!=null)
            try
            {
                bool pdf=Path.GetExtension(shownItem.path).Equals(".pdf",StringComparison.OrdinalIgnoreCase);
                shownPages??=pdf?PdfPages(shownItem):new List<string>{shownItem.path};
                // Copied from memory, so the file stays free to be replaced while it is shown.
                using (var stream=new MemoryStream(File.ReadAllBytes(shownPages[shownPage]))) using (var image=Image.FromStream(stream)) Viewer.Image=new Bitmap(image);
                inkKey=pdf?shownItem.id+"#"+(shownPage+1):shownItem.id;
                if (Data.inkDocuments.TryGetValue(inkKey,out var strokes)) Viewer.Strokes=strokes;
                if (pdf) pageLabel.Text=(shownPage+1)+" / "+shownPages.Count;
                message.Text="";
            }
            catch (Exception) { message.Text="「"+shownItem.name+"」を表示できませんでした。"; shownItem=null; shownPages=null; }
        Fit(); Viewer.Invalidate();
    }

    /// <summary>
    /// Turns a PDF into one PNG a page with Poppler's pdftoppm, once per item, under the temp folder.
    /// </summary>
    private List<string> PdfPages(FileItem item)
    {
        var dir=Path.Combine(Path.GetTempPath(),"KantanBroadcast",item.id);
        if (!Directory.Exists(dir)||Directory.GetFiles(dir,"*.png").Length==0)
        {
            Directory.CreateDirectory(dir);
            var tool=Path.Combine(folder,"PDF表示部品","pdftoppm.exe"); if (!File.Exists(tool)) tool="pdftoppm";
            using var process=Process.Start(new ProcessStartInfo(tool,"-r 150 -png \""+item.path+"\" \""+Path.Combine(dir,"page")+"\"")
                {UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true});
            process.StandardError.ReadToEnd(); process.WaitForExit();
            if (process.ExitCode!=0) { Directory.Delete(dir,true); throw new IOException(); }
        }
        return Directory.GetFiles(dir,"*.png").OrderBy(f=>f,StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// "length" fits the whole page in the viewer; "width" fits the page's width and scrolls.
    /// </summary>
    private void Fit()
    {
        bool width=Data.viewerFit=="width"; fitButton.Text=width?"表示：用紙幅":"表示：用紙長";
        if (!width||Viewer.Image==null) { viewerHost.AutoScrollPosition=Point.Empty; Viewer.Dock=DockStyle.Fill; return; }
        int w=viewerHost.ClientSize.Width-SystemInformation.VerticalScrollBarWidth;
        Viewer.Dock=DockStyle.None; Viewer.Bounds=new Rectangle(viewerHost.AutoScrollPosition,new Size(w,w*Viewer.Image.Height/Viewer.Image.Width));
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
        Page.name=name.Trim(); pageBox.Items[Data.currentPage]=Page.name; Save();
    }

    internal void DeletePage()
    {
        if (Data.pageManagementLocked||Data.pages.Count<2) return;
        Data.pages.RemoveAt(Data.currentPage); Data.currentPage=Math.Min(Data.currentPage,Data.pages.Count-1); RefreshPages();
    }
}
