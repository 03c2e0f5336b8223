/*
 * Builds a chat message array of a system prompt (a built-in default when blank), then the
 * non-blank prior messages, then the current user text. A caller-supplied factory turns each role
 * and content pair into the caller's message type T.
 */
using System.Collections.Generic;
using System;

public readonly struct ChatApiMessage
{
    public string Role { get; }
    public string Content { get; }

    public ChatApiMessage(string role, string content) {
        Role = role ?? string.Empty;
        Content = content ?? string.Empty;
    }
}

internal static class ChatApiMessageBuilder
{
    public static T[] BuildMessageArray<T>(string systemPrompt,
        IReadOnlyList<ChatApiMessage> priorMessages,
        string userText,
        Func<string, string, T> factory) {
        string defaultPrompt = "You receive raw speech-to-text dictation. Clean it up: light punctuation, fix obvious mishearings where confident, keep the same meaning. Do not invent content.";

        string prompt = string.IsNullOrWhiteSpace(systemPrompt) ? defaultPrompt : systemPrompt.Trim();

        List<T> messages = new() {
            factory("system", prompt)
        };

        if (priorMessages != null) {
            foreach (ChatApiMessage prior in priorMessages) {
                if (string.IsNullOrWhiteSpace(prior.Content))
                    continue;

                // Any role other than exact, case-sensitive "assistant", including "system", is
                // sent as "user".
                string role = prior.Role == "assistant" ? "assistant" : "user";
                messages.Add(factory(role, prior.Content.Trim()));
            }
        }

        // userText must be non-null, and unlike prior messages, a blank value is still added as an
        // empty user message.
        messages.Add(factory("user", userText.Trim()));

        return messages.ToArray();
    }
}
