/*
 * Applies and undoes temporary system changes for live mode. Enable keeps the system and display
 * awake, writes 0 to the power and sleep button actions of the active power scheme on AC and DC,
 * mutes the audio sessions of other processes on the default render device, and disconnects Wi-Fi
 * through netsh when a profile name is found. Each change keeps what it needs for the restore: the
 * four button values, each session's earlier mute state and the Wi-Fi profile name. Disable, which
 * Dispose also runs, writes these back and clears them. RefreshMute mutes sessions that appear
 * after Enable.
 */
namespace KantanBroadcast;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>本番モード終了後に戻せる範囲のWindows設定だけを一時変更する。アプリ再起動、管理者権限の再起動、電源断まで妨げることは保証しない。</summary>
internal sealed class LiveModeController : IDisposable
{
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("powrprof.dll")] private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);
    [DllImport("powrprof.dll")] private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, out uint valueIndex);
    [DllImport("powrprof.dll")] private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, out uint valueIndex);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, uint valueIndex);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subgroupGuid, ref Guid settingGuid, uint valueIndex);
    [DllImport("powrprof.dll")] private static extern uint PowerSetActiveScheme(IntPtr rootPowerKey, ref Guid schemeGuid);
    private const uint ES_CONTINUOUS=0x80000000;
    private const uint ES_SYSTEM_REQUIRED=0x00000001;
    private const uint ES_DISPLAY_REQUIRED=0x00000002;
    /// <summary>
    /// Static rather than readonly, because the powrprof calls take these identifiers by ref, which
    /// needs writable variables.
    /// </summary>
    private static Guid ButtonSubgroup=new Guid("4f971e89-eebd-4455-a8de-9e59040e7347");
    private static Guid PowerButtonAction=new Guid("7648efa3-dd9c-4e3e-b566-50f929386280");
    private static Guid SleepButtonAction=new Guid("96996bc0-ad50-47ec-923b-6f41874dd9eb");
    /// <summary>
    /// Mute state each session had before it was first muted, keyed by session identifier. A key is
    /// stored only once, so a later RefreshMute cannot replace the original value with the app's
    /// own mute.
    /// </summary>
    private readonly Dictionary<string,bool> savedMute=new Dictionary<string,bool>();
    /// <summary>
    /// Profile name captured at Enable; null when none was found, which also skips the reconnect.
    /// </summary>
    private string wifiProfile;
    public string PowerButtonMessage { get; private set; }
    private Guid activePowerScheme;
    private uint powerButtonAc,powerButtonDc,sleepButtonAc,sleepButtonDc;
    /// <summary>
    /// True only from a successful read of all four values until their restore; while it is false,
    /// RestorePowerButtons writes nothing, so unread defaults are never written.
    /// </summary>
    private bool powerValuesSaved;
    public void Enable()
    {
        // ES_CONTINUOUS keeps the request in force until it is reset; Disable resets it by passing
        // ES_CONTINUOUS alone.
        SetThreadExecutionState(ES_CONTINUOUS|ES_SYSTEM_REQUIRED|ES_DISPLAY_REQUIRED);
        TryDisablePowerButtons();
        MuteOtherApplications();
        // The name is read before disconnecting so Disable can reconnect to the same profile; when
        // no name is found, Wi-Fi is left alone.
        wifiProfile=GetWifiName(); if (!string.IsNullOrWhiteSpace(wifiProfile)) RunNetsh("wlan disconnect");
    }
    public void RefreshMute()
    {
        MuteOtherApplications();
    }
    public void Disable()
    {
        // A repeat call finds nothing saved, because the flag is false, the table is empty and the
        // profile is null. It then only walks the sessions again and resets the execution state.
        RestorePowerButtons();
        RestoreOtherApplications();
        // Quotes are stripped so the name cannot break out of the quoted netsh argument.
        if (!string.IsNullOrWhiteSpace(wifiProfile)) RunNetsh("wlan connect name=\""+wifiProfile.Replace("\"","")+"\"");
        wifiProfile=null; SetThreadExecutionState(ES_CONTINUOUS);
    }
    private void TryDisablePowerButtons()
    {
        // Resetting first means a failed attempt reports its own message and leaves no earlier
        // values marked as restorable.
        PowerButtonMessage=null; powerValuesSaved=false; IntPtr active=IntPtr.Zero;
        try {
            // PowerGetActiveScheme allocates the GUID buffer; the finally block frees it with
            // LocalFree on every path.
            if (PowerGetActiveScheme(IntPtr.Zero,out active)!=0||active==IntPtr.Zero)
            { PowerButtonMessage="電源設定を読み取れませんでした。"; return; }
            // Copies the GUID out of the native buffer before that buffer is freed.
            activePowerScheme=(Guid)Marshal.PtrToStructure(active,typeof(Guid));
            // All four current values must be read before anything is written; any nonzero status
            // stops here with powerValuesSaved still false.
            if (PowerReadACValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref PowerButtonAction,out powerButtonAc)!=0
             || PowerReadDCValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref PowerButtonAction,out powerButtonDc)!=0
             || PowerReadACValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref SleepButtonAction,out sleepButtonAc)!=0
             || PowerReadDCValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref SleepButtonAction,out sleepButtonDc)!=0)
            { PowerButtonMessage="電源ボタン設定を読み取れませんでした。"; return; }
            // Set before writing, so a partial write can still be rolled back.
            powerValuesSaved=true;
            uint r1=PowerWriteACValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref PowerButtonAction,0);
            uint r2=PowerWriteDCValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref PowerButtonAction,0);
            uint r3=PowerWriteACValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref SleepButtonAction,0);
            uint r4=PowerWriteDCValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref SleepButtonAction,0);
            // Re-activating the scheme applies the new values. Any nonzero status from a write or
            // from activation rolls all four values back.
            if (r1==0&&r2==0&&r3==0&&r4==0&&PowerSetActiveScheme(IntPtr.Zero,ref activePowerScheme)==0)
                PowerButtonMessage="電源・スリープボタン：一時的に無効";
            else { RestorePowerButtons(); PowerButtonMessage="管理上の制限により、電源・スリープボタンを無効にできませんでした。"; }
        } catch { RestorePowerButtons(); PowerButtonMessage="このPCでは電源・スリープボタンを無効にできませんでした。"; }
        finally { if (active!=IntPtr.Zero) LocalFree(active); }
    }
    private void RestorePowerButtons()
    {
        // Errors during the restore are ignored, and the flag is cleared either way, so a second
        // call does nothing.
        if (!powerValuesSaved) return;
        try {
            PowerWriteACValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref PowerButtonAction,powerButtonAc);
            PowerWriteDCValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref PowerButtonAction,powerButtonDc);
            PowerWriteACValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref SleepButtonAction,sleepButtonAc);
            PowerWriteDCValueIndex(IntPtr.Zero,ref activePowerScheme,ref ButtonSubgroup,ref SleepButtonAction,sleepButtonDc);
            PowerSetActiveScheme(IntPtr.Zero,ref activePowerScheme);
        } catch {}
        powerValuesSaved=false;
    }

    private string GetWifiName()
    {
        // Returns the text after the first colon on the first line whose key is Profile (any case)
        // or contains the Japanese profile label. For example, the line "Profile : School-AP"
        // gives School-AP.
        var text=RunNetsh("wlan show interfaces"); if (string.IsNullOrEmpty(text)) return null;
        foreach (string line in text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries))
        {
            var t=line.Trim(); int i=t.IndexOf(':');
            if (i<0) continue; var k=t.Substring(0,i).Trim();
            if (String.Equals(k,"Profile",StringComparison.OrdinalIgnoreCase)||k.Contains("プロファイル"))
                return t.Substring(i+1).Trim();
        }
        return null;
    }
    /// <summary>
    /// Runs netsh hidden and returns its standard output. It returns null if starting or reading
    /// fails.
    /// </summary>
    private string RunNetsh(string arguments)
    {
        try {
            var p=new Process{StartInfo=new ProcessStartInfo("netsh.exe",arguments)
            {UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true}};
            p.Start(); string output=p.StandardOutput.ReadToEnd(); p.WaitForExit(5000); p.Dispose();
            return output;
        } catch { return null; }
    }
    private delegate void SessionAction(IAudioSessionControl2 session,ISimpleAudioVolume volume);
    private void MuteOtherApplications()
    {
        // Skips this app's own process so its playback stays audible, and mutes only sessions that
        // are not muted already.
        ForEachSession(delegate(IAudioSessionControl2 session,ISimpleAudioVolume volume)
        {
            uint pid; session.GetProcessId(out pid);
            if (pid==(uint)Process.GetCurrentProcess().Id) return;
            string id; session.GetSessionIdentifier(out id); bool muted;
            volume.GetMute(out muted);
            if (!savedMute.ContainsKey(id)) savedMute[id]=muted;
            if (!muted) volume.SetMute(true,Guid.Empty);
        });
    }
    private void RestoreOtherApplications()
    {
        ForEachSession(delegate(IAudioSessionControl2 session,ISimpleAudioVolume volume)
        {
            string id; session.GetSessionIdentifier(out id); bool muted;
            // Only recorded sessions are restored; a session that ended in the meantime is not
            // enumerated, and Clear drops its entry.
            if (savedMute.TryGetValue(id,out muted)) volume.SetMute(muted,Guid.Empty);
        });
        savedMute.Clear();
    }
    /// <summary>
    /// Walks the sessions of the default render endpoint: 0 and 1 select the render data flow and
    /// the multimedia role, and 23 is CLSCTX_ALL for Activate. A failure on one session is
    /// swallowed so the rest are still visited, while a setup failure ends the walk silently; each
    /// COM object is released in a finally block.
    /// </summary>
    private void ForEachSession(SessionAction action)
    {
        IMMDeviceEnumerator enumerator=null; IMMDevice device=null; IAudioSessionManager2 manager=null; IAudioSessionEnumerator list=null;
        try {
            enumerator=(IMMDeviceEnumerator)new MMDeviceEnumerator();
            enumerator.GetDefaultAudioEndpoint(0,1,out device);
            Guid iid=typeof(IAudioSessionManager2).GUID; object obj;
            device.Activate(ref iid,23,IntPtr.Zero,out obj);
            manager=(IAudioSessionManager2)obj; manager.GetSessionEnumerator(out list);
            int count; list.GetCount(out count);
            for (int i=0;i<count;i++)
            {
                IAudioSessionControl raw=null;
                // Both casts are QueryInterface calls on the same session object.
                try { list.GetSession(i,out raw); action((IAudioSessionControl2)raw,(ISimpleAudioVolume)raw); }
                catch {}
                finally { if (raw!=null) Marshal.ReleaseComObject(raw); }
            }
        } catch {}
        finally {
            if (list!=null) Marshal.ReleaseComObject(list); if (manager!=null) Marshal.ReleaseComObject(manager);
            if (device!=null) Marshal.ReleaseComObject(device); if (enumerator!=null) Marshal.ReleaseComObject(enumerator);
        }
    }
    public void Dispose() { Disable(); }
}
