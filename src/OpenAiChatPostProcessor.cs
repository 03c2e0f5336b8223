/*
 * Sends a single non-streaming chat request to the OpenAI Chat Completions endpoint from a Unity
 * coroutine and returns the first choice's text through onSuccess. The body is built from private
 * DTOs with JsonUtility, using the message list from ChatApiMessageBuilder, and the key is sent as
 * a Bearer header. HTTP failures are turned into user-facing text by FormatHttpFailure and
 * FriendlyMessageForCode. An error object inside a successful body is passed to onError as its raw
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;

/// <summary>
/// Sends a user message to OpenAI's Chat Completions API (ChatGPT models).
/// </summary>
public static class OpenAiChatPostProcessor
{
    private const string Endpoint = "https://api.openai.com/v1/chat/completions";

    /// <summary>
    /// Prefers the message from an OpenAI error object in the body. If the body is blank or not
    /// that shape, the transport error text is used as the detail instead.
    /// </summary>
    private static string FormatHttpFailure(long responseCode, string transportError, string responseBody)
    {
        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            try
            {
                var err = JsonUtility.FromJson<ErrorDto>(responseBody);
                if (err?.error != null && !string.IsNullOrEmpty(err.error.message))
                    return FriendlyMessageForCode(responseCode, err.error.message, err.error.type, err.error.code);
            }
            catch
            {
                /* fall through */
            }
        }

        return FriendlyMessageForCode(responseCode, transportError, null, null);
    }

    /// <summary>
    /// Codes 401, 402 and 403 produce fixed text that ignores the detail, and 429 appends it. Other
    /// codes first check for an insufficient_quota type, else give the code plus detail: 500 with
    /// "boom" gives "OpenAI request failed (500). boom".
    /// </summary>
    private static string FriendlyMessageForCode(long code, string detail, string type, string errorCode)
    {
        switch (code)
        {
            case 401:
                return "Invalid API key (401). Create a new key at platform.openai.com/api-keys and paste it in Settings.";
            case 403:
                return "Access denied (403). Your key or account may not have permission for this model.";
            case 402:
                return "Payment required (402). Add a payment method and credits at platform.openai.com/account/billing.";
            case 429:
                return "OpenAI rate limit (429 Too Many Requests). Wait 30–60 seconds and try again. " +
                       "If this keeps happening: add billing/credits at platform.openai.com, check usage limits, and " +
                       "revoke any API key you shared publicly (others may be using it). " +
                       (string.IsNullOrEmpty(detail) ? string.Empty : "Detail: " + detail);
            default:
            {
                if (!string.IsNullOrEmpty(type) &&
                    type.IndexOf("insufficient_quota", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "OpenAI quota exhausted. Add billing/credits at platform.openai.com/account/billing.";
                }

                var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim();
                return $"OpenAI request failed ({code}).{suffix}";
            }
        }
    }

    /// <summary>
    /// Rejects an empty key or transcript up front, then waits for the whole reply. Every outcome
    /// is reported through onSuccess or onError.
    /// </summary>
    public static IEnumerator RunChatCoroutine(
        string apiKey,
        string model,
        string systemPrompt,
        IReadOnlyList<ChatApiMessage> priorMessages,
        string userTranscript,
        Action<string> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            onError?.Invoke("OpenAI API key is empty. Save a key in Settings.");
            yield break;
        }

        if (string.IsNullOrWhiteSpace(userTranscript))
        {
            onError?.Invoke("Nothing to send — dictation transcript is empty.");
            yield break;
        }

        // "gpt-4o-mini" is used when no model is given.
        var mdl = string.IsNullOrWhiteSpace(model) ? "gpt-4o-mini" : model.Trim();
        var messages = ChatApiMessageBuilder.BuildMessageArray(
            systemPrompt,
            priorMessages,
            userTranscript,
            (role, content) => new ChatMessageDto { role = role, content = content });

        // No stream flag is set, so the full reply arrives in one JSON body.
        var payload = new ChatRequestDto
        {
            model = mdl,
            messages = messages
        };

        var json = JsonUtility.ToJson(payload);
        var body = Encoding.UTF8.GetBytes(json);

        using var req = new UnityWebRequest(Endpoint, "POST");
        req.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" };
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Authorization", "Bearer " + apiKey.Trim());
        // The timeout is in seconds.
        req.timeout = 180;

        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            var responseBody = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
            onError?.Invoke(FormatHttpFailure(req.responseCode, req.error, responseBody));
            yield break;
        }

        var text = req.downloadHandler.text;
        if (string.IsNullOrWhiteSpace(text))
        {
            onError?.Invoke("Empty response from OpenAI.");
            yield break;
        }

        try
        {
            // A successful HTTP status can still carry an error object, so that is checked before
            // choices are read; a parse failure here just means the body is not an error object.
            var errEnvelope = JsonUtility.FromJson<ErrorDto>(text);
            if (errEnvelope?.error != null && !string.IsNullOrEmpty(errEnvelope.error.message))
            {
                onError?.Invoke(errEnvelope.error.message);
                yield break;
            }
        }
        catch
        {
            /* not an error envelope */
        }

        try
        {
            // Only the first choice is used; a missing array or message is reported as an
            // unexpected shape.
            var resp = JsonUtility.FromJson<ChatResponseDto>(text);
            if (resp?.choices == null || resp.choices.Length == 0 || resp.choices[0].message == null)
            {
                onError?.Invoke("Unexpected response shape from OpenAI.");
                yield break;
            }

            var content = resp.choices[0].message.content;
            if (string.IsNullOrWhiteSpace(content))
            {
                onError?.Invoke("OpenAI returned an empty assistant message.");
                yield break;
            }

            onSuccess?.Invoke(content.Trim());
        }
        catch (Exception ex)
        {
            onError?.Invoke("Failed to parse ChatGPT response: " + ex.Message);
        }
        finally
        {
            req.Dispose();
        }
    }

    /// <summary>
    /// Field names mirror the Chat Completions JSON keys, because JsonUtility maps public fields by
    /// name.
    /// </summary>
    [Serializable]
    private class ChatRequestDto
    {
        public string model;
        public ChatMessageDto[] messages;
    }

    [Serializable]
    private class ChatMessageDto
    {
        public string role;
        public string content;
    }

    [Serializable]
    private class ChatResponseDto
    {
        public ChoiceDto[] choices;
    }

    [Serializable]
    private class ChoiceDto
    {
        public MessageDto message;
    }

    [Serializable]
    private class MessageDto
    {
        public string role;
        public string content;
    }

    [Serializable]
    private class ErrorDto
    {
        public ErrorBody error;
    }

    [Serializable]
    private class ErrorBody
    {
        public string message;
        public string type;
        public string code;
    }
}
