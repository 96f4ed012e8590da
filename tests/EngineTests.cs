/*
 * These tests run the engine executable under mono through the Engine helper. The helper writes
 * one JSON command per line to the process's standard input. Each reply comes back as a 32-bit
 * length followed by that many bytes: JSON for most commands, raw float samples for render.
 * Replies are read in the order the commands were sent, so a test must read every reply before it
 * reads the next one. Each test starts its own process and checks the hello reply, render blocks,
 * stats counters, pedal and room effects, and the exit codes and error text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// Drives the built PianoEngine.exe under mono as its front end does: JSON lines in, length-prefixed replies out.
sealed class Engine : IDisposable
{
    public const string Bank = "/usr/share/sounds/sf2/TimGM6mb.sf2";
    /// <summary>
    /// The path is resolved from the test output directory by climbing four levels and then
    /// entering src/bin/Debug/net48.
    /// </summary>
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/PianoEngine.exe");
    readonly Process process;

    public Engine(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args.Prepend(Exe)) info.ArgumentList.Add(a);
        process = Process.Start(info)!;
    }
    /// <summary>
    /// The parameterless constructor loads the default bank and reads the hello reply, so later
    /// reads line up with the commands sent; the constructor that takes arguments leaves the hello
    /// reply for the caller.
    /// </summary>
    public Engine() : this(Bank) { Read(); }

    public byte[] Read() { var o = new BinaryReader(process.StandardOutput.BaseStream); return o.ReadBytes(o.ReadInt32()); }
    public JsonElement Reply() => JsonDocument.Parse(Read()).RootElement;
    public void Write(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }
    public bool Ok(string line) { Write(line); return Reply().GetProperty("ok").GetBoolean(); }
    /// <summary>
    /// Each Stat call sends its own stats command and reads one reply, so summing three Stat calls
    /// makes three round trips.
    /// </summary>
    public int Stat(string key) { Write("{\"op\":\"stats\"}"); return Reply().GetProperty(key).GetInt32(); }
    public float[] Render(int frames)
    {
        Write("{\"op\":\"render\",\"frames\":" + frames + "}");
        var bytes = Read();
        // Four bytes make one float, so a 1000-frame render returns 8000 bytes, which become 2000
        // samples: two per frame, as the tests expect.
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return samples;
    }
    /// <summary>
    /// Takes the largest absolute sample from index from up to, but not including, to; an empty
    /// range gives 0.
    /// </summary>
    public static double Peak(float[] s, int from = 0, int to = int.MaxValue) => s.Take(to).Skip(from).Select(Math.Abs).DefaultIfEmpty().Max();
    /// <summary>
    /// ReadToEnd returns only once the process closes standard error, and only then does the method
    /// wait for the exit code.
    /// </summary>
    public int End(out string error) { error = process.StandardError.ReadToEnd(); process.WaitForExit(); return process.ExitCode; }
    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
}

public class EngineTests
{
    [Fact]
    public void StartRepliesHelloAndABadBankEndsWithOne()
    {
        using (var e = new Engine(Engine.Bank))
        {
            var hello = e.Reply();
            Assert.True(hello.GetProperty("ok").GetBoolean());
            Assert.Equal("Grand Piano 26", hello.GetProperty("preset").GetString());
            Assert.Equal(48000, hello.GetProperty("sampleRate").GetInt32());
        }
        // A second argument sets the sample rate that the hello reply reports.
        using (var e = new Engine(Engine.Bank, "44100")) Assert.Equal(44100, e.Reply().GetProperty("sampleRate").GetInt32());
        using (var e = new Engine("/nonexistent/bank.sf2"))
        {
            Assert.Equal(1, e.End(out var error));
            Assert.Contains("Impossible de charger Grand Piano 26.", error);
        }
    }

    [Fact]
    public void RenderPlaysTheScheduleUpToTheBlockEnd()
    {
        using var e = new Engine();
        // The event at 600 comes late, after 700: it sounds at 700 and the block keeps its length.
        Assert.True(e.Ok("{\"op\":\"reset\",\"events\":[[500,1,0,60,100],[700,0,0,60,0],[600,1,0,62,100],[1000,1,0,64,100]]}"));
        var block = e.Render(1000);
        Assert.Equal(2000, block.Length);
        // The first note starts at frame 500, which is sample 1000, so the first 1000 samples must
        // be silent while the end of the block sounds.
        Assert.True(Engine.Peak(block, 0, 1000) < 1e-4 && Engine.Peak(block, 1800) > 0.01);
        // Three events fall inside frames 0 to 999; the event at frame 1000 is consumed only by
        // the next one-frame render, which brings index to 4.
        Assert.Equal(3, e.Stat("index"));
        Assert.Equal(1000, e.Stat("frame"));
        Assert.Equal(4, e.Stat("scheduled"));
        e.Render(1);
        Assert.Equal(4, e.Stat("index"));
        // A reset without events clears the schedule.
        Assert.True(e.Ok("{\"op\":\"reset\"}"));
        Assert.Equal(0, e.Stat("frame") + e.Stat("index") + e.Stat("scheduled"));
    }

    [Fact]
    public void RenderClampsTheFrameCount()
    {
        using var e = new Engine();
        Assert.Equal(2, e.Render(0).Length);
        // Frame counts are clamped: 0 still yields one frame (2 samples), and 99999 is cut to
        // 16384 frames.
        Assert.Equal(16384 * 2, e.Render(99999).Length);
    }

    // Peak of a note's sound one second after its release, with the sustain pedal at the given value.
    static double AfterRelease(Engine e, int pedal)
    {
        e.Ok("{\"op\":\"reset\"}");
        e.Ok("{\"op\":\"pedal\",\"channel\":0,\"value\":" + pedal + "}");
        e.Ok("{\"op\":\"on\",\"channel\":0,\"note\":60,\"velocity\":100}");
        e.Render(4800);
        e.Ok("{\"op\":\"off\",\"channel\":0,\"note\":60}");
        // At 48000 Hz the three full blocks advance 49152 frames before the measured 4800-frame
        // block.
        e.Render(16384); e.Render(16384); e.Render(16384);
        return Engine.Peak(e.Render(4800));
    }

    [Fact]
    public void LiveNotesSoundAndThePedalHoldsThem()
    {
        using var e = new Engine();
        Assert.Equal(0, e.Stat("voices"));
        Assert.True(e.Ok("{\"op\":\"on\",\"channel\":0,\"note\":60,\"velocity\":100}"));
        Assert.True(e.Stat("voices") > 0);
        // Both measurements run on the same process, and each AfterRelease call starts with a
        // reset, so the pedal value is the only difference between them.
        double held = AfterRelease(e, 127), free = AfterRelease(e, 0);
        Assert.True(held > 0.05 && free < held / 4, $"held {held}, free {free}");
    }

    [Fact]
    public void RoomRaisesTheReverbTail()
    {
        using var e = new Engine();
        Assert.True(e.Ok("{\"op\":\"room\",\"amount\":0}"));
        double dry = AfterRelease(e, 0);
        e.Ok("{\"op\":\"room\",\"amount\":1}");
        // With the room at full amount, the tail after release must exceed ten times the dry
        // level.
        Assert.True(AfterRelease(e, 0) > dry * 10);
    }

    [Fact]
    public void QuitEndsWithZeroAndAnUnknownOpWithOne()
    {
        using (var e = new Engine())
        {
            e.Write("{\"op\":\"quit\"}");
            Assert.Equal(0, e.End(out _));
        }
        using (var e = new Engine())
        {
            e.Write("{\"op\":\"bogus\"}");
            Assert.Equal(1, e.End(out var error));
            Assert.Contains("Commande audio inconnue.", error);
        }
    }
}
