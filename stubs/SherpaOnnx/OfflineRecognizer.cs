// Stand-in for the managed SherpaOnnx API, whose NuGet package is not served here: only the members
// that RiftInput.SpeechWorker calls, handing on to the real native engine, libsherpa-onnx-c-api.so
// (with libonnxruntime.so) from npm's sherpa-onnx-linux-x64 or -arm64 1.13.8, copied beside the program.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>SherpaOnnxOfflineRecognizerConfig up to model_config.sense_voice, in the C header's
/// order on a 64-bit machine; the rest of the C struct stays zero, which takes the library's defaults.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OfflineRecognizerConfig
{
    private int _sampleRate, _featureDim;
    public OfflineModelConfig ModelConfig;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineModelConfig
{
    // transducer (3), paraformer (1), nemo_ctc (1), whisper (4 strings, 3 ints: 6) and tdnn (1).
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] private long[] _otherModels;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string Tokens;
    public int NumThreads;
    public int Debug;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string Provider;
    // model_type, modeling_unit, bpe_vocab, telespeech_ctc.
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private long[] _otherOptions;
    public OfflineSenseVoiceModelConfig SenseVoice;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineSenseVoiceModelConfig
{
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string Model;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string Language;
    public int UseInverseTextNormalization;
}

public sealed record OfflineRecognizerResult(string Text);

public sealed class OfflineRecognizer : IDisposable
{
    private const int ConfigBytes = 4096; // well beyond the whole C struct
    private readonly IntPtr _handle;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        IntPtr block = Marshal.AllocHGlobal(ConfigBytes);
        try
        {
            Marshal.Copy(new byte[ConfigBytes], 0, block, ConfigBytes);
            Marshal.StructureToPtr(config, block, false);
            _handle = Native.SherpaOnnxCreateOfflineRecognizer(block); // the library copies the strings
            Marshal.DestroyStructure<OfflineRecognizerConfig>(block);
        }
        finally
        {
            Marshal.FreeHGlobal(block);
        }
        if (_handle == IntPtr.Zero) throw new InvalidOperationException("Invalid recognizer config");
    }

    public OfflineStream CreateStream() => new(Native.SherpaOnnxCreateOfflineStream(_handle));

    public void Decode(OfflineStream stream) => Native.SherpaOnnxDecodeOfflineStream(_handle, stream.Handle);

    public void Dispose() => Native.SherpaOnnxDestroyOfflineRecognizer(_handle);
}

public sealed class OfflineStream : IDisposable
{
    internal OfflineStream(IntPtr handle) => Handle = handle;

    internal IntPtr Handle { get; }

    public void AcceptWaveform(int sampleRate, float[] samples)
        => Native.SherpaOnnxAcceptWaveformOffline(Handle, sampleRate, samples, samples.Length);

    public OfflineRecognizerResult Result
    {
        get
        {
            IntPtr result = Native.SherpaOnnxGetOfflineStreamResult(Handle);
            try
            {
                // text is the first field of SherpaOnnxOfflineRecognizerResult.
                return new(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(result)) ?? "");
            }
            finally
            {
                Native.SherpaOnnxDestroyOfflineRecognizerResult(result);
            }
        }
    }

    public void Dispose() => Native.SherpaOnnxDestroyOfflineStream(Handle);
}

internal static class Native
{
    private const string Library = "sherpa-onnx-c-api";

    [DllImport(Library)] internal static extern IntPtr SherpaOnnxCreateOfflineRecognizer(IntPtr config);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOfflineRecognizer(IntPtr recognizer);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxCreateOfflineStream(IntPtr recognizer);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOfflineStream(IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxAcceptWaveformOffline(IntPtr stream, int sampleRate, float[] samples, int count);
    [DllImport(Library)] internal static extern void SherpaOnnxDecodeOfflineStream(IntPtr recognizer, IntPtr stream);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxGetOfflineStreamResult(IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOfflineRecognizerResult(IntPtr result);
}
