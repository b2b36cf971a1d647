// Stand-in for the trading terminal (terminal64.exe), a host program that is not rebuilt here.
// It appends the arguments it was started with to terminal64.log in its working directory and exits.
using System.IO;

internal static class Terminal64Stub
{
    private static void Main(string[] args)
    {
        File.AppendAllText("terminal64.log", string.Join(" ", args) + "\n");
    }
}
