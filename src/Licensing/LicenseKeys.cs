using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>
/// Signs and reads the licences for the LW RF Studio.
/// </summary>
/// <remarks>
/// A licence has two parts: the text that says what the buyer bought
/// (and whose PC it is for), and a signature of that text made with
/// <b>the ECDSA key of Zalritec AS</b>. The part that checks a
/// licence holds the public key only, and so it can check licences
/// but cannot sign new ones.
/// </remarks>
public static class LicenseKeys
{
    public const string Product = "LWRFStudio";

    /// <summary>The contact form for licences.</summary>
    public const string Contact = "https://vendor.example/contact";

    public const string OrderUrl = "https://vendor.example/order?product=LWRFStudio";

    public const string Begin = "-----BEGIN LW RF STUDIO LICENCE-----";
    public const string End = "-----END LW RF STUDIO LICENCE-----";

    /// <summary>
    /// The public key of Zalritec AS that a licence's signature is checked against.
    /// </summary>
    public const string ZalritecPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZKs2WNQw2I3o6ffoadGGnt0RVOuvka0xCIAv2679RayMojz27B7YYatmTXb2U1a3X3FulHVcXYIx0RQTSaDl/w==";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Makes a licence text from a licence, signing it with the key.</summary>
    public static string Sign(LicenseInfo info, ECDsa privateKey)
    {
        // The signature covers these exact serialized bytes. Read checks the bytes as they arrive
        // and deserializes only after that, so the JSON options never have to reproduce the same
        // bytes.
        var body = JsonSerializer.SerializeToUtf8Bytes(info, Json);
        var signature = privateKey.SignData(body, HashAlgorithmName.SHA256);
        var text = Convert.ToBase64String(body) + "." + Convert.ToBase64String(signature);

        var sb = new StringBuilder().AppendLine(Begin);
        // Wraps the text at 64 characters a line. Read strips all whitespace, so the wrapping is
        // only for display. For example, 150 characters become lines of 64, 64 and 22.
        for (var i = 0; i < text.Length; i += 64)
            sb.AppendLine(text.Substring(i, Math.Min(64, text.Length - i)));
        return sb.AppendLine(End).ToString();
    }

    /// <summary>
    /// Checks a licence for this PC and on this day.
    /// </summary>
    /// <exception cref="LicenseException">
    /// The text is damaged, was changed, was not issued by Zalritec AS, or is for another PC, or it has run out.
    /// </exception>
    public static LicenseInfo Verify(string text, string machineId, DateOnly today, string? publicKey = null)
    {
        var info = Read(text, publicKey);
        // The comparison ignores case and separators, so "abcd-1234-..." matches "ABCD1234...".
        if (Normalize(info.MachineId) != Normalize(machineId))
            throw new LicenseException(
                $"This licence is for the PC with ID {info.MachineId}, but this PC is {machineId}. " +
                $"Ask for a licence for this PC with the contact form at {Contact}.");
        // The expiry day itself is still valid; the check fails from the day after. A licence
        // without Expires never runs out.
        if (info.Expires is { } expires && today > expires)
            throw new LicenseException(
                $"This licence expired on {expires:yyyy-MM-dd}. Use the contact form at {Contact} to renew it.");
        return info;
    }

    /// <summary>
    /// Reads a licence text without checking that this PC is the one it is for.
    /// </summary>
    public static LicenseInfo Read(string text, string? publicKey = null)
    {
        // The markers and all whitespace are removed before splitting, so a licence that was
        // re-wrapped or indented still reads. Base64 never contains '.', so exactly one dot
        // separates the body from the signature.
        var parts = new string(text
                .Replace(Begin, "").Replace(End, "")
                .Where(c => !char.IsWhiteSpace(c))
                .ToArray())
            .Split('.');
        if (parts.Length != 2)
            throw new LicenseException("This is not an LW RF Studio licence.");

        byte[] body, signature;
        try
        {
            body = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            throw new LicenseException(
                "The licence text is damaged: copy all of it, including the BEGIN and END lines.");
        }

        using var key = ECDsa.Create();
        // When publicKey is null the built-in key is used; passing a key checks against that one
        // instead.
        key.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(publicKey ?? ZalritecPublicKey), out _);
        // The signature is checked before the body is parsed, so the content of an unsigned body
        // is never acted on.
        if (!key.VerifyData(body, signature, HashAlgorithmName.SHA256))
            throw new LicenseException(
                "The licence is not valid: it was changed, or it was not issued by Zalritec AS.");

        LicenseInfo info;
        // A body that is the JSON literal null deserializes to null and is treated like malformed
        // JSON.
        try { info = JsonSerializer.Deserialize<LicenseInfo>(body, Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new LicenseException("The licence content cannot be read."); }

        if (info.Product != Product)
            throw new LicenseException("This licence is for another product.");
        return info;
    }

    private static string Normalize(string id) =>
        new string(id.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
