using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SkyCarpet.Licensing;

/// <summary>The answer to typing a key: told the player the words, not thrown away.</summary>
internal readonly record struct ActivationResult(bool Ok, string Message);

/// <summary>
/// The direct sale's licence: a key typed once in the game, exchanged with the service for a
/// licence file signed with the service's key, and checked offline from then on.
///
/// Only the public half of the key pair is in this file; the private half lives on the shop's
/// server, so the game can recognise a real licence but cannot make one.
/// </summary>
internal sealed class DirectLicence
{
    /// <summary>Where a player without a licence is sent to buy one.</summary>
    public const string BuyUrl = "https://shop.example/skycarpet/buy/";

    /// <summary>Where a buyer can look up their key again.</summary>
    public const string FindKeyUrl = "https://shop.example/skycarpet/key/";

    /// <summary>
    /// The activation endpoint, used unless another is passed in; the check endpoint is derived
    /// from it.
    /// </summary>
    private const string DefaultService = "https://shop.example/skycarpet/api/activate";

    /// <summary>The longest the game waits on the network; a shop that is down must not hang it.</summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The service's half of the key pair; the private half signs keys and never ships.</summary>
    private const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA1KSSHTZJS7WpgsElnk/+
        wYAZvxfMbQ6AQZB+etsCgu0d/hgewEpTWjzgtr0UVgyFxWkQfbdCYxkCVnFE8X8N
        8ssdzxdRD6LX962cbpQ1h0r83jz0BURpw9b8JknbdWatFt6f1GUe2zCt3xAncJ4y
        xtdlgdhJkWYAVz99R4zPwEdPahe/BQrkVAlKOJvXN9JcqkuRs8WNj0JNa6XIhLyb
        GbVsgtPzJ6IHK3QBiodml+Z6r9CQp8LdwHWRtNX1udE5f5mjSY2GQO1IqCHL4Dcb
        LbVEEkQrGXtXQ+YkkPRG4KBNvwMRXgoVXf3m0Sab/RQma2jv2pM3M794BViIY5tB
        XxZU+6CCQ7N0eDsn4Vc5rFtPN3BkFJuN6cu31Zm4/2mxomyosBn7KV59Bkubq7I+
        CKFSyUET/N3KXkA9YiuEenG/1erXzapUq8y4DO0D07ulvmvZQ5sj0fcf4OFxdDeN
        vMqrydQOQVXt1TqVyrxS6yO7DWbuTTAIGlkoX7whz/rxAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Case-insensitive, so a licence this class saved with the default PascalCase names reads back
    /// the same as one in the service's casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string licencePath;
    private readonly string noticePath;
    private readonly string activateUrl;
    private readonly string checkUrl;

    public DirectLicence(string? folder = null, string? service = null)
    {
        // With no folder passed, the licence is kept per user under local application data.
        folder ??= System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkyCarpet");
        licencePath = System.IO.Path.Combine(folder, "licence.json");
        noticePath = System.IO.Path.Combine(folder, "licence-notice.txt");
        activateUrl = service ?? DefaultService;
        // Every "activate" in the URL becomes "check", so a passed-in service URL needs that word
        // for check-ins to go to a separate endpoint.
        checkUrl = activateUrl.Replace("activate", "check");
    }

    /// <summary>The PC's own name in this licence's terms; stable per machine.</summary>
    public static string DeviceId { get; } = MakeDeviceId();

    /// <summary>True when a licence file for this PC is present and its signature checks out.</summary>
    public bool IsOwned
    {
        get
        {
            var l = Read();
            // Verifies also compares the device, so a licence file copied from another PC fails
            // here.
            return l is not null && Verifies(l, DeviceId);
        }
    }

    /// <summary>
    /// What the last check-in left in the licence folder when it removed the licence. Null when
    /// there is nothing to say.
    /// </summary>
    public string? Notice
    {
        get
        {
            try
            {
                return File.Exists(noticePath) ? File.ReadAllText(noticePath) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Exchanges a typed key for a signed licence and saves it; network, timeout, JSON and file
    /// failures come back as a result with a sentence for the player instead of throwing.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        try
        {
            using var http = new HttpClient { Timeout = ServiceTimeout };
            // Pasted keys are trimmed; the device id is what the returned licence gets bound to.
            var body = JsonSerializer.Serialize(new { key = key.Trim(), device = DeviceId,
                machine = Environment.MachineName });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(activateUrl, content);
            var reply = JsonSerializer.Deserialize<ActivateReply>(await response.Content.ReadAsStringAsync(), Json);
            if (reply is null)
            {
                return new(false, "The shop's answer couldn't be read. Try again in a few minutes.");
            }
            if (!reply.Ok)
            {
                BravoTra.Diagnostics.AppLog.Warn($"Activation refused: {reply.Message}");
                return new(false, reply.Message ?? "That key couldn't be activated.");
            }
            // The licence is verified before it is saved, so a reply whose signature doesn't match
            // this device is never written to disk.
            if (reply.Licence is null || !Verifies(reply.Licence, DeviceId))
            {
                BravoTra.Diagnostics.AppLog.Warn("Activation: the shop's license didn't verify");
                return new(false, "The shop's answer couldn't be verified. Make sure the game is up to date.");
            }
            // Creates the folder on first activation; the directory name is never null because
            // licencePath is always a folder combined with a file name.
            Directory.CreateDirectory(Path.GetDirectoryName(licencePath)!);
            await File.WriteAllTextAsync(licencePath, JsonSerializer.Serialize(reply.Licence));
            // A successful activation clears any notice left by an earlier removal.
            Delete(noticePath);
            return new(true, reply.Message ?? "Unlocked.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or IOException or UnauthorizedAccessException)
        {
            // The reason goes down the log: what the player reads is the packaged sentence.
            BravoTra.Diagnostics.AppLog.Warn("Activation failed", e);
            return new(false, "The shop couldn't be reached. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Asks the shop once whether the key is still live on this PC, after the offline check has
    /// already passed.
    ///
    /// True: the shop confirmed it now. False: it answered that the key is no longer on this PC,
    /// so the licence file is removed and the shop's message is left in the licence folder for
    /// <see cref="Notice"/>. Null: there was no licence to check or no usable answer, and the
    /// file stays; an outage is not an answer.
    /// </summary>
    public async Task<bool?> CheckInAsync()
    {
        var licence = Read();
        // Only a licence that already passes offline is asked about; anything else returns null
        // and the file is left alone.
        if (licence is null || !Verifies(licence, DeviceId))
        {
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = ServiceTimeout };
            using var content = new StringContent(
                JsonSerializer.Serialize(licence), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(checkUrl, content);
            var reply = JsonSerializer.Deserialize<CheckReply>(await response.Content.ReadAsStringAsync(), Json);
            // An error reply or an unreadable body counts as no answer, the same as an outage.
            if (reply is null || !reply.Ok)
            {
                return null;
            }
            if (reply.Active)
            {
                return true;
            }
            BravoTra.Diagnostics.AppLog.Warn($"Check-in: the key is no longer on this PC ({reply.Message})");
            // The notice is written before the licence is deleted; if that write throws, the catch
            // returns null and the licence stays.
            await File.WriteAllTextAsync(noticePath, reply.Message
                ?? "This key is no longer on this PC.");
            Delete(licencePath);
            return false;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or IOException or UnauthorizedAccessException)
        {
            // A timeout surfaces as TaskCanceledException, so it lands here too and keeps the
            // licence.
            return null;
        }
    }

    /// <summary>
    /// The machine GUID Windows keeps, falling back to the computer's name, hashed into a short
    /// hex id.
    /// </summary>
    private static string MakeDeviceId()
    {
        // Stays null when the key or value is missing or the registry can't be read, and the
        // computer name is hashed instead.
        string? guid = null;
        try
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
        }
        // With the prefix, the id differs from a bare hash of the same GUID.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("skycarpet:" + (guid ?? Environment.MachineName)));
        // SHA-256 gives 32 bytes; the first 16 become 32 lowercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>The three fields the service signed, in its order.</summary>
    private static string SignedText(LicenceFile l) =>
        $"skycarpet-licence-v1\ndevice={l.Device}\npurchase={l.Purchase}\nissued={l.Issued}\n";

    /// <summary>
    /// The device must match exactly before the signature is checked; bad base64, a missing field
    /// or a key import failure counts as not verified rather than throwing.
    /// </summary>
    private static bool Verifies(LicenceFile licence, string device)
    {
        if (licence.Device != device)
        {
            return false;
        }
        try
        {
            using var key = RSA.Create();
            key.ImportFromPem(PublicKey);
            return key.VerifyData(Encoding.UTF8.GetBytes(SignedText(licence)),
                Convert.FromBase64String(licence.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private LicenceFile? Read()
    {
        try
        {
            return File.Exists(licencePath)
                ? JsonSerializer.Deserialize<LicenceFile>(File.ReadAllText(licencePath), Json)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Failures are swallowed; File.Delete does not throw for a file that isn't there.
    /// </summary>
    private static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    // The service's key names, as this client receives them.
    private sealed record LicenceFile(string Device, string Purchase, string Issued, string Signature);

    private sealed record ActivateReply(bool Ok, string? Message, LicenceFile? Licence);

    private sealed record CheckReply(bool Ok, bool Active, string? Reason, string? Message);
}
