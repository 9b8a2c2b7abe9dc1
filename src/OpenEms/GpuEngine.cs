using System.Diagnostics;
using AntennaCore.Licensing;

namespace AntennaCore.OpenEms;

/// <summary>Chooses the openEMS engine: the GPU one only when it is asked for, the licence allows it
/// and the openEMS at hand offers it; otherwise the CPU engine, with the reason.</summary>
public static class GpuEngine
{
    public static (bool Gpu, string Note) Choose(string openEmsExe, bool useGpu)
    {
        if (!useGpu)
            return (false, "GPU not requested");
        if (!Edition.GpuAllowed)
            return (false, "this licence does not include the GPU engine");
        if (!Usage(openEmsExe).Contains("--engine=gpu", StringComparison.Ordinal))
            return (false, "this openEMS has no GPU engine");
        return (true, "openEMS offers --engine=gpu");
    }

    /// <summary>The usage text openEMS prints when started without a model; "" when it cannot be run.</summary>
    private static string Usage(string openEmsExe)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo(openEmsExe)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            })!;
            var error = proc.StandardError.ReadToEndAsync();
            var text = proc.StandardOutput.ReadToEnd() + error.Result;
            if (!proc.WaitForExit(10000)) proc.Kill();
            return text;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return "";
        }
    }
}
