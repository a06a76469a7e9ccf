/*
 * Runs the Python interpreter from python314.dll in the launcher's directory, passing this
 * process's arguments through Py_Main and returning its exit code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class Program
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    [DllImport("python314.dll",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Unicode)]
    private static extern int Py_Main(
        int argc,
        [MarshalAs(UnmanagedType.LPArray,
                   ArraySubType = UnmanagedType.LPWStr)]
        string[] argv);

    public static int Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Needed before Py_Main is first called, because the DLL is loaded on that first call and
        // must be found in this directory.
        SetDllDirectory(baseDir);

        string[] fullArgs = new string[args.Length + 1];
        // Py_Main expects a C-style argv, so slot 0 holds a program path and the user's arguments
        // follow unchanged.
        fullArgs[0] = Path.Combine(baseDir, "python.exe");
        Array.Copy(args, 0, fullArgs, 1, args.Length);
        return Py_Main(fullArgs.Length, fullArgs);
    }
}
