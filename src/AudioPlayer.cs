/*
 * Wraps Windows Media Player COM objects, created late-bound from the WMPlayer.OCX ProgID and
 * driven through dynamic calls, to open, play, stop and set the volume of one audio file at a
 * time. Preload creates up to five players ahead of time, keyed by full path without regard to
 * case. Open reuses a preloaded player when the path matches and otherwise creates one of its own.
 * The ownership flag decides whether that player is released on the next switch, while preloaded
 * players live until the next Preload or Dispose.
 */
using System;
using System.Windows.Forms;

namespace KantanBroadcast
{
    internal sealed class AudioPlayer : IDisposable
    {
        private object player;
        private string currentPath;
        /// <summary>
        /// True only when Open created the player itself; preloaded players are released by
        /// ReleasePreloaded instead, so this keeps them from being released on every file switch.
        /// </summary>
        private bool currentPlayerOwned;
        private bool opened;
        private readonly System.Collections.Generic.Dictionary<string, object> preloaded = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public int Position
        {
            get
            {
                if (!opened) return 0;
                try
                {
                    dynamic p = player;
                    // currentPosition is read as seconds and returned in milliseconds, e.g. 2.5
                    // becomes 2500.
                    return (int)Math.Round(((double)p.controls.currentPosition) * 1000.0);
                }
                catch { return 0; }
            }
        }

        public string Mode
        {
            get
            {
                if (!opened) return "closed";
                try
                {
                    dynamic p = player;
                    // Only states 3 and 1 get names; any other state is returned as its number.
                    int state = (int)p.playState;
                    if (state == 3) return "playing";
                    if (state == 1) return "stopped";
                    return state.ToString();
                }
                catch { return ""; }
            }
        }

        private static object CreatePlayer()
        {
            object p;
            try { p = Microsoft.VisualBasic.Interaction.CreateObject("WMPlayer.OCX"); }
            catch (Exception e) { throw new InvalidOperationException("Windows Media Playerの再生機能が見つかりません。", e); }
            dynamic dp = p;
            // With autoStart off, assigning URL loads the file without playing it, so Play must be
            // called.
            dp.settings.autoStart = false;
            return p;
        }

        private static string Normalize(string file) { return System.IO.Path.GetFullPath(file); }

        public void Preload(System.Collections.Generic.IEnumerable<string> files)
        {
            // Everything is stopped and released first, and player is cleared so no released
            // preloaded object stays in use.
            Stop();
            ReleaseCurrentIfOwned();
            ReleasePreloaded();
            player = null;
            currentPath = null;
            opened = false;

            int count = 0;
            foreach (string item in files)
            {
                // Only successful loads count, so blank, missing or duplicate entries don't use up
                // the five slots.
                if (count >= 5) break;
                if (String.IsNullOrWhiteSpace(item) || !System.IO.File.Exists(item)) continue;
                string path = Normalize(item);
                if (preloaded.ContainsKey(path)) continue;
                object p = null;
                try
                {
                    p = CreatePlayer();
                    dynamic dp = p;
                    dp.URL = path;
                    preloaded[path] = p;
                    count++;
                }
                catch
                {
                    // A failed load is released and skipped; Open later creates its own player for
                    // that file.
                    ReleaseCom(p);
                }
            }
        }

        public void Open(string file)
        {
            string path = Normalize(file);
            // Reopening the current file only stops it and keeps the same player.
            if (opened && String.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase)) { Stop(); return; }
            Stop();
            // The outgoing player is released before its reference is overwritten.
            ReleaseCurrentIfOwned();
            object p;
            if (preloaded.TryGetValue(path, out p))
            {
                player = p;
                currentPlayerOwned = false;
            }
            else
            {
                player = CreatePlayer();
                dynamic dp = player;
                dp.URL = path;
                currentPlayerOwned = true;
            }
            currentPath = path;
            opened = true;
        }

        public void Play() { if (opened) { dynamic p = player; p.controls.play(); } }

        public void PlayFromStart()
        {
            if (!opened) return;
            dynamic p = player;
            // Position is reset before play so playback always starts at zero.
            p.controls.currentPosition = 0;
            p.controls.play();
        }

        public void Stop()
        {
            if (!opened) return;
            try { dynamic p = player; p.controls.stop(); } catch { }
        }

        public void SetVolume(int value)
        {
            if (!opened) return;
            // Values are clamped to 0–100, e.g. 150 becomes 100 and -5 becomes 0.
            try { dynamic p = player; p.settings.volume = Math.Max(0, Math.Min(100, value)); } catch { }
        }

        private void ReleaseCurrentIfOwned()
        {
            if (currentPlayerOwned && player != null) ReleaseCom(player);
            currentPlayerOwned = false;
        }

        private void ReleasePreloaded()
        {
            foreach (object p in preloaded.Values) ReleaseCom(p);
            preloaded.Clear();
        }

        private static void ReleaseCom(object value)
        {
            if (value == null) return;
            try
            {
                dynamic p = value;
                p.controls.stop();
                // Stop and URL clearing are tried before the final release, and their errors are
                // ignored so the release still runs.
                p.URL = "";
            }
            catch { }
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value); }
            catch { }
        }

        public void Dispose() { Stop(); ReleaseCurrentIfOwned(); ReleasePreloaded(); player = null; currentPath = null; opened = false; }
    }
}
