namespace KantanBroadcast.Tests;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public sealed class AudioPlayerTests : IDisposable
{
    private readonly string dir=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"kb-test-"+Guid.NewGuid().ToString("N"))).FullName;
    private readonly AudioPlayer player=new AudioPlayer();
    public void Dispose() { player.Dispose(); Directory.Delete(dir,true); }

    private string Song(string name) { var f=Path.Combine(dir,name); File.WriteAllBytes(f,MainFormTests.Wav(60)); return f; }
    private object Field(string name) { return typeof(AudioPlayer).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(player); }

    [Fact]
    public void PreloadLoadsAtMostFiveSkippingMissingBlankAndRepeatedWithoutUsingASlot()
    {
        var songs=Enumerable.Range(1,6).Select(i=>Song(i+".wav")).ToList();
        player.Preload(new[]{"",songs[0],Path.Combine(dir,"missing.wav"),songs[0],"  "}.Concat(songs.Skip(1)));
        var loaded=(Dictionary<string,object>)Field("preloaded");
        Assert.Equal(songs.Take(5),loaded.Keys);
    }

    [Fact]
    public void OpeningTheOpenFileAgainOnlyStopsItKeepingItsPosition()
    {
        var song=Song("a.wav");
        player.Open(song); player.PlayFromStart(); System.Threading.Thread.Sleep(300);
        player.Open(song);
        Assert.Equal("stopped",player.Mode);
        int position=player.Position; System.Threading.Thread.Sleep(100);
        Assert.InRange(position,250,1000); Assert.Equal(position,player.Position);
    }

    [Fact]
    public void PositionIsInRoundedMilliseconds()
    {
        player.Open(Song("a.wav"));
        ((dynamic)Field("player")).controls.currentPosition=2.3456;
        Assert.Equal(2346,player.Position);
    }
}
