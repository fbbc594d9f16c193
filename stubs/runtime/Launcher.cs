/*
 * Stand-in for the bundled Python runtime (not this project's code): runtime\python.exe and
 * pythonw.exe. A managed exe, so Mono runs it from an install folder whose files have no execute
 * bit; it replaces itself with the machine's python3 and the same arguments, so the process id
 * that the client and the updater watch stays the same.
 */
using System;
using System.Runtime.InteropServices;

static class Launcher {
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args) {
        var argv = new string[args.Length + 2];
        argv[0] = "python3";
        args.CopyTo(argv, 1);
        execvp(argv[0], argv);
        Console.Error.WriteLine("python3 could not be started: errno " + Marshal.GetLastWin32Error());
        return 127;
    }
}
