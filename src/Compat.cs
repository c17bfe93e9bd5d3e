// Members that the code calls from newer .NET and Windows Forms, which net48 lacks and the
// Polyfill package does not give. Each keeps the nearest net48 behaviour. They sit in the
// global namespace (HighDpiMode in its own) so that every file sees them without a using.
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

internal static class Compat
{
    extension(Application)
    {
        /// <summary>
        /// net48 takes its DPI mode from app.config before any window exists; nothing can be
        /// changed from code, so this reports that the mode was not applied.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>The cue banner of a single-line edit control (EM_SETCUEBANNER) where Win32 has one.</summary>
        public string PlaceholderText
        {
            set => box.HandleCreated += (_, _) =>
            {
                try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value); }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            };
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public static string Replace(this string s, string oldValue, string newValue, StringComparison comparison)
    {
        var sb = new System.Text.StringBuilder();
        int start = 0, i;
        while ((i = s.IndexOf(oldValue, start, comparison)) >= 0)
        {
            sb.Append(s, start, i - start).Append(newValue);
            start = i + oldValue.Length;
        }
        return sb.Append(s, start, s.Length - start).ToString();
    }

    /// <summary>Stops the listener when the token is cancelled, so the pending accept ends.</summary>
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token)
    {
        using (token.Register(listener.Stop))
        {
            try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }

    extension(File)
    {
        /// <summary>An unbuffered stream stands for the handle; RandomAccess.Read reads it at an offset.</summary>
        public static FileStream OpenHandle(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options) =>
            new(path, mode, access, share, 1, options);
    }
}

internal static class RandomAccess
{
    public static int Read(FileStream handle, byte[] buffer, long fileOffset)
    {
        handle.Position = fileOffset;
        return handle.Read(buffer, 0, buffer.Length);
    }
}
