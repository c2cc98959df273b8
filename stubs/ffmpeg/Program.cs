// Stand-in for the bundled FFmpeg engine: FFmpeg can't be packed into this build here, so this
// program replaces its own process with the system's ffmpeg (Debian's package), handing on every
// argument. Pipes, exit code and a kill then reach the real ffmpeg.
using System;
using System.Runtime.InteropServices;

namespace VfcNxt.Stubs
{
    internal static class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int execvp(string file, string[] argv);

        private static int Main(string[] args)
        {
            string[] argv = new string[args.Length + 2];
            argv[0] = "ffmpeg";
            Array.Copy(args, 0, argv, 1, args.Length);
            execvp("ffmpeg", argv);
            Console.Error.WriteLine("ffmpeg stand-in: could not start ffmpeg (errno " + Marshal.GetLastWin32Error() + ").");
            return 127;
        }
    }
}
