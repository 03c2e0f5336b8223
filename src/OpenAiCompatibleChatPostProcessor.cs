using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Calls any OpenAI-compatible <c>/v1/chat/completions</c> endpoint with streaming (SSE).
/// Used by both the local and the OpenAI Cloud post-processing paths since both speak
/// the same wire format. The two differ only in:
///   - populated model + baseUrl (an empty baseUrl falls back to a local server on 127.0.0.1:8765),
///   - an <paramref name="isOpenAiCloud"/> flag that switches <c>max_tokens</c> to the
///     <c>max_completion_tokens</c> field that the OpenAI Chat Completions API requires
///     for newer models.
///
/// Includes a retry on transient failures / HTTP 5xx.
/// </summary>
public static class OpenAiCompatibleChatPostProcessor
{
    /// <summary>Total attempts for a request that fails transiently (0/408/429/5xx), so a
    /// server hiccup doesn't immediately surface as an error.</summary>
    private const int MaxAttempts = 3;

    /// <summary>
    /// A failure is worth retrying when it is a no-response / timeout (code 0),
    /// 408 / 429, or any 5xx — i.e. not a client error like 401 / 403 / 404 that
    /// will fail the same way on every attempt.
    /// </summary>
    private static bool IsTransient(long code)
    {
        // Code 0 means no HTTP status was received, such as a connection failure or timeout.
        return code == 0 || code == 408 || code == 429 || code >= 500;
    }

    /// <summary>
    /// Turn a failed attempt into a message a user can actually act on: a human
    /// one-liner for the common cases plus the provider's own reason (read from
    /// the JSON body, OpenAI error shape) appended.
    /// </summary>
    private static string FormatFailure(string label, long code, string transportError, string body)
    {
        string detail = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                // The provider's message is optional; an unparsable or non-JSON body leaves detail
                // null and only the headline is shown.
                detail = JsonUtility.FromJson<ApiErrorDto>(body)?.error?.message;
            }
            catch { }
        }

        string headline;
        if (code == 0)
            headline = "Could not reach the server — check your connection.";
        else switch (code)
        {
            case 401: headline = "Invalid or missing API key — check Settings."; break;
            case 403: headline = "Access denied for this key or model."; break;
            case 404: headline = "Model or endpoint not found — check the model name."; break;
            case 429: headline = "Rate limit or quota exceeded — wait a moment or check billing."; break;
            default: headline = code >= 500 ? "The server had a problem — try again shortly." : "Request failed."; break;
        }

        // Example: "OpenAI: Rate limit or quota exceeded — wait a moment or check billing. (HTTP
        // 429)".
        string msg = label + ": " + headline + " (" + (code == 0 ? "network" : "HTTP " + code) + ")";
        // The provider's detail takes precedence; the transport error is appended only when no
        // HTTP response came back.
        if (!string.IsNullOrWhiteSpace(detail))
            msg += "\n" + detail.Trim();
        else if (!string.IsNullOrWhiteSpace(transportError) && code == 0)
            msg += "\n" + transportError;
        return msg;
    }

    /// <summary>
    /// Streaming chat completion coroutine (SSE). Calls <paramref name="onPartial"/> with the
    /// accumulated reply as each token arrives, and <paramref name="onSuccess"/> with the full
    /// trimmed reply when the request completes.
    /// </summary>
    /// <param name="providerLabel">User-visible name for [AI] logs and errors (e.g. "Local AI" vs "OpenAI").</param>
    public static IEnumerator RunStreamingChatCoroutine(
        string baseUrl,
        string apiKey,
        string model,
        string systemPrompt,
        IReadOnlyList<ChatApiMessage> priorMessages,
        string userText,
        int maxTokens,
        Action<string> onPartial,
        Action<string> onSuccess,
        Action<string> onError,
        string providerLabel = "Local AI",
        bool isOpenAiCloud = false)
    {
        if (string.IsNullOrWhiteSpace(userText))
        {
            onError?.Invoke("Nothing to send — transcript is empty.");
            yield break;
        }

        // Empty base URL falls back to the local default server.
        string root = string.IsNullOrWhiteSpace(baseUrl)
            ? "http://127.0.0.1:" + LocalAiEnginePaths.DefaultPort
            : baseUrl.Trim().TrimEnd('/');
        string endpoint = root.EndsWith("/v1/chat/completions", StringComparison.OrdinalIgnoreCase)
            ? root
            : root + "/v1/chat/completions";

        var messages = ChatApiMessageBuilder.BuildMessageArray(systemPrompt, priorMessages, userText,
            (role, content) => new ChatMessageDto { role = role, content = content });

        // A blank model name is sent as "local", and a non-positive token cap becomes 256, so the
        // request body never carries an empty model or a zero limit.
        string modelName = string.IsNullOrWhiteSpace(model) ? "local" : model.Trim();
        int capTokens = maxTokens > 0 ? maxTokens : 256;

        string json = isOpenAiCloud
            ? JsonUtility.ToJson(new OpenAiChatRequestDto
            {
                model = modelName,
                messages = messages,
                stream = true,
                max_completion_tokens = capTokens
            })
            : JsonUtility.ToJson(new ChatRequestDto
            {
                model = modelName,
                messages = messages,
                stream = true,
                max_tokens = capTokens
            });
        // The body is serialized once and the same bytes are re-sent on every retry attempt.
        byte[] raw = Encoding.UTF8.GetBytes(json);

        // A transient failure is retried a couple of times before reporting failure.
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            bool retry = false;
            using (var req = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(raw);
                req.uploadHandler.contentType = "application/json";
                req.downloadHandler = new DownloadHandlerBuffer();
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    req.SetRequestHeader("Authorization", "Bearer " + apiKey.Trim());
                }
                // Ten-minute timeout in seconds, since a streamed reply stays open until the last
                // token arrives.
                req.timeout = 600;

                var op = req.SendWebRequest();
                var assembled = new StringBuilder(512);
                int processed = 0;

                // Partial text is parsed every frame while the download is still running, so the
                // caller sees tokens before the request finishes.
                while (!op.isDone)
                {
                    AppendOpenAiStreamDelta(req.downloadHandler?.text, ref processed, assembled, onPartial);
                    yield return null;
                }

                if (req.result != UnityWebRequest.Result.Success)
                {
                    long code = req.responseCode;
                    // A transient failure is only retryable when nothing was
                    // streamed yet (a retry would otherwise restart the text and
                    // make the overlay flicker) and attempts remain.
                    if (assembled.Length == 0 && IsTransient(code) && attempt < MaxAttempts)
                    {
                        retry = true;
                    }
                    else
                    {
                        string body = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
                        // Structured failure reason: a HTTP code plus a human sentence
                        // the user can act on instead of a bare "Request failed".
                        onError?.Invoke(FormatFailure(providerLabel, code, req.error, body));
                        yield break;
                    }
                }
                else
                {
                    // Flush pass: the final line may lack a trailing newline, so it is parsed here
                    // instead of being held back.
                    AppendOpenAiStreamDelta(req.downloadHandler?.text, ref processed, assembled, onPartial, true);

                    // Whitespace-only replies count as empty and go to onError rather than
                    // onSuccess.
                    string final = assembled.ToString().Trim();
                    if (string.IsNullOrEmpty(final))
                    {
                        onError?.Invoke($"{providerLabel} returned an empty reply.");
                        yield break;
                    }

                    onSuccess?.Invoke(final);
                    yield break;
                }
            }

            if (retry)
            {
                Debug.LogWarning($"[AI] {providerLabel} transient failure, retrying ({attempt}/{MaxAttempts})…");
                // Backoff grows linearly: 1.5 s after attempt 1, 3 s after attempt 2; no wait
                // follows the last attempt because it never sets retry.
                yield return new WaitForSecondsRealtime(1.5f * attempt); // 1.5 s, 3 s…
            }
        }
    }

    // Parse SSE lines from the buffer downloaded so far and forward any new delta.content to onPartial.
    // processedChars tracks how many chars of the buffer have already been consumed to avoid re-processing.
    private static void AppendOpenAiStreamDelta(
        string buffer,
        ref int processedChars,
        StringBuilder assembled,
        Action<string> onPartial,
        bool flush = false)
    {
        if (string.IsNullOrEmpty(buffer) || buffer.Length <= processedChars)
        {
            return;
        }

        string chunk = buffer.Substring(processedChars);
        // Marks the whole buffer consumed first; a held-back partial line is handed back below.
        processedChars = buffer.Length;

        int start = 0;
        // Runs one step past the end so the last, possibly unterminated, line is handled after the
        // loop body finds no more newlines.
        for (int i = 0; i <= chunk.Length; i++)
        {
            if (i < chunk.Length && chunk[i] != '\n')
            {
                continue;
            }

            if (i == chunk.Length && !flush)
            {
                // Keep an unterminated trailing line for the next call.
                processedChars -= chunk.Length - start;
                break;
            }

            // Trim also drops the '\r' of CRLF line endings.
            string line = chunk.Substring(start, i - start).Trim();
            start = i + 1;

            if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Strips the five characters of "data:" and any following space.
            string payload = line.Substring(5).Trim();
            if (payload == "[DONE]")
            {
                continue;
            }

            StreamChunkDto parsed;
            // A line that fails to parse is skipped rather than aborting the stream.
            try { parsed = JsonUtility.FromJson<StreamChunkDto>(payload); }
            catch { continue; }

            string delta = parsed?.choices != null && parsed.choices.Length > 0
                ? parsed.choices[0]?.delta?.content
                : null;
            if (!string.IsNullOrEmpty(delta))
            {
                assembled.Append(delta);
                // onPartial always receives the full text so far, not just the new delta.
                onPartial?.Invoke(assembled.ToString());
            }
        }
    }

    // ── Internal DTO types ────────────────────────────────────────────────────

    [Serializable]
    private class ChatRequestDto
    {
        public string model;
        public ChatMessageDto[] messages;
        public bool stream;
        public int max_tokens;
    }

    [Serializable]
    private class ChatMessageDto
    {
        public string role;
        public string content;
    }

    [Serializable] private class StreamChoiceDto { public StreamDeltaDto delta; }
    [Serializable] private class StreamDeltaDto { public string content; }
    [Serializable] private class StreamChunkDto { public StreamChoiceDto[] choices; }

    // OpenAI cloud variant: the OpenAI Chat Completions API requires
    // max_completion_tokens instead of max_tokens for newer model families.
    [Serializable]
    private class OpenAiChatRequestDto
    {
        public string model;
        public ChatMessageDto[] messages;
        public bool stream;
        public int max_completion_tokens;
    }

    // Structured OpenAI-style error body: { "error": { "message": "..." } }.
    [Serializable] private class ApiErrorDto { public ApiErrorBody error; }
    [Serializable] private class ApiErrorBody { public string message; }
}
