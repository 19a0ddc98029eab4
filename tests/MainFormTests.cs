[assembly: Xunit.CollectionBehavior(DisableTestParallelization=true)]
namespace KantanBroadcast.Tests;
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public sealed class MainFormTests : IDisposable
{
    private readonly string dir=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"kb-test-"+Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(dir,true); }

    private string NewFile(string name,byte[] bytes=null) { var f=Path.Combine(dir,name); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllBytes(f,bytes??new byte[0]); return f; }

    /// <summary>A silent 8 kHz, 8-bit mono .wav of the given length.</summary>
    internal static byte[] Wav(double seconds)
    {
        int size=(int)(8000*seconds); var s=new MemoryStream(); var w=new BinaryWriter(s);
        w.Write("RIFF".ToCharArray()); w.Write(36+size); w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8); w.Write("data".ToCharArray()); w.Write(size); w.Write(new byte[size]);
        return s.ToArray();
    }

    private MainForm FormWithSongs(params double[] seconds)
    {
        var form=new MainForm(dir);
        form.Register(seconds.Select((s,i)=>NewFile("song"+i+".wav",Wav(s))),true); return form;
    }

    [Fact]
    public void WhatTheWindowSavesComesBackAtTheNextLoad()
    {
        using (var form=new MainForm(dir))
        {
            form.Show(); form.AddPage("入場"); form.Register(new[]{NewFile("a.mp3")},true);
            form.Data.inkDocuments["x"]=new() { new InkStrokeData{points=new() { new InkPointData{x=.5F,y=.25F} },color=7} };
            form.WindowState=FormWindowState.Normal; form.Size=new Size(1000,700); form.Close();
        }
        var data=new MainForm(dir).Data;
        Assert.Equal(new[]{"操作練習","本番用","入場"},data.pages.Select(p=>p.name));
        Assert.Equal(2,data.currentPage);
        Assert.Equal(Path.Combine(dir,"a.mp3"),data.pages[2].songs.Single().path);
        Assert.Equal(.25F,data.inkDocuments["x"][0].points[0].y);
        Assert.Equal(1000,data.windowWidth);
        Assert.True(data.splitterRatio>0);
    }

    [Fact]
    public void AnUnreadableFileGivesTheTwoDefaultPages()
    {
        File.WriteAllText(Path.Combine(dir,"broadcast-data.json"),"{ not json");
        Assert.Equal(new[]{"操作練習","本番用"},new MainForm(dir).Data.pages.Select(p=>p.name));
    }

    [Fact]
    public void ADroppedFolderAddsOnlyItsSongsToTheCurrentPageAsCopies()
    {
        NewFile("drop/a.mp3"); NewFile("drop/b.txt");
        var form=new MainForm(dir); form.ShowPage(1); form.CopyBox.Checked=true;
        form.Register(new[]{Path.Combine(dir,"drop")},true);
        var item=form.Data.pages[1].songs.Single();
        Assert.Equal("a.mp3",item.name);
        Assert.Equal(Path.Combine(dir,"放送素材","a.mp3"),item.path);
        Assert.True(File.Exists(item.path));
        Assert.Empty(form.Data.pages[0].songs);
        Assert.Empty(form.Data.pages[1].displays);
    }

    [Fact]
    public void PagesAreAddedRenamedAndDeletedUnlessLocked()
    {
        var form=new MainForm(dir); var pages=form.Data.pages;
        form.AddPage(""); form.AddPage("閉会式");
        Assert.Equal(3,pages.Count); Assert.Equal(2,form.Data.currentPage);
        form.RenamePage("開会式"); Assert.Equal("開会式",pages[2].name);
        form.LockBox.Checked=true;
        form.AddPage("x"); form.RenamePage("y"); form.DeletePage();
        Assert.Equal(new[]{"操作練習","本番用","開会式"},pages.Select(p=>p.name));
        form.LockBox.Checked=false;
        form.DeletePage(); form.DeletePage(); form.DeletePage();
        Assert.Equal("操作練習",pages.Single().name);
    }

    [Fact]
    public void EnterPlaysAndStopsSpaceOnlyStopsAndASongEndStopsTheWindow()
    {
        using var form=FormWithSongs(60,.3);
        form.HandleKey(Keys.Space); Assert.NotEqual("playing",form.Player.Mode);
        form.HandleKey(Keys.Enter); Assert.Equal("playing",form.Player.Mode); Assert.True(form.Playing);
        form.HandleKey(Keys.Enter); Assert.Equal("stopped",form.Player.Mode); Assert.False(form.Playing);
        form.HandleKey(Keys.Enter); form.HandleKey(Keys.Space); Assert.Equal("stopped",form.Player.Mode); Assert.False(form.Playing);
        form.HandleKey(Keys.Right); form.HandleKey(Keys.Enter); Assert.True(form.Playing);
        System.Threading.Thread.Sleep(500); Application.DoEvents();
        Assert.False(form.Playing);
    }

    [Fact]
    public void VolumeKeysStopAtTheEndsAndPagesStayWhileASongPlays()
    {
        using var form=FormWithSongs(60);
        for (int i=0;i<60;i++) form.HandleKey(Keys.Up);
        Assert.Equal(100,form.Volume);
        for (int i=0;i<60;i++) form.HandleKey(Keys.Down);
        Assert.Equal(0,form.Volume);
        form.HandleKey(Keys.Enter); form.HandleKey(Keys.Shift|Keys.Down);
        Assert.Equal(0,form.Data.currentPage);
        form.HandleKey(Keys.Enter); form.HandleKey(Keys.Shift|Keys.Down);
        Assert.Equal(1,form.Data.currentPage);
    }

    private MainForm FormShowing(string name,byte[] bytes)
    {
        var form=new MainForm(dir); form.Register(new[]{NewFile(name,bytes)},false); form.Show(); form.ShowDisplay(0); form.Viewer.Mode=InkMode.Pen; return form;
    }

    private static byte[] Png(int width,int height) { using var image=new Bitmap(width,height); var s=new MemoryStream(); image.Save(s,ImageFormat.Png); return s.ToArray(); }

    private static void Mouse(InkViewer viewer,string what,int x,int y)
    {
        typeof(InkViewer).GetMethod("OnMouse"+what,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(viewer,new object[]{new MouseEventArgs(MouseButtons.Left,1,x,y,0)});
    }

    private static void Draw(InkViewer viewer,int x,int y) { Mouse(viewer,"Down",x,y); Mouse(viewer,"Move",x+10,y+2); Mouse(viewer,"Up",x+10,y+2); }

    [Fact]
    public void PenStrokesOnAShownImageAreKeptUnderItsIdAndPressesOutsideItAddNothing()
    {
        string id;
        using (var form=FormShowing("wide.png",Png(200,20)))
        {
            var viewer=form.Viewer; id=form.Data.pages[0].displays[0].id;
            Draw(viewer,viewer.Width/4,2); Draw(viewer,viewer.Width/2,viewer.ClientSize.Height-4);
            var stroke=form.Data.inkDocuments[id].Single();
            Assert.All(stroke.points,p=>{ Assert.InRange(p.x,0,1); Assert.InRange(p.y,0,1); });
            form.Close();
        }
        Assert.Single(new MainForm(dir).Data.inkDocuments[id]);
    }

    [Fact]
    public void TheEraserRemovesTheStrokeItTouchesAndUndoTheNewest()
    {
        using var form=FormShowing("wide.png",Png(200,20)); var viewer=form.Viewer; int w=viewer.Width;
        Draw(viewer,w/8,2); Draw(viewer,w/2,2); Draw(viewer,w*7/8-10,2);
        var middle=viewer.Strokes[1];
        viewer.Mode=InkMode.Eraser; Mouse(viewer,"Down",w/8,2); Mouse(viewer,"Up",w/8,2);
        Assert.Equal(2,viewer.Strokes.Count);
        viewer.UndoInk();
        Assert.Same(middle,form.Data.inkDocuments.Values.Single().Single());
    }

    [Fact]
    public void APdfShowsPageByPageEachWithItsOwnInkAndAnUnreadableFileShowsNothing()
    {
        var pdf="%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n"+
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>>endobj\n4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";
        using var form=FormShowing("guide.pdf",System.Text.Encoding.ASCII.GetBytes(pdf)); var viewer=form.Viewer;
        Assert.True(viewer.Image.Width>viewer.Image.Height);
        Draw(viewer,viewer.Width/2,2);
        form.HandleKey(Keys.PageDown);
        Assert.True(viewer.Image.Width<viewer.Image.Height); Assert.Empty(viewer.Strokes);
        Draw(viewer,viewer.Width/2,2);
        Assert.Equal(2,form.Data.inkDocuments.Count);
        form.Register(new[]{NewFile("broken.png",new byte[]{1,2,3})},false); form.ShowDisplay(1);
        Assert.Null(viewer.Image);
    }

    [Fact]
    public void LiveModeGoesTopmostAndBorderlessAndTakesDownOnlyAConnectedWifiUntilItEnds()
    {
        var wifi=NewFile("wifi",System.Text.Encoding.ASCII.GetBytes("School-WiFi"));
        Environment.SetEnvironmentVariable("NETSH_WIFI_FILE",wifi);
        Environment.SetEnvironmentVariable("PATH",AppDomain.CurrentDomain.BaseDirectory+Path.PathSeparator+Environment.GetEnvironmentVariable("PATH"));
        using var form=new MainForm(dir); form.Register(new[]{NewFile("a.png",Png(20,10))},false); form.Show();
        form.HandleKey(Keys.F1); Assert.Null(form.Viewer.Image);
        form.LiveBox.Checked=true;
        Assert.True(form.TopMost); Assert.Equal(FormBorderStyle.None,form.FormBorderStyle);
        Assert.Equal("電源・スリープボタン：一時的に無効",form.Live.PowerButtonMessage);
        Assert.Equal("",File.ReadAllText(wifi));
        form.HandleKey(Keys.F1); Assert.NotNull(form.Viewer.Image);
        form.LiveBox.Checked=false;
        Assert.False(form.TopMost); Assert.Equal(FormBorderStyle.Sizable,form.FormBorderStyle);
        Assert.Equal("School-WiFi",File.ReadAllText(wifi).Trim());
        File.WriteAllText(wifi,""); form.LiveBox.Checked=true; form.LiveBox.Checked=false;
        Assert.Equal("",File.ReadAllText(wifi));
    }

    [Fact]
    public void HelpHoldsFiveTabsAndClosesByItsButton()
    {
        var help=new HelpForm(); help.Show();
        Assert.Equal(5,help.Controls.OfType<TabControl>().Single().TabPages.Count);
        help.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b=>b.Text=="閉じる").PerformClick();
        Assert.True(help.IsDisposed);
    }
}
