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

  /// <summary>
  /// The server that is asked: <see cref="Url"/>, unless LWRFSTUDIO_LICENSE_URL names another.
  /// </summary>
  private static string ServerUrl => System.Environment.GetEnvironmentVariable("LWRFSTUDIO_LICENSE_URL") is { Length: > 0 } url ? url : Url;

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>
  /// Tells the server what happened on this PC and reads its answer; <c>null</c> when the server
  /// does not answer, or answers with something that cannot be read.
  /// </summary>
  public static OnlineAnswer? Send(string pcId, string what, bool licensed, string detail) {
    try {
      var body = JsonSerializer.Serialize(new { pcId, @event = what, licensed, detail, version = Version }, Json);
      using var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl) {
        Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
      };
      using var response = Client.Send(request);
      if (!response.IsSuccessStatusCode) return null;
      using var stream = response.Content.ReadAsStream();
      return JsonSerializer.Deserialize<OnlineAnswer>(stream, Json);
    }
    catch (System.Exception ex) when (ex is HttpRequestException or System.Threading.Tasks.TaskCanceledException or JsonException) {
      return null;
    }
  }
}
