using System.Diagnostics;
using RiftInput.Core;

namespace RiftInput.Tests;

/// <summary>The worker as the assistant starts it, on the stand-in model in stubs/SenseVoiceModel.</summary>
[Collection("the upgrade helper looks for these processes by name")]
public class SpeechWorkerTests
{
    private static readonly string Worker = Built.File("RiftInput.SpeechWorker", "net10.0", "RiftInput.SpeechWorker");
    private static readonly string Model = Path.Combine(Built.Root, "stubs", "SenseVoiceModel");

    private static byte[] Tone(double amplitude)
    {
        var pcm = new byte[AudioRules.SampleRate * 2];
        for (int i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / AudioRules.SampleRate)));
        return pcm;
    }

    private static async Task<Process> Ready()
    {
        Process worker = Built.Start(Worker, Model);
        Assert.Equal("ready", (await PipeProtocol.ReadAsync(worker.StandardOutput.BaseStream)).Kind);
        return worker;
    }

    private static async Task<SpeechMessage> Ask(Process worker, SpeechMessage request)
    {
        await PipeProtocol.WriteAsync(worker.StandardInput.BaseStream, request);
        return await PipeProtocol.ReadAsync(worker.StandardOutput.BaseStream);
    }

    [Fact]
    public void WorkerNeedsTheModelFolderAlone()
        => Assert.Equal(2, Built.Exit(Built.Start(Worker, Model, "extra")));

    [Fact]
    public async Task WorkerRefusesAModelWhoseChecksumDiffers()
    {
        string copy = Built.TempFolder();
        foreach (string file in Directory.GetFiles(Model)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        File.AppendAllText(Path.Combine(copy, "tokens.txt"), "闪 21\n");
        Process worker = Built.Start(Worker, copy);
        SpeechMessage failure = await PipeProtocol.ReadAsync(worker.StandardOutput.BaseStream);
        Assert.Equal(("error", "worker_failed"), (failure.Kind, failure.Error));
        Assert.Equal(1, Built.Exit(worker));
    }

    [Fact]
    public async Task WorkerRecognizesSpeechAndStopsWhenStdinCloses()
    {
        using Process worker = await Ready();
        SpeechMessage loud = await Ask(worker, new SpeechMessage("1", "recognize", Audio: Tone(16_000)));
        Assert.Equal(("1", "result"), (loud.Id, loud.Kind));
        Assert.NotEmpty(loud.Text!);
        Assert.NotNull(loud.ElapsedMilliseconds);
        SpeechMessage quiet = await Ask(worker, new SpeechMessage("2", "recognize", Audio: Tone(30)));
        Assert.Equal(("2", "result", ""), (quiet.Id, quiet.Kind, quiet.Text));
        worker.StandardInput.Close();
        Assert.Equal(0, Built.Exit(worker));
    }

    [Fact]
    public async Task WorkerRefusesBadAudioAndKeepsServing()
    {
        using Process worker = await Ready();
        foreach (SpeechMessage bad in new[] {
            new SpeechMessage("k", "transcribe", Audio: Tone(16_000)), new SpeechMessage("n", "recognize"),
            new SpeechMessage("o", "recognize", Audio: new byte[321]), new SpeechMessage("s", "recognize", Audio: new byte[318]) })
        {
            SpeechMessage answer = await Ask(worker, bad);
            Assert.Equal((bad.Id, "error", "invalid_audio"), (answer.Id, answer.Kind, answer.Error));
        }
        Assert.Equal("result", (await Ask(worker, new SpeechMessage("ok", "recognize", Audio: Tone(16_000)))).Kind);
        worker.Kill();
    }
}
