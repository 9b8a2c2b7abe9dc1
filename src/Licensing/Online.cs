using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>
/// More information about how a shape is allowed to be used, based on the answer from the server.
/// </summary>
/// <param name="Blocked">Whether the user should not be able to extrude anything.</param>
/// <param name="TrialEnd">When the trial ends (if the user has not paid).</param>
/// <param name="Revoked">Whether the server believes that the license code has been compromised.</param>
/// <param name="LatestVersion">The latest version known to the server.</param>
/// <param name="ReleaseNotes">The release notes of the latest version.</param>
public sealed record OnlineAnswer(bool Blocked, System.DateOnly? TrialEnd, bool Revoked = false, string LatestVersion = "", string ReleaseNotes = "");

/// <summary>
/// Tools for proving online that the user is licensed.
/// </summary>
public static class Online {
  /// <summary>
  /// The server URL.
  /// </summary>
  public const string Url = "https://license-server.example/api";

  /// <summary>
  /// The version of the software.
  /// </summary>
  public static string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";

  /// <summary>
  /// One client is shared by every call in this class, so connections are reused rather than
  /// reopened. The three-second timeout caps how long a check can wait; a slow or unreachable
  /// server then fails with a cancellation exception after three seconds instead of holding up the
  /// caller.
  /// </summary>
  private static readonly HttpClient Client = new() { Timeout = System.TimeSpan.FromSeconds(3) };
}
