// Does the native host's part: hands PribedexProxy native strings and prints what comes back, still shifted.
// Usage: Example.exe URL REQUEST_JSON SHIFT
using System;
using System.Runtime.InteropServices;
using TaltaTia;

public static class Program
{
    public static void Main(string[] args)
    {
        IntPtr url = Marshal.StringToHGlobalAuto(args[0]);
        IntPtr request = Marshal.StringToHGlobalAuto(args[1]);
        int shift = int.Parse(args[2]);

        PribedexProxy.SetProxyCpp(url, 0);
        Print(PribedexProxy.GetCurrentTime(url, 0, shift));
        Print(PribedexProxy.PingUsbAPI(url, request, 0));
        Print(PribedexProxy.GetUsbAPI(url, request, 0, shift));

        Marshal.FreeHGlobal(url);
        Marshal.FreeHGlobal(request);
    }

    private static void Print(IntPtr result)
    {
        Console.WriteLine(Marshal.PtrToStringAuto(result));
        Marshal.FreeHGlobal(result);
    }
}
