/*
 * Keeps one running instance per user and desktop session by naming a mutex and a pipe after the
 * scope, the user's SID and the session id. The constructor tries to create that mutex already
 * owned, and IsFirst records whether it was new. A later launch calls SendToFirst to write its
 * newline-joined arguments over the pipe. The first instance calls Listen, which serves one client
 * at a time on a background task and passes the split arguments to a callback. Dispose stops that
 * loop and releases the mutex.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FlipClock;

/// <summary>
/// First instance owns a per-user, per-session mutex and a pipe server. A
/// second launch hands its normalized arguments to the owner and exits.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Byte limit shared by sender and listener for one hand-off.
    /// </summary>
    private const int MaxMessage = 4 * 1024;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _pipe;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    public bool IsFirst { get; }

    private SingleInstance(string scope)
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // The user name is used only when no SID is available; the session id keeps separate
        // logons of the same user apart.
        _pipe = scope + "." + sid + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
        // The Local\ prefix puts the mutex in the session namespace; created is false when another
        // process already made it.
        _mutex = new Mutex(true, @"Local\" + _pipe, out var created);
        IsFirst = created;
    }

    /// <summary>Claim the per-user, per-desktop-session mutex.</summary>
    public static SingleInstance Claim(string scope) => new(scope);

    public bool SendToFirst(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipe,
                PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(5000);
            if (GetNamedPipeServerProcessId(client.SafePipeHandle, out var pid))
            {
                AllowSetForegroundWindow(pid);
            }
            // Arguments that contain a newline are dropped, since newline is the separator:
            // ["a","b\nc","d"] sends "a\nd".
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n",
                Array.FindAll(args, a => a.IndexOf('\n') < 0)));
            // Anything over 4096 bytes becomes an empty message, so the owner gets no arguments
            // rather than a cut-off list.
            if (bytes.Length > MaxMessage) bytes = [];
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            client.WaitForPipeDrain();
            return true;
        }
        catch { return false; }
    }

    public void Listen(Action<string[]> onArgs)
    {
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(_pipe,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);
                    using var read = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // A client that connects but never closes is cut off after two seconds; that
                    // cancellation lands in the general catch because the outer token is still
                    // live.
                    read.CancelAfter(TimeSpan.FromSeconds(2));
                    var buffer = new byte[MaxMessage];
                    var total = 0;
                    int bytesRead;
                    // Reading stops when the client closes or the 4096-byte buffer is full.
                    while (total < buffer.Length &&
                           (bytesRead = await server.ReadAsync(buffer.AsMemory(total), read.Token)) > 0)
                    {
                        total += bytesRead;
                    }
                    var text = Encoding.UTF8.GetString(buffer, 0, total);
                    // An empty message yields an empty array rather than [""].
                    onArgs(text.Length == 0 ? [] : text.Split('\n'));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    // One accepted-but-unread client must not stop future hand-offs.
                    try { await Task.Delay(500, token); }
                    catch { break; }
                }
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex.
        if (IsFirst) try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
