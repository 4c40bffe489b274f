// Stand-in for a flight controller: the pseudo-terminal it answers on (Linux libc calls), not
// product code.
using System.Runtime.InteropServices;

namespace GardeTro.Stubs.FlightController;

/// <summary>The master side of a pseudo-terminal in raw mode; SlavePath is what the program opens.</summary>
public sealed class Pty : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, nuint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

    private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, POLLHUP = 0x10;
    private int _fd;

    public string SlavePath { get; }
    /// <summary>Whether the last Read found no one holding the slave side.</summary>
    public bool HungUp { get; private set; }

    public Pty()
    {
        _fd = posix_openpt(O_RDWR | O_NOCTTY);
        if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0)
            throw new IOException($"posix_openpt failed, errno {Marshal.GetLastPInvokeError()}");
        SlavePath = Marshal.PtrToStringAnsi(ptsname(_fd))!;
        // termios is 60 bytes on glibc x64 and arm64; the buffer leaves room.
        byte[] termios = new byte[128];
        if (tcgetattr(_fd, termios) == 0)
        {
            cfmakeraw(termios);
            tcsetattr(_fd, 0, termios);
        }
    }

    /// <summary>Bytes the program wrote, or an empty array after waitMs with none (or with no one on the other side).</summary>
    public byte[] Read(int waitMs)
    {
        var fds = new[] { new PollFd { Fd = _fd, Events = POLLIN } };
        if (_fd < 0 || poll(fds, 1, waitMs) <= 0 || (fds[0].Revents & POLLIN) == 0)
        {
            HungUp = (fds[0].Revents & POLLHUP) != 0;
            // With the slave side closed, poll reports a hang-up at once; wait so as not to spin.
            if (_fd >= 0 && fds[0].Revents != 0) Thread.Sleep(waitMs);
            return [];
        }
        byte[] buf = new byte[4096];
        nint n = read(_fd, buf, buf.Length);
        if (n <= 0) { Thread.Sleep(waitMs); return []; }
        return buf[..(int)n];
    }

    public void Write(byte[] data)
    {
        for (int off = 0; off < data.Length && _fd >= 0;)
        {
            byte[] chunk = off == 0 ? data : data[off..];
            nint n = write(_fd, chunk, chunk.Length);
            if (n <= 0) return;
            off += (int)n;
        }
    }

    public void Dispose()
    {
        int fd = Interlocked.Exchange(ref _fd, -1);
        if (fd >= 0) close(fd);
    }
}
