/*
 * Talks to a local Ollama server from Unity coroutines. One class posts a chat request, either
 * text-only or with a PNG screenshot, and streams the reply. The other lists installed models and
 * pulls new ones. Each request method replaces blank or non-positive arguments with defaults,
 * serializes a private DTO with JsonUtility and starts a UnityWebRequest. It then polls the
 * request once per frame, passing the growing response buffer to a line parser that tracks how
 * many characters it has consumed. Results reach callers only through callbacks, and no state is
 * kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;

/// <summary>
/// Sends a user message to a local Ollama instance with streaming.
/// </summary>
public static class OllamaChatPostProcessor
{
    /// <summary>
    /// Fallbacks used when a caller passes a blank string or a non-positive number;
    /// OllamaModelManager.ResolveBaseUrl also falls back to DefaultBaseUrl.
    /// </summary>
    public const string DefaultBaseUrl = "http://localhost:11434";
    public const string DefaultModel = "phi3:mini";
    public const string DefaultVisionModel = "moondream";
    public const int DefaultMaxTokens = 256;
    public const int DefaultContextTokens = 2048;

    /// <summary>
    /// Must be driven by StartCoroutine. While the reply streams in, onPartial receives the whole
    /// text assembled so far, and onSuccess finally receives the trimmed total. If streaming yields
    /// no text, the raw body is parsed once more as a single response object before onError is
    /// raised.
    /// </summary>
    public static IEnumerator RunChatCoroutine(
        string baseUrl,
        string model,
        string systemPrompt,
        IReadOnlyList<ChatApiMessage> priorMessages,
        string userTranscript,
        int maxTokens,
        int contextTokens,
        Action<string> onPartial,
        Action<string> onSuccess,
        Action<string> onError)
    {
        // A blank transcript fails before any request is made.
        if (string.IsNullOrWhiteSpace(userTranscript))
        {
            onError?.Invoke("Nothing to send — transcript is empty.");
            yield break;
        }

        var root = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');
        var endpoint = root.EndsWith("/api/chat", StringComparison.OrdinalIgnoreCase) ? root : root + "/api/chat";
        var mdl = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        // Zero or negative limits fall back to the defaults, so maxTokens -5 becomes 256 and
        // contextTokens 0 becomes 2048.
        var cap = maxTokens > 0 ? maxTokens : DefaultMaxTokens;
        var ctx = contextTokens > 0 ? contextTokens : DefaultContextTokens;

        // The lambda maps each role/content pair onto this class's private DTO, so the builder
        // stays independent of the Ollama wire format.
        var messages = ChatApiMessageBuilder.BuildMessageArray(
            systemPrompt,
            priorMessages,
            userTranscript,
            (role, content) => new ChatMessageDto { role = role, content = content });

        // With stream set to true, Ollama answers with newline-delimited JSON objects, each
        // carrying a piece of the reply, which AppendStreamDelta consumes.
        var payload = new ChatRequestDto
        {
            model = mdl,
            stream = true,
            options = new OllamaOptionsDto { num_predict = cap, num_ctx = ctx },
            messages = messages
        };

        var json = JsonUtility.ToJson(payload);
        var body = Encoding.UTF8.GetBytes(json);

        using var req = new UnityWebRequest(endpoint, "POST");
        req.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" };
        req.downloadHandler = new DownloadHandlerBuffer();
        // The timeout is in seconds; 600 allows up to ten minutes for slow local generation.
        req.timeout = 600;

        var op = req.SendWebRequest();
        var assembled = new StringBuilder(512);
        // Offset into downloadHandler.text that has already been parsed. It is passed by ref to
        // every AppendStreamDelta call so each chunk is appended exactly once.
        var processedChars = 0;

        // downloadHandler.text keeps growing while the request runs, so each frame parses only the
        // lines that arrived since the last frame.
        while (!op.isDone)
        {
            AppendStreamDelta(req.downloadHandler?.text, ref processedChars, assembled, onPartial);
            yield return null;
        }

        if (req.result != UnityWebRequest.Result.Success)
        {
            var bodyErr = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
            // The body is passed along because Ollama reports model and request errors as text in
            // the response body.
            onError?.Invoke(FormatFailure(req.responseCode, req.error, bodyErr, endpoint, mdl));
            yield break;
        }

        // Final drain after completion picks up lines that arrived after the last in-loop poll.
        AppendStreamDelta(req.downloadHandler?.text, ref processedChars, assembled, onPartial);
        var streamed = assembled.ToString().Trim();
        if (!string.IsNullOrEmpty(streamed))
        {
            onSuccess?.Invoke(streamed);
            yield break;
        }

        // Fallback for a body that produced no streamed content, treating it as one JSON object
        // that may hold an error or a full message.
        var text = req.downloadHandler.text;
        if (string.IsNullOrWhiteSpace(text))
        {
            onError?.Invoke("Empty response from Ollama.");
            yield break;
        }

        try
        {
            var resp = JsonUtility.FromJson<ChatResponseDto>(text);
            if (!string.IsNullOrWhiteSpace(resp?.error))
            {
                onError?.Invoke("Ollama: " + resp.error);
                yield break;
            }

            if (resp?.message != null && !string.IsNullOrWhiteSpace(resp.message.content))
            {
                onSuccess?.Invoke(resp.message.content.Trim());
                yield break;
            }

            // Reached when the body parsed but held neither an error nor message content.
            onError?.Invoke("Ollama returned no text. Try a smaller model: ollama pull phi3:mini");
        }
        finally
        {
            req.Dispose();
        }
    }

    /// <summary>
    /// Same flow as RunChatCoroutine, with a vision default model and the screenshot attached as
    /// base64. Unlike the text path, there is no whole-body fallback, so an empty stream ends in
    /// onError.
    /// </summary>
    public static IEnumerator RunChatWithScreenshotCoroutine(
        string baseUrl,
        string visionModel,
        string systemPrompt,
        IReadOnlyList<ChatApiMessage> priorMessages,
        string userText,
        byte[] pngBytes,
        int maxTokens,
        int contextTokens,
        Action<string> onPartial,
        Action<string> onSuccess,
        Action<string> onError)
    {
        if (pngBytes == null || pngBytes.Length == 0)
        {
            onError?.Invoke("Screenshot capture produced no image.");
            yield break;
        }

        var root = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');
        var endpoint = root.EndsWith("/api/chat", StringComparison.OrdinalIgnoreCase) ? root : root + "/api/chat";
        var mdl = string.IsNullOrWhiteSpace(visionModel) ? DefaultVisionModel : visionModel.Trim();
        // A blank user text is replaced by a default describe-the-screenshot prompt rather than
        // treated as an error.
        var prompt = string.IsNullOrWhiteSpace(userText)
            ? "Describe what you see in this screenshot."
            : userText.Trim();
        var cap = maxTokens > 0 ? maxTokens : DefaultMaxTokens;
        var ctx = contextTokens > 0 ? contextTokens : DefaultContextTokens;

        // Base64 output is about four thirds of the input size, so a 3000-byte PNG becomes a
        // 4000-character string.
        var base64 = Convert.ToBase64String(pngBytes);
        var messages = ChatApiMessageBuilder.BuildMessageArray(
            systemPrompt,
            priorMessages,
            prompt,
            (role, content) => new ChatMessageDto { role = role, content = content });

        // Guards the index into the last element below.
        if (messages.Length == 0)
        {
            onError?.Invoke("Failed to build Ollama vision request.");
            yield break;
        }

        // Only the final message of the array carries the image; earlier history messages stay
        // text-only.
        messages[messages.Length - 1].images = new[] { base64 };

        var payload = new ChatRequestDto
        {
            model = mdl,
            stream = true,
            options = new OllamaOptionsDto { num_predict = cap, num_ctx = ctx },
            messages = messages
        };

        var json = JsonUtility.ToJson(payload);
        var body = Encoding.UTF8.GetBytes(json);

        using var req = new UnityWebRequest(endpoint, "POST");
        req.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" };
        req.downloadHandler = new DownloadHandlerBuffer();
        req.timeout = 600;

        var op = req.SendWebRequest();
        var assembled = new StringBuilder(512);
        var processedChars = 0;

        while (!op.isDone)
        {
            AppendStreamDelta(req.downloadHandler?.text, ref processedChars, assembled, onPartial);
            yield return null;
        }

        if (req.result != UnityWebRequest.Result.Success)
        {
            var bodyErr = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
            onError?.Invoke(FormatVisionFailure(req.responseCode, req.error, bodyErr, endpoint, mdl));
            yield break;
        }

        AppendStreamDelta(req.downloadHandler?.text, ref processedChars, assembled, onPartial);
        var streamed = assembled.ToString().Trim();
        if (!string.IsNullOrEmpty(streamed))
        {
            onSuccess?.Invoke(streamed);
            yield break;
        }

        onError?.Invoke(
            "Ollama vision returned no text. Use a vision model: ollama pull moondream (or llava, llama3.2-vision).");
    }

    /// <summary>
    /// A 404 becomes a vision-specific model hint. Other failures reuse FormatFailure and append a
    /// vision-model reminder unless that text already contains "vision".
    /// </summary>
    private static string FormatVisionFailure(
        long code,
        string transportError,
        string body,
        string endpoint,
        string model)
    {
        if (code == 404)
            return $"Ollama vision model not found: \"{model}\". Run: ollama pull moondream";

        var generic = FormatFailure(code, transportError, body, endpoint, model);
        if (generic.IndexOf("vision", StringComparison.OrdinalIgnoreCase) < 0)
            return generic + " (Screenshots need a vision model, not phi3:mini.)";

        return generic;
    }

    /// <summary>
    /// Parses only the part of the buffer past processedChars, splitting it on '\n' into JSON
    /// lines. Each line's message content is appended to assembled. processedChars advances to the
    /// buffer end, except that an unparseable trailing line is handed back for the next call.
    /// </summary>
    private static void AppendStreamDelta(
        string buffer,
        ref int processedChars,
        StringBuilder assembled,
        Action<string> onPartial)
    {
        if (string.IsNullOrEmpty(buffer) || buffer.Length <= processedChars)
            return;

        var newRaw = buffer.Substring(processedChars);
        processedChars = buffer.Length;

        var lineStart = 0;
        // The loop runs through i == newRaw.Length so text after the last newline is also tried as
        // a line.
        for (var i = 0; i <= newRaw.Length; i++)
        {
            if (i < newRaw.Length && newRaw[i] != '\n')
                continue;

            var segmentStart = lineStart;
            var line = newRaw.Substring(lineStart, i - lineStart).Trim();
            lineStart = i + 1;

            if (line.Length == 0)
                continue;

            StreamChunkDto chunk;
            try
            {
                chunk = JsonUtility.FromJson<StreamChunkDto>(line);
            }
            catch
            {
                // Only the final segment can be incomplete. Example: buffer length 100,
                // processedChars 60, so newRaw has 40 chars. The last newline is at 25, so
                // segmentStart is 26. If that 14-char tail fails to parse, processedChars goes
                // from 100 back to 86 and the tail is re-read once more bytes arrive.
                if (i == newRaw.Length)
                    processedChars -= newRaw.Length - segmentStart;
                continue;
            }

            // Chunks reporting an error are skipped; if nothing else arrives, the callers end with
            // their no-text error.
            if (!string.IsNullOrWhiteSpace(chunk?.error))
                continue;

            var piece = chunk?.message?.content;
            if (string.IsNullOrEmpty(piece))
                continue;

            assembled.Append(piece);
            // onPartial receives the cumulative text, not the delta: pieces "Hel" then "lo"
            // produce "Hel" and then "Hello".
            onPartial?.Invoke(assembled.ToString());
        }
    }

    /// <summary>
    /// Checks run in order. A code of 0 with a transport error means no HTTP response, so the
    /// server is reported unreachable. Next comes 404. Then a body under 400 characters is quoted
    /// trimmed. Otherwise only the code and transport error are shown.
    /// </summary>
    private static string FormatFailure(long code, string transportError, string body, string endpoint, string model)
    {
        if (code == 0 && !string.IsNullOrEmpty(transportError))
            return $"Cannot reach Ollama at {endpoint}. Is Ollama running? {transportError}";

        if (code == 404)
            return $"Ollama model not found: \"{model}\". Run: ollama pull {model} (fast options: phi3:mini, llama3.2:1b, gemma2:2b)";

        if (!string.IsNullOrWhiteSpace(body) && body.Length < 400)
            return $"Ollama request failed ({code}): {body.Trim()}";

        return $"Ollama request failed ({code}). {transportError}";
    }

    /// <summary>
    /// Field names must match the JSON keys exactly, because JsonUtility serializes public fields
    /// by name.
    /// </summary>
    [Serializable]
    private class ChatRequestDto
    {
        public string model;
        public ChatMessageDto[] messages;
        public bool stream;
        public OllamaOptionsDto options;
    }

    [Serializable]
    private class OllamaOptionsDto
    {
        /// <summary>
        /// Ollama request options: num_predict caps generated tokens and num_ctx sets the context
        /// window size.
        /// </summary>
        public int num_predict;
        public int num_ctx;
    }

    [Serializable]
    private class ChatMessageDto
    {
        public string role;
        public string content;
        /// <summary>Base64-encoded PNG for vision models.</summary>
        public string[] images;
    }

    /// <summary>
    /// Shape of one line of the streamed chat response.
    /// </summary>
    [Serializable]
    private class StreamChunkDto
    {
        public ChatMessageDto message;
        public string error;
        public bool done;
    }

    [Serializable]
    private class ChatResponseDto
    {
        public ChatMessageDto message;
        public string error;
    }
}

/// <summary>
/// Lists installed Ollama models and downloads missing ones via the local /api/pull endpoint.
/// </summary>
public static class OllamaModelManager
{
    /// <summary>
    /// Unlike the chat endpoint logic, this does not strip a trailing /api/chat, so callers must
    /// pass the server root.
    /// </summary>
    public static string ResolveBaseUrl(string baseUrl)
    {
        if (!string.IsNullOrWhiteSpace(baseUrl))
            return baseUrl.Trim().TrimEnd('/');
        return OllamaChatPostProcessor.DefaultBaseUrl;
    }

    public static IEnumerator ListInstalledModelsCoroutine(
        string baseUrl,
        Action<List<string>> onSuccess,
        Action<string> onError)
    {
        var root = ResolveBaseUrl(baseUrl);
        var url = root + "/api/tags";
        using var req = UnityWebRequest.Get(url);
        req.timeout = 30;

        // Waits for the whole response; the tag list is small and is not streamed.
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            // Every kind of failure here is reported as the server being unreachable.
            onError?.Invoke($"Cannot reach Ollama at {root}. Install from ollama.com and keep it running, then try Refresh.");
            yield break;
        }

        var names = new List<string>(8);
        try
        {
            // /api/tags returns a models array; blank names are skipped and the rest are trimmed.
            var resp = JsonUtility.FromJson<TagsResponseDto>(req.downloadHandler.text);
            if (resp?.models != null)
            {
                foreach (var m in resp.models)
                {
                    if (!string.IsNullOrWhiteSpace(m?.name))
                        names.Add(m.name.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            onError?.Invoke("Failed to read installed models: " + ex.Message);
            yield break;
        }

        onSuccess?.Invoke(names);
    }

    /// <summary>
    /// Streams pull progress to onProgress as (fraction, status) and calls onSuccess once the body
    /// reports success.
    /// </summary>
    public static IEnumerator PullModelCoroutine(
        string baseUrl,
        string modelName,
        Action<float, string> onProgress,
        Action onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(modelName))
        {
            onError?.Invoke("Model name is empty.");
            yield break;
        }

        var root = ResolveBaseUrl(baseUrl);
        var url = root + "/api/pull";
        var payload = JsonUtility.ToJson(new PullRequestDto { name = modelName.Trim(), stream = true });
        var body = Encoding.UTF8.GetBytes(payload);

        using var req = new UnityWebRequest(url, "POST");
        req.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" };
        req.downloadHandler = new DownloadHandlerBuffer();
        // A Unity timeout of 0 means no limit, so large model downloads are not cut off.
        req.timeout = 0;

        var op = req.SendWebRequest();
        var processed = 0;
        while (!op.isDone)
        {
            ParsePullProgress(req.downloadHandler?.text, ref processed, onProgress);
            yield return null;
        }

        if (req.result != UnityWebRequest.Result.Success)
        {
            onError?.Invoke("Model download failed: " + req.error);
            yield break;
        }

        ParsePullProgress(req.downloadHandler?.text, ref processed, onProgress);
        var text = req.downloadHandler.text ?? string.Empty;
        // The buffer holds every progress line, so this scans the whole stream,
        // case-insensitively, for a success status.
        if (text.IndexOf("\"status\":\"success\"", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            onSuccess?.Invoke();
            yield break;
        }

        // Without a success marker the pull failed although the HTTP request itself succeeded:
        // Ollama then ends the stream with an error line.
        var lines = text.Trim().Split('\n');
        onError?.Invoke("Model download failed: " + lines[lines.Length - 1].Trim());
    }

    /// <summary>
    /// Same incremental line splitting as AppendStreamDelta. Each parsed line without an error is
    /// reported as a progress update.
    /// </summary>
    private static void ParsePullProgress(
        string buffer,
        ref int processedChars,
        Action<float, string> onProgress)
    {
        if (string.IsNullOrEmpty(buffer) || buffer.Length <= processedChars)
            return;

        var newRaw = buffer.Substring(processedChars);
        processedChars = buffer.Length;

        var lineStart = 0;
        for (var i = 0; i <= newRaw.Length; i++)
        {
            if (i < newRaw.Length && newRaw[i] != '\n')
                continue;

            var line = newRaw.Substring(lineStart, i - lineStart).Trim();
            lineStart = i + 1;
            if (line.Length == 0)
                continue;

            PullProgressDto progress;
            try
            {
                progress = JsonUtility.FromJson<PullProgressDto>(line);
            }
            catch
            {
                continue;
            }

            if (progress == null || !string.IsNullOrWhiteSpace(progress.error))
                continue;

            var status = progress.status ?? "Downloading…";
            // Example: completed 512 and total 2048 give 0.25. A total of 0 gives -1, which
            // signals that the size is still unknown. Clamp01 keeps the value at most 1.
            var frac = progress.total > 0
                ? Mathf.Clamp01((float)progress.completed / progress.total)
                : -1f;
            onProgress?.Invoke(frac, status);
        }
    }

    /// <summary>
    /// Case-insensitive match using any of three rules: exact name; a bare name that matches a tag,
    /// such as "llama3" against "llama3:latest"; or the rule below.
    /// </summary>
    public static bool IsModelInstalled(List<string> installed, string modelName)
    {
        if (installed == null || string.IsNullOrWhiteSpace(modelName))
            return false;

        var want = modelName.Trim();
        foreach (var name in installed)
        {
            if (string.IsNullOrEmpty(name))
                continue;
            if (string.Equals(name, want, StringComparison.OrdinalIgnoreCase))
                return true;
            if (name.StartsWith(want + ":", StringComparison.OrdinalIgnoreCase))
                return true;
            // Example: want "phi3:mini" and installed "phi3:mini-4k" share the prefix "phi3:" and
            // the installed name contains the wanted one, so it matches. "phi3:latest" does not
            // contain it, so it does not.
            if (want.StartsWith(name.Split(':')[0] + ":", StringComparison.OrdinalIgnoreCase)
                && name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    [Serializable]
    private class TagsResponseDto
    {
        public ModelTagDto[] models;
    }

    [Serializable]
    private class ModelTagDto
    {
        public string name;
    }

    [Serializable]
    private class PullRequestDto
    {
        public string name;
        public bool stream;
    }

    [Serializable]
    private class PullProgressDto
    {
        public string status;
        public string error;
        /// <summary>
        /// Byte counts are long because model files can exceed the int range.
        /// </summary>
        public long completed;
        public long total;
    }
}
