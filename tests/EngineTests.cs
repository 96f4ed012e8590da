using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

// Drives the built PianoEngine.exe under mono as its front end does: JSON lines in, length-prefixed replies out.
sealed class Engine : IDisposable
{
    public const string Bank = "/usr/share/sounds/sf2/TimGM6mb.sf2";
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/PianoEngine.exe"));
    public readonly Process Process;
    readonly BinaryReader output;

    public Engine(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Exe);
        foreach (var a in args) info.ArgumentList.Add(a);
        Process = Process.Start(info)!;
        output = new BinaryReader(Process.StandardOutput.BaseStream);
    }
    public Engine() : this(Bank) { Json(Read()); }

    public byte[] Read() => output.ReadBytes(output.ReadInt32());
    public static JsonElement Json(byte[] reply) => JsonDocument.Parse(reply).RootElement;
    public void Write(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }
    public JsonElement Ask(string line) { Write(line); return Json(Read()); }
    public float[] Render(int frames)
    {
        Write("{\"op\":\"render\",\"frames\":" + frames + "}");
        var bytes = Read();
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return samples;
    }
    public static double Peak(float[] s, int from = 0, int to = int.MaxValue) => s.Skip(from).Take(to - from).Select(x => (double)Math.Abs(x)).DefaultIfEmpty().Max();
    public int End(out string error)
    {
        error = Process.StandardError.ReadToEnd();
        Process.WaitForExit();
        return Process.ExitCode;
    }
    public void Dispose() { if (!Process.HasExited) Process.Kill(); Process.Dispose(); }
}

public class EngineTests
{
    [Fact]
    public void StartRepliesHelloWithTheSampleRate()
    {
        using (var e = new Engine(Engine.Bank))
        {
            var hello = Engine.Json(e.Read());
            Assert.True(hello.GetProperty("ok").GetBoolean());
            Assert.Equal("Grand Piano 26", hello.GetProperty("preset").GetString());
            Assert.Equal(48000, hello.GetProperty("sampleRate").GetInt32());
        }
        using (var e = new Engine(Engine.Bank, "44100")) Assert.Equal(44100, Engine.Json(e.Read()).GetProperty("sampleRate").GetInt32());
    }

    [Fact]
    public void MissingBankEndsWithCodeOne()
    {
        using var e = new Engine("/nonexistent/bank.sf2");
        Assert.Equal(1, e.End(out var error));
        Assert.Contains("Impossible de charger Grand Piano 26.", error);
    }

    [Fact]
    public void ResetSchedulesEventsThatRenderPlays()
    {
        using var e = new Engine();
        // The event at 600 comes late, after 700: it sounds at 700 and the block keeps its length.
        Assert.True(e.Ask("{\"op\":\"reset\",\"events\":[[500,1,0,60,100],[700,0,0,60,0],[600,1,0,62,100],[1000,1,0,64,100]]}").GetProperty("ok").GetBoolean());
        var block = e.Render(1000);
        Assert.Equal(2000, block.Length);
        Assert.True(Engine.Peak(block, 0, 1000) < 1e-4);
        Assert.True(Engine.Peak(block, 1000) > 0.01);
        var stats = e.Ask("{\"op\":\"stats\"}");
        Assert.Equal(3, stats.GetProperty("index").GetInt32());
        Assert.Equal(1000, stats.GetProperty("frame").GetInt64());
        Assert.Equal(4, stats.GetProperty("scheduled").GetInt32());
        e.Render(1);
        Assert.Equal(4, e.Ask("{\"op\":\"stats\"}").GetProperty("index").GetInt32());
    }

    [Fact]
    public void RenderClampsTheFrameCount()
    {
        using var e = new Engine();
        Assert.Equal(2, e.Render(0).Length);
        Assert.Equal(16384 * 2, e.Render(99999).Length);
    }

    [Fact]
    public void ResetWithoutEventsClearsTheSchedule()
    {
        using var e = new Engine();
        e.Ask("{\"op\":\"reset\",\"events\":[[0,1,0,60,100]]}");
        e.Render(512);
        e.Ask("{\"op\":\"reset\"}");
        var stats = e.Ask("{\"op\":\"stats\"}");
        Assert.Equal(0, stats.GetProperty("frame").GetInt64());
        Assert.Equal(0, stats.GetProperty("index").GetInt32());
        Assert.Equal(0, stats.GetProperty("scheduled").GetInt32());
    }

    // Peak of the note's sound one second after its release, with the sustain pedal at the given value.
    static double AfterRelease(Engine e, int pedal)
    {
        e.Ask("{\"op\":\"reset\"}");
        e.Ask("{\"op\":\"pedal\",\"channel\":0,\"value\":" + pedal + "}");
        e.Ask("{\"op\":\"on\",\"channel\":0,\"note\":60,\"velocity\":100}");
        e.Render(4800);
        e.Ask("{\"op\":\"off\",\"channel\":0,\"note\":60}");
        e.Render(16384); e.Render(16384); e.Render(16384);
        return Engine.Peak(e.Render(4800));
    }

    [Fact]
    public void LiveNotesSoundAndThePedalHoldsThem()
    {
        using var e = new Engine();
        Assert.Equal(0, e.Ask("{\"op\":\"stats\"}").GetProperty("voices").GetInt32());
        e.Ask("{\"op\":\"on\",\"channel\":0,\"note\":60,\"velocity\":100}");
        Assert.True(e.Ask("{\"op\":\"stats\"}").GetProperty("voices").GetInt32() > 0);
        double held = AfterRelease(e, 127), free = AfterRelease(e, 0);
        Assert.True(held > 0.05, $"held {held}");
        Assert.True(free < held / 4, $"free {free}, held {held}");
    }

    [Fact]
    public void RoomRaisesTheReverbTail()
    {
        using var e = new Engine();
        e.Ask("{\"op\":\"room\",\"amount\":0}");
        double dry = AfterRelease(e, 0);
        e.Ask("{\"op\":\"room\",\"amount\":1}");
        double wet = AfterRelease(e, 0);
        Assert.True(wet > dry * 10, $"dry {dry}, wet {wet}");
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
