/*
 * Runs a speech-recognition worker over standard input and output, taking a model directory as its
 * only argument. It checks the SHA-256 of the model and token files against checksums.json, loads
 * a SenseVoice recognizer, runs a warm-up decode and then announces "ready". It then loops: it
 * reads a request, converts its PCM audio to floats, decodes any audio that is not silent, and
 * replies with "result" or "error" tagged with the request id. The exit code is 2 for a wrong
 * argument count, 0 on end of stream and 1 on any other failure.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RiftInput.Core;
using SherpaOnnx;

return await RunAsync(args);

static async Task<int> RunAsync(string[] args)
{
    Stream input = Console.OpenStandardInput();
    Stream output = Console.OpenStandardOutput();
    try
    {
        if (args.Length != 1)
        {
            return 2;
        }

        var modelDir = Path.GetFullPath(args[0]);
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(Path.Combine(modelDir, "checksums.json")));
        foreach (var file in new[] { "model.int8.onnx", "tokens.txt" })
        {
            await using var stream = File.OpenRead(Path.Combine(modelDir, file));
            // A missing entry, or a hash that differs other than in letter case, throws; this ends
            // in the worker_failed reply and exit code 1.
            if (!expected!.TryGetValue(file, out var expectedHash)
                || !Convert.ToHexString(await SHA256.HashDataAsync(stream))
                    .Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Model checksum mismatch");
            }
        }

        // The recognizer paths below are relative, so they resolve inside the model directory.
        Directory.SetCurrentDirectory(modelDir);
        var config = new OfflineRecognizerConfig();
        config.ModelConfig.SenseVoice.Model = "model.int8.onnx";
        config.ModelConfig.SenseVoice.Language = "auto";
        config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1;
        config.ModelConfig.Tokens = "tokens.txt";
        config.ModelConfig.NumThreads = 2;
        config.ModelConfig.Debug = 0;
        config.ModelConfig.Provider = "cpu";
        using var recognizer = new OfflineRecognizer(config);
        // Decodes one second of zeros (SampleRate samples) so this work is done before "ready" is
        // sent.
        using (var warmup = recognizer.CreateStream())
        {
            warmup.AcceptWaveform(AudioRules.SampleRate, new float[AudioRules.SampleRate]);
            recognizer.Decode(warmup);
            _ = warmup.Result.Text;
        }
        await PipeProtocol.WriteAsync(output, new SpeechMessage("", "ready"));

        while (true)
        {
            var request = await PipeProtocol.ReadAsync(input);
            if (request.Kind != "recognize" || request.Audio is null || !AudioRules.Valid(request.Audio))
            {
                await PipeProtocol.WriteAsync(output, new SpeechMessage(request.Id, "error", Error: "invalid_audio"));
                continue;
            }

            var samples = new float[request.Audio.Length / 2];
            double energy = 0;
            for (var i = 0; i < samples.Length; i++)
            {
                // Two little-endian bytes are scaled by 1/32768 into [-1, 1). For example, bytes
                // 0x00 0x40 give 16384, which becomes 0.5. A trailing odd byte is skipped by the
                // halved length.
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(request.Audio.AsSpan(i * 2, 2)) / 32768f;
                energy += samples[i] * samples[i];
            }

            var started = Stopwatch.StartNew();
            var text = "";
            // An RMS of 0.001 or less counts as silence and yields empty text without decoding.
            // Zero samples give NaN, which also fails this test.
            if (Math.Sqrt(energy / samples.Length) > .001)
            {
                using var stream = recognizer.CreateStream();
                stream.AcceptWaveform(AudioRules.SampleRate, samples);
                recognizer.Decode(stream);
                text = stream.Result.Text;
            }

            // Both buffers are zeroed so the audio does not linger in memory.
            Array.Clear(samples);
            Array.Clear(request.Audio);
            await PipeProtocol.WriteAsync(output, new SpeechMessage(request.Id, "result", Text: text, ElapsedMilliseconds: started.ElapsedMilliseconds));
        }
    }
    catch (EndOfStreamException)
    {
        return 0;
    }
    catch (Exception exception)
    {
        if (Environment.GetEnvironmentVariable("RIFT_WORKER_DIAGNOSTICS") == "1")
        {
            Console.Error.WriteLine(exception.GetType().Name + "\n" + exception.StackTrace);
        }
        try
        {
            await PipeProtocol.WriteAsync(output, new SpeechMessage("", "error", Error: "worker_failed"));
        }
        catch (IOException)
        {
        }

        return 1;
    }
}
