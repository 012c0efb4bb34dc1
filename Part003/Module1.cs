using System;
using System.Diagnostics;

class Module1
{
    public static byte Flag;
    /// <summary>
    /// Stays null until InitializeFunctionPointers runs; then index 0 holds GetCurrentProcess and
    /// index 1 holds GetProcessId.
    /// </summary>
    static IntPtr[] FunctionPointers;

    static public Process GetCurrentProcess()
    {
        return Process.GetCurrentProcess();
    }

    static public int GetProcessId(Process process)
    {
        return process.Id;
    }

    static unsafe void InitializeFunctionPointers()
    {
        FunctionPointers = new IntPtr[2];

        // Callers must cast each entry back to its matching delegate* signature before invoking
        // it.
        FunctionPointers[0] = (IntPtr)(delegate*<Process>)&GetCurrentProcess;
        FunctionPointers[1] = (IntPtr)(delegate*<Process, int>)&GetProcessId;
    }
}
