/*
 * Runs a FluidSynth piano engine over standard input and output. It loads the SoundFont named by
 * the first argument and selects its bank 0 preset 0 on 32 channels, then handles one JSON command
 * per input line. Command replies are a four-byte Int32 length followed by UTF-8 JSON, except for
 * render, which returns raw stereo float PCM. A reset installs a list of timed note events. Each
 * later render moves the shared frame counter forward and fires the events that fall inside the
 * block at their exact frame.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal class PianoEngine
{
    const string FluidSynth = "libfluidsynth-3.dll";
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr new_fluid_settings();
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_settings_setnum(IntPtr s, string n, double v);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_settings_setint(IntPtr s, string n, int v);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr new_fluid_synth(IntPtr s);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern void delete_fluid_synth(IntPtr s);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern void delete_fluid_settings(IntPtr s);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_sfload(IntPtr s, byte[] p, int reset);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_program_select(IntPtr s, int ch, int sf, int bank, int preset);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_noteon(IntPtr s, int ch, int key, int vel);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_noteoff(IntPtr s, int ch, int key);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_cc(IntPtr s, int ch, int cc, int value);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_all_sounds_off(IntPtr s, int ch);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_system_reset(IntPtr s);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_write_float(IntPtr s, int count, IntPtr l, int lo, int li, IntPtr r, int ro, int ri);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_set_reverb_group_level(IntPtr s, int group, double level);
    [DllImport(FluidSynth, CallingConvention = CallingConvention.Cdecl)] static extern int fluid_synth_get_active_voice_count(IntPtr s);
    /// <summary>
    /// The pcm buffer is 128 KiB. That holds 16384 stereo float frames (16384 × 2 channels × 4
    /// bytes), which is the largest block a render accepts.
    /// </summary>
    static IntPtr synth = IntPtr.Zero, settings = IntPtr.Zero, pcm = Marshal.AllocHGlobal(128 * 1024);
    /// <summary>
    /// The index field points at the next unplayed entry in events, and frame is the absolute
    /// output position in sample frames.
    /// </summary>
    static int rate = 48000, index = 0, soundfont = 0;
    static long frame = 0;
    /// <summary>
    /// Each event is an object array laid out as [frame, type, channel, key, velocity]. The render
    /// loop reads the events in order and stops at the first one that lies beyond the block.
    /// </summary>
    static object[] events = new object[0];
    static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64000000, RecursionLimit = 30 };
    static BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput());

    /// <summary>
    /// Sends a frame with a four-byte little-endian length prefix so the reader knows how many JSON
    /// bytes follow.
    /// </summary>
    static void Reply(object value)
    {
        var data = Encoding.UTF8.GetBytes(json.Serialize(value));
        output.Write(data.Length); output.Write(data); output.Flush();
    }
    /// <summary>
    /// A missing key yields the fallback, and a present numeric value is converted to int.
    /// </summary>
    static int Num(Dictionary<string, object> c, string key, int fallback)
    {
        return !c.ContainsKey(key) ? fallback : Convert.ToInt32(c[key]);
    }
    static void Room(double amount)
    {
        // Clamps the amount to the range 0 to 1 and passes group -1 to apply the level to every
        // reverb group.
        fluid_synth_set_reverb_group_level(synth, -1, Math.Max(0.0, Math.Min(1.0, amount)));
    }
    /// <summary>
    /// Synthesizes n frames into pcm with left at offset 0 and right at offset 1, both with stride
    /// 2, giving 8 bytes per frame. For example, 512 frames come to 4096 bytes. A null stream still
    /// advances the synth but discards the audio.
    /// </summary>
    static void Render(int n, MemoryStream data)
    {
        if (n == 0) { return; }
        fluid_synth_write_float(synth, n, pcm, 0, 2, pcm, 1, 2);
        if (data != null)
        {
            var bytes = new byte[n * 8];
            Marshal.Copy(pcm, bytes, 0, bytes.Length);
            data.Write(bytes, 0, bytes.Length);
        }
    }
    static void Clear()
    {
        // A system reset clears the program selections and controllers, so the loop below restores
        // the SoundFont preset and sets CC 91 (reverb send) to 52 on all 32 channels.
        fluid_synth_system_reset(synth);
        fluid_synth_all_sounds_off(synth, -1);
        for (int ch = 0; ch < 32; ch++)
        {
            fluid_synth_program_select(synth, ch, soundfont, 0, 0);
            fluid_synth_cc(synth, ch, 91, 52);
        }
        for (int ch = 0; ch < 32; ch++) { fluid_synth_all_sounds_off(synth, ch); }
        // Renders and drops 4096 frames so that any decaying tails are flushed before playback
        // restarts.
        Render(4096, null);
        events = new object[0]; index = 0; frame = 0;
    }
    static void Event(object raw)
    {
        var e = (object[])raw;
        int ch = Convert.ToInt32(e[2]), key = Convert.ToInt32(e[3]);
        // A type of 1 starts the note with the given velocity, and any other type releases it.
        if (Convert.ToInt32(e[1]) == 1) fluid_synth_noteon(synth, ch, key, Convert.ToInt32(e[4]));
        else fluid_synth_noteoff(synth, ch, key);
    }

    public static int Main(string[] args)
    {
        try
        {
            // The second argument optionally sets the sample rate, while the first argument, the
            // SoundFont path, is required.
            rate = args.Length > 1 ? int.Parse(args[1]) : 48000;
            settings = new_fluid_settings();
            fluid_settings_setnum(settings, "synth.sample-rate", rate);
            fluid_settings_setnum(settings, "synth.gain", 5.2);
            fluid_settings_setint(settings, "synth.polyphony", 384);
            fluid_settings_setint(settings, "synth.midi-channels", 32);
            fluid_settings_setint(settings, "synth.chorus.active", 0);
            fluid_settings_setint(settings, "synth.threadsafe-api", 0);
            fluid_settings_setint(settings, "synth.cpu-cores", 1);
            fluid_settings_setnum(settings, "synth.reverb.room-size", 0.72);
            fluid_settings_setnum(settings, "synth.reverb.damp", 0.55);
            fluid_settings_setnum(settings, "synth.reverb.width", 80.0);
            fluid_settings_setnum(settings, "synth.reverb.level", 0.32);
            synth = new_fluid_synth(settings);
            // The path is passed as UTF-8 bytes with an explicit NUL, because a byte array is
            // marshaled as raw memory. A negative id means the load failed.
            soundfont = fluid_synth_sfload(synth, Encoding.UTF8.GetBytes(args[0] + "\0"), 0);
            if (soundfont < 0) { throw new Exception("Impossible de charger Grand Piano 26."); }
            for (int ch = 0; ch < 32; ch++)
            {
                fluid_synth_program_select(synth, ch, soundfont, 0, 0);
                fluid_synth_cc(synth, ch, 91, 52);
            }
            // This first reply acts as a handshake that reports readiness and the sample rate in
            // use.
            Reply(new { ok = true, preset = "Grand Piano 26", sampleRate = rate });
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var c = json.Deserialize<Dictionary<string, object>>(line);
                string op = (string)c["op"];
                if (op == "render")
                {
                    // The frame count is clamped to the range 1 to 16384 so that one Render never
                    // overruns pcm.
                    int frames = Math.Max(1, Math.Min(16384, Num(c, "frames", 512)));
                    long end = frame + frames;
                    using (var data = new MemoryStream(frames * 8))
                    {
                        // Example: with frame at 1000 and 512 frames, end is 1512. An event at
                        // frame 1200 renders 200 frames, fires, and then 312 more frames follow
                        // after the loop. An event already in the past gets at equal to frame, so
                        // it renders 0 frames and fires at once.
                        while (index < events.Length && Convert.ToInt64(((object[])events[index])[0]) < end)
                        {
                            long at = Math.Max(frame, Convert.ToInt64(((object[])events[index])[0]));
                            Render((int)(at - frame), data);
                            frame = at;
                            Event(events[index++]);
                        }
                        Render((int)(end - frame), data);
                        frame = end;
                        var block = data.ToArray();
                        // The PCM block always holds frames × 8 bytes.
                        output.Write(block.Length); output.Write(block); output.Flush();
                    }
                }
                else if (op == "reset")
                {
                    Clear();
                    // JavaScriptSerializer turns JSON arrays into ArrayList, so both the list and
                    // each event are converted to object[] for the casts in Event and the render
                    // loop. Without an events key, the schedule stays empty after Clear.
                    if (c.ContainsKey("events")) { events = ((ArrayList)c["events"]).ToArray(); }
                    for (int i = 0; i < events.Length; i++) if (events[i] is ArrayList) { events[i] = ((ArrayList)events[i]).ToArray(); }
                    Reply(new { ok = true });
                }
                else if (op == "on") { fluid_synth_noteon(synth, 16 + Num(c, "channel", 0), Num(c, "note", 60), Num(c, "velocity", 100)); Reply(new { ok = true }); }
                else if (op == "off") { fluid_synth_noteoff(synth, 16 + Num(c, "channel", 0), Num(c, "note", 60)); Reply(new { ok = true }); }
                else if (op == "pedal") { fluid_synth_cc(synth, 16 + Num(c, "channel", 0), 64, Num(c, "value", 0)); Reply(new { ok = true }); }
                else if (op == "room") { Room(Convert.ToDouble(c["amount"])); Reply(new { ok = true }); }
                else if (op == "stats") { Reply(new { voices = fluid_synth_get_active_voice_count(synth), frame, index, scheduled = events.Length }); }
                else if (op == "quit") { break; }
                else { throw new Exception("Commande audio inconnue."); }
            }
            // Reached on quit or at the end of input. An unknown op or a malformed command throws
            // instead and exits with code 1.
            return 0;
        }
        catch (Exception error) { Console.Error.WriteLine(error.ToString()); return 1; }
        finally
        {
            // Native handles and the PCM buffer are released on every exit path.
            if (synth != IntPtr.Zero) { delete_fluid_synth(synth); }
            if (settings != IntPtr.Zero) { delete_fluid_settings(settings); }
            Marshal.FreeHGlobal(pcm);
        }
    }
}
