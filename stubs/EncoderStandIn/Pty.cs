// Part of the encoder hardware stand-in: a pseudo-terminal (openpty through libc) in raw mode, published as a
// symbolic link named after the Windows device instance id of the USB interface it stands in for.
using System.Runtime.InteropServices;
using System.Text;

namespace EncoderStandIn;

internal sealed class Pty : IDisposable
{
    [DllImport("libc", SetLastError = true)] private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint count, int timeout);
    [DllImport("libc")] private static extern int close(int fd);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    private readonly int master;
    private readonly int slave;
    private readonly object writeLock = new();
    private volatile bool open = true;

    public Pty(string link)
    {
        var name = new byte[128];
        if (openpty(out master, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new IOException($"openpty failed: {Marshal.GetLastPInvokeError()}");
        var termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        Name = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        Link = link;
        File.Delete(link);
        File.CreateSymbolicLink(link, Name);
    }

    public string Name { get; }

    public string Link { get; }

    // Reads on a thread of its own until the port is disposed, handing on each chunk received.
    public void Start(Action<byte[]> received) => new Thread(() =>
    {
        var buffer = new byte[256];
        while (open)
        {
            var fd = new PollFd { Fd = master, Events = 1 };
            if (poll(ref fd, 1, 100) <= 0 || (fd.Revents & 1) == 0)
                continue;
            var count = read(master, buffer, buffer.Length);
            if (count > 0 && open)
                received(buffer[..(int)count]);
        }
    }) { IsBackground = true, Name = Link }.Start();

    public void Write(byte[] data)
    {
        lock (writeLock)
            if (open)
                write(master, data, data.Length);
    }

    // The link goes first, as a USB interface disappears before its port closes.
    public void Dispose()
    {
        lock (writeLock)
        {
            if (!open)
                return;
            open = false;
            File.Delete(Link);
            close(master);
            close(slave);
        }
    }
}
