/*
 * Transcribes a recorded meeting with Windows' own desktop speech recognizer (SAPI), fed from the
 * WAV file instead of the microphone. The SAPI automation objects (SpInprocRecognizer, SpFileStream)
 * are created late-bound and set up for free dictation. Results are then taken from the recognition
 * context's event queue through its native ISpEventSource, woken by a Win32 event, so no message
 * loop or COM event sink is needed. Each recognized phrase becomes one line, read through ISpPhrase;
 * the end-of-stream event ends the transcript. Off Windows there is no recognizer and the
 * transcript is empty.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

/// <summary>Speech to text for a recorded WAV, on this PC, with nothing sent anywhere.</summary>
public static class MeetingSpeech
{
    const int EndStream = 34, Recognition = 38;                  // SPEI_END_SR_STREAM, SPEI_RECOGNITION
    const ulong Interest = (1UL << 30) | (1UL << 33)              // SPFEI_FLAGCHECK, required by SetInterest
                           | (1UL << EndStream) | (1UL << Recognition);

    /// <summary>The words spoken in the WAV file, one recognized phrase a line; empty when none were
    /// recognized. Throws InvalidOperationException when Windows has no speech recognizer.</summary>
    public static Task<string> TranscribeAsync(string wavPath, CancellationToken ct) =>
        OperatingSystem.IsWindows() ? Task.Run(() => Transcribe(wavPath, ct), ct) : Task.FromResult("");

    static string Transcribe(string wavPath, CancellationToken ct)
    {
        if (Type.GetTypeFromProgID("SAPI.SpInprocRecognizer") is not { } recognizerType ||
            Type.GetTypeFromProgID("SAPI.SpFileStream") is not { } streamType)
            throw new InvalidOperationException("Windows speech recognition isn't available on this PC.");
        dynamic recognizer = Activator.CreateInstance(recognizerType)!;
        dynamic file = Activator.CreateInstance(streamType)!;
        dynamic? context = null, grammar = null;
        try
        {
            file.Open(wavPath, 0, false);                          // SSFMOpenForRead
            ((ISpRecognizer)(object)recognizer).SetInput((object)file, 1);
            context = recognizer.CreateRecoContext();
            var events = (ISpEventSource)(object)context!;
            events.SetInterest(Interest, Interest);
            events.SetNotifyWin32Event();
            using var wake = new NotifyHandle(events.GetNotifyEventHandle());
            grammar = context!.CreateGrammar(0);
            grammar!.DictationLoad("", 0);                         // SLOStatic
            grammar.DictationSetState(1);                          // SGDSActive
            recognizer.State = 1;                                  // SRSActive

            var lines = new List<string>();
            var batch = new SpEvent[16];
            for (var ended = false; !ended;)
            {
                WaitHandle.WaitAny([wake, ct.WaitHandle], 1000);
                ct.ThrowIfCancellationRequested();
                events.GetEvents((uint)batch.Length, batch, out var fetched);
                foreach (var e in batch.AsSpan(0, (int)fetched))
                {
                    if ((e.Kind & 0xFFFF) == Recognition && e.LParam != 0 && Text(e.LParam) is { Length: > 0 } said)
                        lines.Add(said);
                    ended |= (e.Kind & 0xFFFF) == EndStream;
                    Clear(e);
                }
            }
            return string.Join(Environment.NewLine, lines);
        }
        finally
        {
            if (grammar is not null)
            {
                try { grammar.DictationSetState(0); } catch (COMException) { }
                Marshal.FinalReleaseComObject((object)grammar);
            }
            if (context is not null) Marshal.FinalReleaseComObject((object)context);
            Marshal.FinalReleaseComObject((object)recognizer);
            try { file.Close(); } catch (COMException) { }
            Marshal.FinalReleaseComObject((object)file);
        }
    }

    /// <summary>The whole phrase of a recognition result, with SAPI's replacements ("two" → "2").</summary>
    static string Text(nint result)
    {
        var phrase = (ISpPhrase)Marshal.GetObjectForIUnknown(result);
        try
        {
            if (phrase.GetText(0, uint.MaxValue, 1, out var text, out _) < 0 || text == 0) return "";
            try { return Marshal.PtrToStringUni(text)?.Trim() ?? ""; }
            finally { Marshal.FreeCoTaskMem(text); }
        }
        finally { Marshal.ReleaseComObject(phrase); }
    }

    /// <summary>Frees what an event carries, as SAPI's SpClearEvent does: objects and tokens are
    /// released, pointers and strings freed.</summary>
    static void Clear(SpEvent e)
    {
        if (e.LParam == 0) return;
        switch (e.Kind >> 16)
        {
            case 1 or 2: Marshal.Release(e.LParam); break;         // SPET_LPARAM_IS_TOKEN, _OBJECT
            case 3 or 4: Marshal.FreeCoTaskMem(e.LParam); break;   // SPET_LPARAM_IS_POINTER, _STRING
        }
    }

    /// <summary>The context's notify event, owned by SAPI, as something .NET can wait on.</summary>
    sealed class NotifyHandle : WaitHandle
    {
        public NotifyHandle(nint handle) => SafeWaitHandle = new SafeWaitHandle(handle, false);
    }

    /// <summary>SPEVENT: the event id in the low 16 bits of Kind, the lParam's type in the high 16.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SpEvent
    {
        public int Kind;
        public uint StreamNumber;
        public ulong AudioOffset;
        public nint WParam;
        public nint LParam;
    }

    /// <summary>ISpRecognizer, up to SetInput (ISpProperties' four methods come first).</summary>
    [ComImport, Guid("C2B5F241-DAA0-4507-9E16-5A1EAA2B7A5C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpRecognizer
    {
        void SetPropertyNum(nint name, int value);
        void GetPropertyNum(nint name, out int value);
        void SetPropertyString(nint name, nint value);
        void GetPropertyString(nint name, out nint value);
        void SetRecognizer(nint token);
        void GetRecognizer(out nint token);
        void SetInput([MarshalAs(UnmanagedType.IUnknown)] object input, int allowFormatChanges);
    }

    /// <summary>ISpEventSource with ISpNotifySource's seven methods first.</summary>
    [ComImport, Guid("BE7A9CCE-5F9E-11D2-960F-00C04F8EE628"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpEventSource
    {
        void SetNotifySink(nint sink);
        void SetNotifyWindowMessage(nint window, uint message, nint wParam, nint lParam);
        void SetNotifyCallbackFunction(nint callback, nint wParam, nint lParam);
        void SetNotifyCallbackInterface(nint callback, nint wParam, nint lParam);
        void SetNotifyWin32Event();
        [PreserveSig] int WaitForNotifyEvent(uint milliseconds);
        [PreserveSig] nint GetNotifyEventHandle();
        void SetInterest(ulong eventInterest, ulong queuedInterest);
        void GetEvents(uint count, [Out] SpEvent[] events, out uint fetched);
        void GetInfo(nint info);
    }

    /// <summary>ISpPhrase, up to GetText; a recognition result implements it.</summary>
    [ComImport, Guid("1A5C0354-B621-4B5A-8791-D306ED379E53"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpPhrase
    {
        void GetPhrase(out nint phrase);
        void GetSerializedPhrase(out nint phrase);
        [PreserveSig] int GetText(uint start, uint count, int useReplacements, out nint text, out byte displayAttributes);
    }
}
