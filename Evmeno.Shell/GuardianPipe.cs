using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Evmeno.Shell;

/// <summary>
/// Thin client for the guardian's pause pipe. Every failure mode (guardian not installed, not
/// running, pipe busy) reads back as null rather than an exception, so the settings UI can treat
/// "no answer" as one state instead of catching several different exceptions at every call site.
/// </summary>
internal static class GuardianPipe
{
    private const string PipeName = "Evmeno.Guard.Pause";
    private const int ConnectTimeoutMs = 3_000;
    private const int MaxResponseBytes = 4_096;

    /// <summary>Returns the guardian's parsed JSON status, or null when it can't be reached.</summary>
    public static Task<JsonElement?> StatusAsync() => SendAsync(new { op = "status" });

    /// <summary>Sets or changes the password.</summary>
    public static Task<JsonElement?> SetPasswordAsync(string next, string? current) =>
        SendAsync(new { op = "set", next, current = current ?? string.Empty });

    public static Task<JsonElement?> PauseAsync(string password) =>
        SendAsync(new { op = "pause", password });

    public static Task<JsonElement?> VerifyAsync(string password) =>
        SendAsync(new { op = "verify", password });

    public static Task<JsonElement?> ResumeAsync(string password) =>
        SendAsync(new { op = "resume", password });

    private static async Task<JsonElement?> SendAsync(object request)
    {
        string json = JsonSerializer.Serialize(request);

        try
        {
            using var client = new NamedPipeClientStream(
                ".", // the guardian runs on this machine
                PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            // ConnectAsync throws TimeoutException after 3 s when no server is listening, and the
            // catch below turns that into null. ConfigureAwait(true) resumes on the caller's
            // context.
            await client.ConnectAsync(ConnectTimeoutMs).ConfigureAwait(true);

            // Message mode can only be set once connected. It lets the reply be read as one
            // message.
            client.ReadMode = PipeTransmissionMode.Message;

            byte[] payload = Encoding.UTF8.GetBytes(json);
            await client.WriteAsync(payload.AsMemory(0, payload.Length)).ConfigureAwait(true);
            await client.FlushAsync().ConfigureAwait(true);

            byte[] buffer = new byte[MaxResponseBytes];
            // There is only one read. A reply over 4096 bytes comes back cut off, fails to parse
            // and gives null.
            int read = await client.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(true);
            if (read <= 0)
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(buffer.AsMemory(0, read));
            // Clone detaches the element from the document, which is disposed when this returns.
            return document.RootElement.Clone();
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Not installed / not running / busy / garbled reply -- all one answer to the UI.
            return null;
        }
    }
}
