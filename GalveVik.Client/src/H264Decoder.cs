/*
 * Decodes H.264 through a Media Foundation decoder transform and converts each frame it produces
 * into a packed 24-bit BGR byte array. The constructor takes a reference on the shared runtime
 * through MFRuntimeClient, then enumerates and activates a decoder. It sets an H.264 input type,
 * picks an RGB32 or NV12 output type, and starts streaming. DrainAllPendingOutput pulls frames by
 * calling TryDrainOnce repeatedly; that method reads the frame size lazily, renegotiates the
 * output type on a stream change, locks the sample and hands the pixels to YuvConverter. Dispose
 * ends the stream, releases the transform and drops the runtime reference.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace GalveVik.Client;

public sealed class H264Decoder : IDisposable
{
    /// <summary>
    /// Enumeration flags for MFTEnumEx, ORed together into the flag sets tried in
    /// InitializeDecoder.
    /// </summary>
    private const uint MFT_ENUM_FLAG_HARDWARE = 4u;
    private const uint MFT_ENUM_FLAG_SYNCMFT = 1u;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 64u;
    /// <summary>
    /// HRESULTs compared with SharpGenException.ResultCode.Code in TryDrainOnce: NEED_MORE_INPUT
    /// ends a drain, and STREAM_CHANGE triggers output renegotiation and a retry.
    /// </summary>
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = -1072861838;
    private const int MF_E_TRANSFORM_STREAM_CHANGE = -1072861855;
    private const int MF_E_NOTACCEPTING = -1072875851;

    /// <summary>
    /// Subtype GUIDs and media-type attribute keys passed to IMFMediaType Set/GetGUID/GetUInt64
    /// when building and inspecting input and output types.
    /// </summary>
    private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264_ES = new("3F40F4F0-5622-4FF8-B6D8-A17A584BEE5E");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MFSampleExtension_CleanPoint = new("9CDF01D8-A0F0-43BA-B077-EAA06CBD728A");
    private static readonly Guid MFSampleExtension_Discontinuity = new("9CDF01D9-A0F0-43BA-B077-EAA06CBD728A");

    /// <summary>
    /// Activated transform, assigned in InitializeDecoder. It stays null if construction fails
    /// before activation, which is why Dispose null-checks it.
    /// </summary>
    private Vortice.MediaFoundation.IMFTransform _decoder = null!;
    /// <summary>
    /// Output frame size, rounded down to even by UpdateDimensions. It stays 0 until first read,
    /// and TryDrainOnce treats _width == 0 as not yet known.
    /// </summary>
    private int _width;
    private int _height;
    private int _stride;
    private bool _disposed;
    private readonly int _initialW;
    private readonly int _initialH;
    /// <summary>
    /// Set by SelectOutputType; it chooses the buffer sizing, the minimum-length checks and which
    /// converter TryDrainOnce calls.
    /// </summary>
    private bool _outputIsRgb32;
    private bool _dumpedFirstDecode;
    private long _inputPts;
    // Visible (crop-rect) dimensions, which can be smaller than the encoded
    // buffer (the encoder pads width/height to 16-pixel alignment).
    private int _visibleW;
    private int _visibleH;
    /// <summary>
    /// Running count of too-short samples and the time of the last log line; MaybeLogEmptySample
    /// uses them to write at most one entry every two seconds.
    /// </summary>
    private long _emptySampleCount;
    private DateTime _lastEmptySampleLog = DateTime.MinValue;
    // Diagnostic tracing: each distinct line is logged only once.
    private static readonly bool TraceVerbose = Environment.GetEnvironmentVariable("GALVEVIK_TRACE_H264") == "1";
    /// <summary>
    /// Static, so the once-only set is shared by all decoder instances: a line traced by one
    /// decoder is never written again by another.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _tracedOnce = new();
    /// <summary>
    /// TryAdd fails for a line already seen, so repeats return before any I/O. File errors are
    /// swallowed so tracing cannot interrupt decoding.
    /// </summary>
    private static void TraceDecodeOnce(string line)
    {
        if (!_tracedOnce.TryAdd(line, 0)) return;
        try
        {
            System.IO.Directory.CreateDirectory(@"C:\ProgramData\GalveVik\debug-h264");
            System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-trace.log",
                $"[{DateTime.Now:O}] {line}\n");
        }
        catch { }
    }

    /// <summary>
    /// Non-positive sizes fall back to 1920x1080; these values are only hints written into the
    /// input media type.
    /// </summary>
    public H264Decoder(int initialWidth = 1920, int initialHeight = 1080)
    {
        _initialW = initialWidth > 0 ? initialWidth : 1920;
        _initialH = initialHeight > 0 ? initialHeight : 1080;
        // Taken before InitializeDecoder so the runtime is running for enumeration. The catch
        // below calls Dispose, whose Shutdown balances this reference even on failure.
        MFRuntimeClient.EnsureStarted();
        // A failed start releases the runtime reference and any transform already created.
        try { InitializeDecoder(); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Decoded frame size from the current output type, 0 until UpdateDimensions has run.
    /// </summary>
    public int Width => _width;

    public int Height => _height;

    /// <summary>
    /// Order matters: enumerate and activate, set the input type, choose the output type, then send
    /// the streaming notifications.
    /// </summary>
    private void InitializeDecoder()
    {
        var inputType = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_H264 };
        var outputType = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_NV12 };

        // Synchronous software H.264 first; hardware and async MFTs are tried later.
        IntPtr classes = IntPtr.Zero;
        uint count = 0;
        // Each set is tried in order until MFTEnumEx reports at least one class. A throwing call
        // counts as zero and moves on; the final entry passes no flags at all.
        uint[] flagSets = {
            MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,   // sync SW first (Microsoft H.264 decoder)
            MFT_ENUM_FLAG_SORTANDFILTER,
            MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,   // hardware
            MFT_ENUM_FLAG_SYNCMFT | 2u | MFT_ENUM_FLAG_SORTANDFILTER,   // async as well
            0,
        };
        foreach (var flags in flagSets)
        {
            try
            {
                MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder, flags, inputType, outputType, out classes, out count);
                if (count > 0) break;
            }
            catch { count = 0; }
        }
        // Reached only when every flag set threw or found nothing, so no transform exists yet.
        if (count == 0)
        {
            throw new InvalidOperationException("No H.264 decoder MFT available (tried HW, SW, async, all)");
        }
        try
        {
            // MFTEnumEx returns a CoTaskMem array of IMFActivate pointers, and only the first
            // entry is activated. Its wrapper releases it via using; the finally block releases
            // the others and frees the array even if activation throws.
            var actPtr = Marshal.ReadIntPtr(classes);
            using var activate = new IMFActivate(actPtr);
            var iidTransform = new Guid("bf94c121-5b05-4e6f-8000-ba598961414d");
            activate.ActivateObject<IMFTransform>(iidTransform, out var transform);
            _decoder = transform ?? throw new InvalidOperationException("ActivateObject returned null");
        }
        finally
        {
            // Release remaining (unused) activate pointers to avoid leaking COM refs.
            for (uint i = 1; i < count; i++)
            {
                // Entries are pointer-sized, so entry i sits at byte i * IntPtr.Size; on 64-bit,
                // entry 2 is at offset 16.
                var p = Marshal.ReadIntPtr(classes, (int)i * IntPtr.Size);
                if (p != IntPtr.Zero) Marshal.Release(p);
            }
            Marshal.FreeCoTaskMem(classes);
        }

        var attributeId = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        // Best effort: a transform that rejects this attribute is still used.
        try { _decoder.Attributes.Set(attributeId, (uint)1); } catch { }

        // Input type (H.264) with expected output size hints (not strict).
        var inType = MediaFactory.MFCreateMediaType();
        inType.Set(MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
        inType.Set(MF_MT_SUBTYPE, MFVideoFormat_H264);
        inType.Set(MF_MT_INTERLACE_MODE, (uint)VideoInterlaceMode.Progressive);
        // PackUInt64 puts width in the high 32 bits and height in the low 32, e.g. 1920x1080
        // becomes (1920 << 32) | 1080. The frame rate is 8/1 and the pixel aspect ratio is 1:1.
        inType.Set(MF_MT_FRAME_SIZE, PackUInt64((uint)_initialW, (uint)_initialH));
        inType.Set(MF_MT_FRAME_RATE, PackUInt64(8, 1));
        inType.Set(MF_MT_PIXEL_ASPECT_RATIO, PackUInt64(1, 1));
        // Set before SelectOutputType, which enumerates the output types the transform offers once
        // this input type is in place.
        _decoder.SetInputType(0, inType, 0);
        inType.Dispose();

        // Output type: prefer RGB32, fall back to NV12.
        SelectOutputType();

        // Sent only after both types are set; Dispose sends the matching end-of-stream and
        // end-streaming messages.
        _decoder.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
        _decoder.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
    }

    /// <summary>
    /// The first pass walks every offered output type looking for RGB32; only if none matches does
    /// a second pass look for NV12. A pass ends when GetOutputAvailableType throws past the last
    /// index. Each candidate is disposed by its using block, including the one that gets set. Also
    /// called after a stream change.
    /// </summary>
    private void SelectOutputType()
    {
        var guids = new[] { MFVideoFormat_RGB32, MFVideoFormat_NV12 };
        for (int gi = 0; gi < guids.Length; gi++)
        {
            var g = guids[gi];
            int i = 0;
            while (true)
            {
                IMFMediaType candidate;
                try { candidate = _decoder.GetOutputAvailableType(0, i); }
                catch { break; }
                using (candidate)
                {
                    var sub = candidate.GetGUID(MF_MT_SUBTYPE);
                    if (sub == g)
                    {
                        _decoder.SetOutputType(0, candidate, 0);
                        _outputIsRgb32 = (g == MFVideoFormat_RGB32);
                        return;
                    }
                }
                i++;
            }
        }
        throw new InvalidOperationException("Decoder doesn't support NV12 or RGB32 output");
    }

    /// <summary>
    /// Example: PackUInt64(8, 1) is 0x0000000800000001, frame rate 8/1.
    /// </summary>
    private static ulong PackUInt64(uint high, uint low) => ((ulong)high << 32) | low;

    /// <summary>
    /// Drain output samples the MFT has pending (at most 10) until it signals
    /// NEED_MORE_INPUT or yields no frame. Returns the dimensions of the most
    /// recent frame drained so callers can paint it.
    /// </summary>
    private (int w, int h) DrainAllPendingOutput(byte[] bgrBuffer)
    {
        // At most 10 calls. A (0, 0) result stops the loop, and if nothing was drained the method
        // returns (0, 0). Each frame overwrites bgrBuffer, so only the last one drained remains.
        int safety = 0;
        (int w, int h) last = (0, 0);
        while (safety++ < 10)
        {
            var drained = TryDrainOnce(bgrBuffer);
            if (drained.w == 0 && drained.h == 0) break;
            last = drained;
        }
        return last;
    }

    /// <summary>
    /// The loop exists only to retry after a stream change; every other path returns a size or
    /// rethrows.
    /// </summary>
    private unsafe (int w, int h) TryDrainOnce(byte[] bgrBuffer)
    {
        // Per-event trace (only when env var enabled) so we can see the queue state.
        OutputStreamInfo info;
        while (true)
        {
            info = _decoder.GetOutputStreamInfo(0);
            // When the transform provides its own samples, Sample stays null below and the
            // transform fills it in; otherwise this method allocates one.
            bool provides = (info.Flags & 0x100) != 0;   // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
            bool canProvide = (info.Flags & 0x200) != 0; // MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
            if (TraceVerbose)
            {
                try { System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-trace.log",
                    $"[{DateTime.Now:O}] streamInfo Flags=0x{(uint)info.Flags:X} Size={info.Size} provides={provides} canProvide={canProvide}\n"); } catch { }
            }
            IMFSample? sample = null;
            IMFMediaBuffer? extMem = null;
            if (!provides)
            {
                // Uses the size the transform asks for, or derives one. For 1920x1080, RGB32 needs
                // 1920*1080*4 = 8,294,400 bytes and NV12 needs 1920*1080*3/2 = 3,110,400.
                int bufSize = info.Size;
                if (bufSize <= 0)
                {
                    if (_width == 0) UpdateDimensions();
                    int width = _width > 0 ? _width : 1920;
                    int height = _height > 0 ? _height : 1080;
                    // RGB32 = 4 bytes/pixel, NV12 = 1.5 bytes/pixel
                    bufSize = _outputIsRgb32 ? (width * height * 4) : (width * height * 3 / 2);
                }
                // A non-power-of-two alignment is replaced with 16. MFCreateAlignedMemoryBuffer
                // takes alignment minus one, so 16 is passed as 15.
                int align = info.Alignment > 0 ? info.Alignment : 16;
                if ((align & (align - 1)) != 0) align = 16;
                extMem = MediaFactory.MFCreateAlignedMemoryBuffer(bufSize, align - 1);
                sample = MediaFactory.MFCreateSample();
                sample.AddBuffer(extMem);
            }
            var outputBuffer = new OutputDataBuffer
            {
                StreamID = 0,
                Sample = sample,
                Status = 0,
            };
            try
            {
                // A single output buffer for stream 0; on success, outputBuffer.Sample holds the
                // decoded frame.
                _decoder.ProcessOutput(ProcessOutputFlags.None, 1, ref outputBuffer, out var status);
                if (TraceVerbose)
                {
                    try { System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-trace.log",
                        $"[{DateTime.Now:O}]   ProcessOutput OK status={status} dbStatus={outputBuffer.Status} sampleNotNull={outputBuffer.Sample != null}\n"); } catch { }
                }
            }
            catch (SharpGen.Runtime.SharpGenException comEx)
            {
                // This log write is not gated by TraceVerbose, so every ProcessOutput failure is
                // appended to the trace file.
                try { System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-trace.log",
                    $"[{DateTime.Now:O}]   ProcessOutput threw HR=0x{comEx.ResultCode.Code:X}: {comEx.Message}\n"); } catch { }
                // NEED_MORE_INPUT means no frame is pending, so the allocated sample is released
                // and (0, 0) ends the drain. STREAM_CHANGE renegotiates the output type, refreshes
                // the size and retries with a newly sized sample. Any other HRESULT is rethrown.
                int hr = comEx.ResultCode.Code;
                if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    sample?.Dispose(); extMem?.Dispose();
                    return (0, 0);
                }
                if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    sample?.Dispose(); extMem?.Dispose();
                    SelectOutputType();
                    UpdateDimensions();
                    continue;
                }
                throw;
            }
            // For transform-provided samples this is the first non-null value; null means no frame
            // was produced.
            sample = outputBuffer.Sample;
            if (sample == null) { extMem?.Dispose(); return (0, 0); }
            var buf = sample.GetBufferByIndex(0);
            // Read lazily, because the frame size is known only once the transform has produced
            // output.
            if (_width == 0) UpdateDimensions();

            // Render at the visible dims when known, otherwise at the decoder's
            // frame size; the pixel reads walk the (possibly padded) buffer.
            int visibleW = _visibleW > 0 ? _visibleW : _width;
            int visibleH = _visibleH > 0 ? _visibleH : _height;
            // Three bytes per visible pixel; 1920x1080 needs 6,220,800. A smaller bgrBuffer skips
            // the conversion below.
            int rgbBytesNeeded = visibleW * visibleH * 3;

            // Log sample/buffer state before Lock so we have evidence of empty
            // buffers even when Lock itself fails.
            int totalLen = 0;
            // If TotalLength throws, totalLen stays 0 and the sample is dropped by the length
            // check below.
            try { totalLen = sample.TotalLength; } catch { }
            if (TraceVerbose)
            {
                try
                {
                    int bufCount = sample.BufferCount;
                    System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-trace.log",
                        $"[{DateTime.Now:O}]   sample bufCount={bufCount} totalLen={totalLen}\n");
                }
                catch { }
            }

            // NV12 output is sized to the height padded up to the next 16-row
            // macroblock boundary; samples shorter than expected are dropped.
            int alignedH = ((_height + 15) / 16) * 16;
            // For 1920x1080, alignedH is 1088, so NV12 needs 1920*1088*3/2 = 3,133,440 bytes,
            // while RGB32 needs 1920*1080*4 = 8,294,400.
            int minBytesNv12 = _width * alignedH * 3 / 2;
            int minBytesRgb32 = _width * _height * 4;
            int minCheck = _outputIsRgb32 ? minBytesRgb32 : minBytesNv12;
            // A short sample is released and (0, 0) returned, which also ends
            // DrainAllPendingOutput's loop.
            if (totalLen < minCheck)
            {
                MaybeLogEmptySample(totalLen, minCheck);
                buf.Dispose();
                sample.Dispose();
                extMem?.Dispose();
                return (0, 0);
            }

            // Try IMF2DBuffer.Lock2D first, which reports the real row pitch.
            // Buffers that don't expose IMF2DBuffer fall back to the classic
            // Lock → copy → Unlock path.
            IntPtr outPtr = IntPtr.Zero;
            int outMax = 0;
            int outLen = 0;
            bool using2D = false;
            int actualStride = _width; // source row pitch
            IMF2DBuffer? buf2d = null;
            // A buffer without IMF2DBuffer yields null; an exception is treated the same way.
            try { buf2d = buf.QueryInterfaceOrNull<IMF2DBuffer>(); } catch { buf2d = null; }
            if (buf2d != null)
            {
                try
                {
                    buf2d.Lock2D(out outPtr, out int pitch);
                    // The pitch may be negative, so only its magnitude is kept. outLen uses the
                    // NV12 formula with 16-row-aligned height: pitch 1920 at height 1080 gives
                    // 1920*1088*3/2 = 3,133,440.
                    actualStride = Math.Abs(pitch);
                    int outputCodedH = ((_height + 15) / 16) * 16;
                    outLen = actualStride * outputCodedH * 3 / 2; // NV12 bytes
                    outMax = outLen;
                    using2D = true;
                    TraceDecodeOnce($"Lock2D OK pitch={pitch} actualStride={actualStride} _wxh={_width}x{_height}");
                }
                catch (Exception ex)
                {
                    TraceDecodeOnce($"Lock2D FAILED: {ex.GetType().Name}: {ex.Message} — falling back to Lock()");
                    // Some MFTs expose IMF2DBuffer without actually supporting
                    // Lock2D. Fall through to the classic Lock() path so
                    // decoding still works.
                    buf2d.Dispose();
                    buf2d = null;
                }
            }
            if (!using2D)
            {
                // The pitch is recovered from the NV12 size formula: outLen 3,133,440 with coded
                // height 1088 gives 3,133,440*2/3264 = 1920. It is clamped to at least _width, and
                // falls back to _width when the height is 0.
                buf.Lock(out outPtr, out outMax, out outLen);
                // A plain IMFMediaBuffer.Lock() gives us one linear chunk, so
                // derive the row pitch from its length and the coded height.
                int outputCodedH = ((_height + 15) / 16) * 16; // H.264 MB-aligned encoded height
                int impliedStride = outputCodedH > 0
                    ? outLen * 2 / (3 * outputCodedH)
                    : _width;
                actualStride = impliedStride >= _width ? impliedStride : _width;
                TraceDecodeOnce($"Lock() fallback outLen={outLen} outMax={outMax} _wxh={_width}x{_height} impliedStride={impliedStride} actualStride={actualStride}");
            }
            try
            {
                if (TraceVerbose)
                {
                    bool nonZero = false;
                    // Scans at most the first 4096 bytes for any nonzero byte, as evidence of real
                    // pixel data.
                    int probe = Math.Min(outLen > 0 ? outLen : outMax, 4096);
                    byte* pp = (byte*)outPtr;
                    for (int i = 0; i < probe; i++) { if (pp[i] != 0) { nonZero = true; break; } }
                    try
                    {
                        System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-trace.log",
                            $"[{DateTime.Now:O}]   bufLock max={outMax} len={outLen} nonZero(first{probe})={nonZero}\n");
                    }
                    catch { }

                    // Dump the first raw output to disk for offline comparison.
                    // One-shot per decoder.
                    if (!_dumpedFirstDecode)
                    {
                        // Set before the write, so a failing dump is not retried on later frames.
                        _dumpedFirstDecode = true;
                        try
                        {
                            string dir = @"C:\ProgramData\GalveVik\debug-h264";
                            System.IO.Directory.CreateDirectory(dir);
                            var raw = new byte[outMax];
                            Marshal.Copy(outPtr, raw, 0, outMax);
                            System.IO.File.WriteAllBytes(
                                System.IO.Path.Combine(dir, $"client-flat-rgb{(_outputIsRgb32 ? 1 : 0)}-len{outLen}-max{outMax}.bin"),
                                raw);
                        }
                        catch { }
                    }
                }

                // Compute source strides for format conversion. The MFT can return
                // the buffer with a stride larger than width; use the actual stride
                // so we copy row-by-row, not assume tightly-packed buffer.
                int alignedHRgb32 = ((_height + 15) / 16) * 16;
                int actualRgb32Stride = actualStride; // set by the Lock / Lock2D branch above
                int rgb32Bytes = _width * alignedHRgb32 * 3 / 2;
                int rgb32MinBytes = _width * _height * 4;
                int minDataNeeded = _outputIsRgb32 ? rgb32MinBytes : rgb32Bytes;
                // Conversion runs only when the destination is large enough and the locked length
                // meets the format minimum, computed as in the earlier check. Otherwise bgrBuffer
                // keeps its previous contents.
                if (bgrBuffer.Length >= rgbBytesNeeded && outLen >= minDataNeeded)
                {
                    if (_outputIsRgb32)
                    {
                        // Source row pitch in bytes: the Lock2D pitch, or width*4 for a linear
                        // lock, e.g. 1920*4 = 7680.
                        int dstStridePix = using2D ? actualStride : _width * 4;
                        ConvertBgraToBgr24((byte*)outPtr, bgrBuffer, visibleW, visibleH, dstStridePix);
                    }
                    else
                    {
                        // Passes the 16-row-aligned height and the real row pitch, so the
                        // converter walks the padded source while writing only visibleW x visibleH
                        // pixels.
                        ConvertNv12ToBgr24Padded((byte*)outPtr, bgrBuffer, visibleW, visibleH, alignedHRgb32, actualRgb32Stride);
                    }
                }
            }
            finally
            {
                // The unlock matches whichever lock succeeded. Unlock2D errors are ignored so the
                // 2D interface is still released.
                if (using2D)
                {
                    try { buf2d!.Unlock2D(); } catch { }
                    buf2d?.Dispose();
                }
                else
                {
                    buf.Unlock();
                }
            }
            buf.Dispose(); sample.Dispose(); extMem?.Dispose();
            // Buffer, sample and caller-allocated memory are released only after unlocking.
            return (visibleW, visibleH);
        }
    }

    /// <summary>
    /// Delegates to YuvConverter; srcStrideBytes is the source row pitch in bytes.
    /// </summary>
    private unsafe static void ConvertBgraToBgr24(byte* bgra, byte[] bgr, int width, int height, int srcStrideBytes)
        => YuvConverter.BgraToBgr24(bgra, bgr, width, height, srcStrideBytes);

    /// <summary>
    /// Width sits in the high 32 bits of the packed frame size and height in the low 32. Both are
    /// rounded down to even, so 1081 becomes 1080. A negative default stride is made positive and
    /// raised to at least _width. If the attribute is absent, GetUInt32 throws and the width is
    /// rounded up to 16, so 1916 becomes 1920.
    /// </summary>
    private void UpdateDimensions()
    {
        using var mt = _decoder.GetOutputCurrentType(0);
        var size = mt.GetUInt64(MF_MT_FRAME_SIZE);
        _width = (int)(size >> 32);
        _height = (int)(size & 0xFFFFFFFF);
        // Align to even for chroma subsampling (NV12 requires even dims).
        _width &= ~1;
        _height &= ~1;
        try
        {
            int stride = (int)mt.GetUInt32(MF_MT_DEFAULT_STRIDE);
            _stride = stride < 0 ? -stride : stride;
            if (_stride < _width) _stride = _width;
        }
        catch
        {
            // Fallback for NV12 output: pitch is frequently aligned to 16 (or 32).
            _stride = (_width + 15) & ~15;
        }
    }

    /// <summary>
    /// Treats the source as unpadded by passing height as the padded height and width as the
    /// stride.
    /// </summary>
    private unsafe static void ConvertNv12ToBgr24(byte* nv12, byte[] bgr, int width, int height)
        => ConvertNv12ToBgr24Padded(nv12, bgr, width, height, height, width);

    /// <summary>
    /// Every call is counted, but a line is written at most once per 2000 ms. The first call always
    /// logs because the timestamp starts at DateTime.MinValue.
    /// </summary>
    private void MaybeLogEmptySample(int totalLen, int expected)
    {
        _emptySampleCount++;
        var now = DateTime.UtcNow;
        if ((now - _lastEmptySampleLog).TotalMilliseconds < 2000) return;
        _lastEmptySampleLog = now;
        try
        {
            System.IO.Directory.CreateDirectory(@"C:\ProgramData\GalveVik\debug-h264");
            System.IO.File.AppendAllText(@"C:\ProgramData\GalveVik\debug-h264\decoder-empty.log",
                $"[{DateTime.Now:O}] decoder produced empty sample: totalLen={totalLen} expected={expected} _wxh={_width}x{_height} runningCount={_emptySampleCount}\n");
        }
        catch { }
    }

    private unsafe static void ConvertNv12ToBgr24Padded(byte* nv12, byte[] bgr, int width, int height, int paddedH, int stride)
        => YuvConverter.Nv12ToBgr24(nv12, bgr, width, height, paddedH, stride);

    /// <summary>
    /// Repeat calls return early, so Shutdown runs once per instance and balances the constructor's
    /// EnsureStarted, including after a failed construction. Errors from the end messages are
    /// ignored so the transform is still released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_decoder != null)
            {
                // Signal end of stream and end of streaming before releasing the MFT.
                _decoder.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_END_OF_STREAM, 0);
                _decoder.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_END_STREAMING, 0);
            }
        }
        catch { }
        _decoder?.Dispose();
        MFRuntimeClient.Shutdown();
    }
}

/// <summary>
/// Reference-counted MFStartup/MFShutdown. Several decoders may exist at once;
/// sharing one MFStartup avoids the second Shutdown prematurely tearing down the first.
/// </summary>
internal static class MFRuntimeClient
{
    /// <summary>
    /// Number of live EnsureStarted references, read and changed only under _lock.
    /// </summary>
    private static int _refCount;
    private static readonly object _lock = new();

    public static void EnsureStarted()
    {
        lock (_lock)
        {
            // MFStartup runs only on the 0-to-1 transition; later callers just increment.
            if (_refCount == 0) MediaFactory.MFStartup(false);
            _refCount++;
        }
    }

    public static void Shutdown()
    {
        lock (_lock)
        {
            // Extra Shutdown calls are ignored, so the count never goes negative. MFShutdown runs
            // only when it drops to 0, and its errors are swallowed.
            if (_refCount <= 0) return;
            _refCount--;
            if (_refCount == 0)
            {
                try { MediaFactory.MFShutdown(); } catch { }
            }
        }
    }
}
