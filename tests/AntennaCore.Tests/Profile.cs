using System.Runtime.CompilerServices;

namespace AntennaCore.Tests;

/// <summary>The licence and trial files go to a temporary profile, never to the real one.</summary>
internal static class Profile
{
    [ModuleInitializer]
    internal static void UseTemporaryProfile() => Use(Directory.CreateTempSubdirectory("profile").FullName);

    /// <summary>Points the application-data folders (XDG on Linux) at <paramref name="dir"/>.</summary>
    internal static void Use(string dir)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
    }
}
