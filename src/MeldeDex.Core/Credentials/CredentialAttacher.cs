/*
 * Puts a credential's current key or token on an outgoing HttpRequestMessage, either as a header
 * or as a field inside a JSON-object or form body. Apply resolves the placement and value, then
 * hands off to ApplyHeader or ApplyBody. ApplyBody buffers the body, rewrites it or restores the
 * original bytes, and swaps the content through Replace, which carries the old content headers
 * across and disposes the old content. A false return means nothing was attached, and the reason
 * is written to the activity log.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;

namespace MeldeDex.Core.Credentials;

/// <summary>Puts a credential's secret (API key or current access token) on an outgoing request.</summary>
public static class CredentialAttacher
{
    /// <summary>Body placement only rewrites bodies up to this size.</summary>
    public const long MaxBodyBytes = 1024 * 1024;

    /// <summary>
    /// Attaches <paramref name="credential"/> to <paramref name="request"/> at <paramref name="placement"/>
    /// (null = the credential's default placement). Returns false, and logs why, when nothing was attached:
    /// no secret/token yet, or a body that is not a JSON object / form under 1 MB with a Content-Length.
    /// </summary>
    public static bool Apply(HttpRequestMessage request, CredentialRecord credential, CredentialPlacement? placement = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credential);
        // Falls back to the credential's own default, then to a bearer header when the credential
        // has none.
        placement ??= credential.DefaultPlacement ?? CredentialPlacement.BearerHeader();

        var secret = credential.CurrentSecret;
        if (string.IsNullOrEmpty(secret))
        {
            ActivityLog.Write($"Credential '{credential.Name}' has no {(credential.UsesTokens ? "token" : "key")} yet; request sent without it.");
            return false;
        }
        // Checked only after the secret, so a credential with no secret returns false even with a
        // nameless placement.
        if (string.IsNullOrWhiteSpace(placement.Name))
            throw new ArgumentException("A placement needs a parameter name.", nameof(placement));

        // The prefix is prepended verbatim; a null prefix sends the bare secret.
        var value = (placement.ValuePrefix ?? "") + secret;
        return placement.Location == CredentialPlacementLocation.Header
            ? ApplyHeader(request, placement.Name.Trim(), value)
            : ApplyBody(request, credential, placement.Name.Trim(), value);
    }

    private static bool ApplyHeader(HttpRequestMessage request, string name, string value)
    {
        // An existing header of that name is removed first, so the credential replaces any value
        // instead of adding a second one.
        if (request.Headers.TryGetValues(name, out _)) request.Headers.Remove(name);
        if (!request.Headers.TryAddWithoutValidation(name, value))
        {
            // Content headers (e.g. a custom one the request model classes as content) go on the content.
            if (request.Content is null) return false;
            // Any earlier content header of that name is removed so the credential's value is the
            // only one.
            request.Content.Headers.Remove(name);
            return request.Content.Headers.TryAddWithoutValidation(name, value);
        }
        return true;
    }

    private static bool ApplyBody(HttpRequestMessage request, CredentialRecord credential, string name, string value)
    {
        var content = request.Content;
        var length = content?.Headers.ContentLength;
        var mediaType = content?.Headers.ContentType?.MediaType ?? "";
        // A known Content-Length of at most 1,048,576 bytes is required; streamed content with no
        // length is left alone.
        if (content is null || length is null || length > MaxBodyBytes)
        {
            ActivityLog.Write($"Credential '{credential.Name}': body placement needs a JSON or form body under 1 MB with a Content-Length; forwarded untouched.");
            return false;
        }

        using var buffer = new MemoryStream();
        // The body is copied synchronously into memory; after this the original content has been
        // read and must be replaced whichever branch follows.
        content.CopyTo(buffer, null, default);
        buffer.Position = 0;
        using var reader = new StreamReader(buffer, Encoding.UTF8);
        var text = reader.ReadToEnd();
        // Kept so that the untouched-body fallback can restore the charset parameter.
        var charset = content.Headers.ContentType?.CharSet;

        if (mediaType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            var field = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
            // Pairs whose decoded name equals the placement name, compared case-sensitively, are
            // dropped, then the new field is appended: "a=1&api_key=old" becomes
            // "a=1&api_key=NEW".
            var kept = text.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !Uri.UnescapeDataString(p.Split('=')[0].Replace('+', ' ')).Equals(name, StringComparison.Ordinal));
            var body = string.Join('&', kept.Append(field));
            // Written back as UTF-8; other Content-Type parameters are copied over by Replace.
            Replace(request, content, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded"));
            return true;
        }

        // Matches any media type ending in "json", such as "application/json" or
        // "application/vnd.api+json".
        if (mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase))
        {
            JsonNode? node;
            try { node = JsonNode.Parse(text); }
            catch (System.Text.Json.JsonException) { node = null; }
            // Only a JSON object is rewritten; an array, a scalar or unparsable text falls through
            // to the restore path.
            if (node is JsonObject obj)
            {
                // Sets or overwrites the top-level property as a JSON string; the body is then
                // written back compactly with the same media type.
                obj[name] = value;
                Replace(request, content, new StringContent(obj.ToJsonString(), Encoding.UTF8, mediaType));
                return true;
            }
        }

        // Put the original bytes back (a binary or non-UTF-8 body stays as it was): the stream has been read.
        var original = new ByteArrayContent(buffer.ToArray());
        // Only the media type and charset are set here; Replace copies the remaining Content-Type
        // parameters.
        if (mediaType.Length > 0)
            original.Headers.ContentType = new MediaTypeHeaderValue(mediaType) { CharSet = charset };
        Replace(request, content, original);
        ActivityLog.Write($"Credential '{credential.Name}': body is not a JSON object or form; forwarded untouched.");
        return false;
    }

    private static void Replace(HttpRequestMessage request, HttpContent old, HttpContent fresh)
    {
        // Content-Length and Content-Type are skipped because the fresh content sets its own;
        // every other content header is copied.
        foreach (var h in old.Headers)
        {
            if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                || h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
            fresh.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }
        // Extra Content-Type parameters except charset are carried over; the fresh content's
        // charset is kept.
        if (old.Headers.ContentType is { } ct && fresh.Headers.ContentType is { } nct)
            foreach (var p in ct.Parameters.Where(p => !p.Name.Equals("charset", StringComparison.OrdinalIgnoreCase)))
                nct.Parameters.Add(new NameValueHeaderValue(p.Name, p.Value));
        // The old content is disposed only after the request points at the fresh one.
        request.Content = fresh;
        old.Dispose();
    }
}
