/*
 * Reports the process architecture as arm64 when it is Arm64 and as x86_64 for everything else.
 */
using System.Runtime.InteropServices;

namespace Kiln.Core;

public static class ArchInfo
{
    public static string Native => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x86_64";
}
