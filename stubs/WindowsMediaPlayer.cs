// Stand-in for Windows Media Player ("WMPlayer.OCX"), for the Mono run only: Mono has no COM, and
// its CreateObject makes the class of the exe's folder that carries this ProgId. It makes no
// sound; it only keeps the clock of a clip as a player would. The program does not reference it.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace KantanBroadcast.Stubs
{
    [ProgId("WMPlayer.OCX")]
    public sealed class WindowsMediaPlayer
    {
        private string url = "";
        public readonly PlayerSettings settings = new PlayerSettings();
        public readonly PlayerControls controls = new PlayerControls();

        public string URL
        {
            get { return url; }
            set
            {
                controls.stop(); url = value ?? ""; controls.Load(url);
                if (settings.autoStart) controls.play();
            }
        }

        public int playState { get { return controls.Playing ? 3 : 1; } }
    }

    public sealed class PlayerSettings
    {
        public bool autoStart = true;
        public int volume = 100;
    }

    public sealed class PlayerControls
    {
        private readonly Stopwatch clock = new Stopwatch();
        private double start, length;
        private bool exists;

        internal void Load(string path)
        {
            exists = File.Exists(path); start = 0;
            length = exists && path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? WavSeconds(path) : double.PositiveInfinity;
        }

        internal bool Playing
        {
            get
            {
                // Reaching the clip's end stops it there, as a player does when a song ends.
                if (clock.IsRunning && start + clock.Elapsed.TotalSeconds >= length) { clock.Reset(); start = length; }
                return clock.IsRunning;
            }
        }

        public double currentPosition
        {
            get { return Playing ? start + clock.Elapsed.TotalSeconds : start; }
            set { start = Math.Max(0, value); if (clock.IsRunning) clock.Restart(); }
        }

        public void play()
        {
            if (!exists || Playing) return;
            if (start >= length) start = 0;
            clock.Restart();
        }

        public void stop() { start = currentPosition; clock.Reset(); }

        // The length is the data chunk's size over the fmt chunk's bytes a second.
        private static double WavSeconds(string path)
        {
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    r.ReadBytes(12); int bytesPerSecond = 0;
                    while (r.BaseStream.Length - r.BaseStream.Position >= 8)
                    {
                        string id = Encoding.ASCII.GetString(r.ReadBytes(4)); int size = r.ReadInt32();
                        if (id == "data") return bytesPerSecond > 0 ? size / (double)bytesPerSecond : double.PositiveInfinity;
                        byte[] body = r.ReadBytes(size + (size & 1));
                        if (id == "fmt " && body.Length >= 12) bytesPerSecond = BitConverter.ToInt32(body, 8);
                    }
                }
            }
            catch (IOException) { }
            return double.PositiveInfinity;
        }
    }
}
