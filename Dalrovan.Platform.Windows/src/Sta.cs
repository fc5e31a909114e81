/*
 * Runs a function on a thread of its own in a single-threaded apartment, for COM objects such as
 * the shell's that must live in one, and hands back its result or rethrows its exception.
 */
using System.Runtime.ExceptionServices;

namespace Dalrovan.Platform.Windows;

public static class Sta
{
    /// <summary>
    /// Runs <paramref name="f"/> on a new STA thread and waits for it. Its exception is rethrown on the
    /// caller's thread with the original stack. Where apartments don't exist the thread is an ordinary one.
    /// </summary>
    public static T Run<T>(Func<T> f)
    {
        T result = default!;
        ExceptionDispatchInfo? error = null;
        var thread = new Thread(() =>
        {
            try { result = f(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        }) { IsBackground = true, Name = "Dalrovan STA" };
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        error?.Throw();
        return result;
    }
}
