using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests : OverlayTest
{
    /// <summary>
    /// Encodes a reply body as UTF-8 for TestServer.
    /// </summary>
    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Stream_lines_split_across_reads_are_put_back_together()
    {
        // The events end with CRLF CRLF, then LF LF, and the stream ends with [DONE]. Both
        // separator forms must be understood.
        const string sse = "data: {\"choices\":[{\"delta\":{\"content\":\"Hel\"}}]}\r\n\r\ndata: {\"choices\":[{\"delta\":{\"content\":\"lo\"}}]}\n\ndata: [DONE]\n\n";
        var assembled = new StringBuilder();
        // The args array is reused, so any by-ref value that reflection writes back into it, such
        // as a position reached, carries into the next call with the longer buffer.
        var args = new object[] { null, 0, assembled, null, false };
        // Every prefix length is fed in turn. Each line is therefore cut at every possible point,
        // and a partial line must wait for the rest before it is parsed.
        for (var read = 1; read <= sse.Length; read++)
        {
            args[0] = sse.Substring(0, read);
            // The final flag is true only for the whole stream.
            args[4] = read == sse.Length;
            CallPrivate(typeof(OpenAiCompatibleChatPostProcessor), "AppendOpenAiStreamDelta", args);
        }

        // "Hello" and not a repeat shows that each delta was appended exactly once across the many
        // calls.
        Assert.Equal("Hello", assembled.ToString());

        // The last NDJSON line has no trailing newline, so the done line is only ever seen without
        // one.
        const string ndjson = "{\"message\":{\"content\":\"Good\"},\"done\":false}\n{\"message\":{\"content\":\" day\"},\"done\":false}\n{\"done\":true}";
        assembled.Clear();
        args = new object[] { null, 0, assembled, null };
        for (var read = 1; read <= ndjson.Length; read++)
        {
            args[0] = ndjson.Substring(0, read);
            CallPrivate(typeof(OllamaChatPostProcessor), "AppendStreamDelta", args);
        }

        Assert.Equal("Good day", assembled.ToString());
    }

    [Fact]
    public void Streaming_chat_retries_no_response_429_and_5xx_but_not_client_errors()
    {
        Open();
        const string ok = "data: {\"choices\":[{\"delta\":{\"content\":\"recovered\"}}]}\n\ndata: [DONE]\n\n";
        string reply = null, error = null;
        // The replies go 503 on the first request, 429 on the second and success on the third.
        // That takes two retries and 3 requests in all.
        using (var flaky = new TestServer((_, n) => n == 1 ? (503, Text("busy")) : n == 2 ? (429, Text("{}")) : (200, Text(ok))))
        {
            Run(OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine(flaky.Url, "k", "m", null, null, "hi", 0, null, r => reply = r, e => error = e), skipTime: true);
            Assert.Equal("recovered", reply);
            Assert.Equal(3, flaky.Requests);
        }

        using (var failing = new TestServer((_, n) => (500, Text("{\"error\":{\"message\":\"engine crashed\"}}"))))
        {
            // A 500 on every request gives up after 3 attempts. The error starts with the label
            // given, here "Local AI", and ends with the server's own message on a new line.
            Run(OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine(failing.Url, "k", "m", null, null, "hi", 0, null, r => reply = r, e => error = e, "Local AI"), skipTime: true);
            Assert.Equal("Local AI: The server had a problem — try again shortly. (HTTP 500)\nengine crashed", error);
            Assert.Equal(3, failing.Requests);
        }

        using (var refusing = new TestServer((_, n) => (401, Text("{}"))))
        {
            Run(OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine(refusing.Url, "k", "m", null, null, "hi", 0, null, r => reply = r, e => error = e, "OpenAI"), skipTime: true);
            Assert.Equal("OpenAI: Invalid or missing API key — check Settings. (HTTP 401)", error);
            // A 401 is a client error, so it is reported after one request with no retry.
            Assert.Equal(1, refusing.Requests);
        }

        // Nothing answers on port 9, which gives the network error. No label is passed here, and
        // the text still starts with "Local AI".
        Run(OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine("http://127.0.0.1:9", "k", "m", null, null, "hi", 0, null, r => reply = r, e => error = e), skipTime: true);
        Assert.StartsWith("Local AI: Could not reach the server — check your connection. (network)", error);
    }

    [Fact]
    public void OpenAI_errors_become_messages_a_user_can_act_on()
    {
        Open();
        var answers = new[] { 401, 402, 403, 429, 400 };
        // The status is chosen by request number, in the order 401, 402, 403, 429, 400. Only the
        // fifth reply has the error type insufficient_quota.
        using var server = new TestServer((_, n) => (answers[n - 1],
            Text("{\"error\":{\"message\":\"slow down\",\"type\":\"" + (n == 5 ? "insufficient_quota" : "other") + "\"}}")));
        Environment.SetEnvironmentVariable("STANDIN_OUTSIDE_URL", server.Url);
        try
        {
            var errors = answers.Select(_ =>
            {
                string error = null;
                Run(OpenAiChatPostProcessor.RunChatCoroutine("sk-test", null, null, null, "hi", null, e => error = e));
                return error;
            }).ToList();
            Assert.StartsWith("Invalid API key (401).", errors[0]);
            Assert.StartsWith("Payment required (402).", errors[1]);
            Assert.StartsWith("Access denied (403).", errors[2]);
            Assert.StartsWith("OpenAI rate limit (429 Too Many Requests).", errors[3]);
            Assert.EndsWith("Detail: slow down", errors[3]);
            // A 400 with the quota type gives the billing message alone, with no status code and
            // no detail.
            Assert.Equal("OpenAI quota exhausted. Add billing/credits at platform.openai.com/account/billing.", errors[4]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STANDIN_OUTSIDE_URL", "http://127.0.0.1:" + StandInServers.DefaultOutsidePort);
        }
    }

    [Fact]
    public void Ollama_failures_name_the_missing_model_or_the_unreachable_server()
    {
        Open();
        string error = null;
        Run(OllamaChatPostProcessor.RunChatCoroutine(null, "llama3.2", null, null, "hi", 0, 0, null, null, e => error = e));
        // A null URL goes to the default Ollama server, and the error names the missing model in
        // the pull command it suggests.
        Assert.StartsWith("Ollama model not found: \"llama3.2\". Run: ollama pull llama3.2", error);
        Run(OllamaChatPostProcessor.RunChatWithScreenshotCoroutine(null, "bakllava", null, null, "hi", new byte[] { 1 }, 0, 0, null, null, e => error = e));
        // The pull suggestion for a missing vision model is moondream, whatever model was asked
        // for.
        Assert.Equal("Ollama vision model not found: \"bakllava\". Run: ollama pull moondream", error);
        Run(OllamaChatPostProcessor.RunChatCoroutine("http://127.0.0.1:9", null, null, null, "hi", 0, 0, null, null, e => error = e));
        // The unreachable error names the full chat endpoint, built from the given base URL.
        Assert.StartsWith("Cannot reach Ollama at http://127.0.0.1:9/api/chat. Is Ollama running?", error);

        const string unknown = "{\"error\":\"pull model manifest: file does not exist\"}";
        // One status line is followed by an error line, all inside a 200 reply, so the failure can
        // only be found in the stream body.
        using var pullFails = new TestServer((_, n) => (200, Text("{\"status\":\"pulling manifest\"}\n" + unknown + "\n")));
        var statuses = new System.Collections.Generic.List<string>();
        var pulled = false;
        Run(OllamaModelManager.PullModelCoroutine(pullFails.Url, "nosuch", (_, s) => statuses.Add(s), () => pulled = true, e => error = e));
        Assert.False(pulled);
        Assert.Equal("Model download failed: " + unknown, error);
        // The stream has no progress lines, so the status "Downloading…" must never be reported.
        Assert.DoesNotContain("Downloading…", statuses);
    }

    [Fact]
    public void Questions_are_detected_by_shape_and_extracted_from_the_first_one()
    {
        bool Question(string s) => (bool)CallPrivate(typeof(ComputerAudioTranscriptionOverlay), "LooksLikeQuestion", s);
        Assert.True(Question("is this thing on?"));
        Assert.True(Question("So um, how does the scheduler pick a core"));
        Assert.True(Question("I was wondering about the roadmap for next year"));
        Assert.False(Question("how does it"));
        Assert.False(Question("The results were better than expected"));

        string Extract(string s) => (string)CallPrivate(typeof(ComputerAudioTranscriptionOverlay), "ExtractQuestion", s);
        // Extraction starts at the first question and keeps everything after it. The sentences
        // before it are dropped.
        Assert.Equal("Why did latency drop so much? Just curious.", Extract("Great talk. We saw the numbers. Why did latency drop so much? Just curious."));
        Assert.Null(Extract("Thank you. That was all."));
    }

    [Fact]
    public void Dictation_trims_repeated_prefixes_and_reports_stalls_and_lost_microphones()
    {
        Open(null, ("Transcription_AutoSendToAiOnStop", 0), ("Transcription_StreamAiWhileRecording", 0));
        Key(KeyCode.S);
        Key(KeyCode.F10);
        StandIn.Say("we went to the store");
        StandIn.Say("the store and then home");
        StandIn.Say("home we go");
        // The "the store" that opens the second phrase repeats the end of the log, so it is
        // dropped. The single repeated word "home" is kept, so a one-word overlap is not trimmed.
        WaitFor("we went to the store and then home home we go");
        Key(KeyCode.F10);
        WaitFor("Recording complete.");

        Key(KeyCode.F10);
        // The clock moves on 73 seconds with no speech, past the 72-second stall limit.
        StandIn.SkipTime(73f);
        WaitFor("Dictation: no speech events from Windows after ~72s.");

        Key(KeyCode.F10);
        StandIn.MicrophonePlugged = false;
        WaitFor("Dictation: Dictation: MicrophoneUnavailable");
    }

    [Fact]
    public void Model_download_restarts_on_200_and_416_and_refuses_a_too_small_file()
    {
        Open();
        var entry = new LocalModelCatalog.GgufEntry { Id = "t", Title = "Test", FileName = "test.gguf" };
        var path = LocalAiEnginePaths.ModelPath(entry.FileName);
        string error = null;
        LocalAiEnginePaths.EnsureDirectories();

        // This server answers 200 with the whole 2 MiB whatever Range is asked for. A 1000-byte
        // partial file is left in place first.
        using (var ignoresRange = new TestServer((_, n) => (200, new byte[2 * 1048576])))
        {
            entry.DownloadUrl = ignoresRange.Url + "/test.gguf";
            File.WriteAllBytes(path + ".download", new byte[1000]);
            Run(LocalGgufDownloader.DownloadCoroutine(entry, null, null, e => error = e));
            // The finished file is exactly 2 MiB, so the stale 1000 bytes were not kept in front
            // of the data. Two requests were made.
            Assert.Equal(2 * 1048576, new FileInfo(path).Length);
            Assert.Equal(2, ignoresRange.Requests);
        }

        entry.DownloadUrl = "https://models.example/test.gguf";
        File.WriteAllBytes(path + ".download", new byte[4 * 1048576]);
        Run(LocalGgufDownloader.DownloadCoroutine(entry, null, null, e => error = e));
        Assert.Equal(3 * 1048576, new FileInfo(path).Length);
        Assert.Null(error);

        File.Delete(path);
        using (var tiny = new TestServer((_, n) => (200, new byte[1000])))
        {
            entry.DownloadUrl = tiny.Url + "/test.gguf";
            Run(LocalGgufDownloader.DownloadCoroutine(entry, null, null, e => error = e));
        }

        // A 1000-byte reply is refused as too small, and neither the model file nor the partial
        // file is left behind.
        Assert.Equal("Model download looks incomplete (file too small).", error);
        Assert.False(File.Exists(path) || File.Exists(path + ".download"));

        // An error page is not kept as model data to resume from.
        var model = Enumerable.Range(0, 2 * 1048576).Select(i => (byte)i).ToArray();
        using (var failsOnce = new TestServer((request, n) => n == 1 ? (503, Text("Service Unavailable"))
            : request.Headers["Range"] is string range ? (206, model[int.Parse(range[6..^1])..]) : (200, model)))
        {
            entry.DownloadUrl = failsOnce.Url + "/test.gguf";
            Run(LocalGgufDownloader.DownloadCoroutine(entry, null, null, e => error = e), skipTime: true);
        }

        Assert.Equal(model, File.ReadAllBytes(path));
    }

    [Fact]
    public void Llama_server_that_exits_early_or_has_no_model_is_reported()
    {
        Open();
        // The fake server is a shell script that exits at once with status 1. chmod makes it
        // executable.
        var model = Path.Combine(Home, "m.gguf");
        var server = Path.Combine(Home, "llama-server.exe");
        File.WriteAllText(server, "#!/bin/sh\nexit 1\n");
        Process.Start("chmod", "+x " + server).WaitForExit();
        string error = null;

        Run(LlamaServerLauncher.EnsureRunningCoroutine(model, server, 8798, 0, null, e => error = e));
        // A missing model is reported before any process is started.
        Assert.StartsWith("Model file missing.", error);

        // With a model file present, the launch goes ahead and the early exit is reported. The
        // server no longer counts as running.
        File.WriteAllText(model, "GGUF");
        Run(LlamaServerLauncher.EnsureRunningCoroutine(model, server, 8798, 0, null, e => error = e), skipTime: true);
        Assert.StartsWith("Local AI engine exited early.", error);
        Assert.False(LlamaServerLauncher.IsRunning);
    }

    [Fact]
    public void Hotkeys_load_their_defaults_keep_cleared_bindings_and_move_between_slots()
    {
        Open();
        // An unsaved key gives the default, F5.
        Assert.Equal(KeyCode.F5, TranscriptionHotkeys.Load("Test_Unsaved", KeyCode.F5));
        TranscriptionHotkeys.Save("Test_Cleared", KeyCode.None);
        // A saved None stays None, so a binding that was cleared is not replaced by the default.
        Assert.Equal(KeyCode.None, TranscriptionHotkeys.Load("Test_Cleared", KeyCode.F5));
        // Escape is not bindable, so a saved Escape falls back to the default.
        PlayerPrefs.SetInt("Test_Unbindable", (int)KeyCode.Escape);
        Assert.Equal(KeyCode.F5, TranscriptionHotkeys.Load("Test_Unbindable", KeyCode.F5));
        Assert.False(TranscriptionHotkeys.IsBindable(KeyCode.Escape));
        Assert.Equal("7", TranscriptionHotkeys.DisplayName(KeyCode.Alpha7));

        Key(KeyCode.F2);
        Click("F10");
        // F11 was the binding for sending dictation. Moving it to recording leaves the send slot
        // at "(none)", so one key never drives two actions.
        Key(KeyCode.F11);
        WaitFor("Hotkey set: F11");
        var screen = StandIn.Screen.ToList();
        Assert.EndsWith("Button \"F11\"", screen[screen.FindIndex(l => l.Contains("Record dictation:")) + 1]);
        Assert.EndsWith("Button \"(none)\"", screen[screen.FindIndex(l => l.Contains("Send dictation to AI:")) + 1]);
        Click("F9");
        // Esc during key capture cancels the change instead of binding Esc.
        Key(KeyCode.Escape);
        WaitFor("Hotkey change cancelled.");
    }

    [Fact]
    public void Saved_licence_grant_that_does_not_verify_is_not_honoured()
    {
        // A licence key and a grant are planted before the scene opens, with a signature that does
        // not verify.
        SecurePrefs.SetString("Transcription_LicenseKey", "FORGED-KEY");
        SecurePrefs.SetString("Transcription_LicenseGrant",
            "{\"active\":true,\"plan\":\"pro\",\"issued_at\":1,\"valid_until\":4102444800,\"device_id\":\"x\",\"nonce\":\"n\",\"sig\":\"AAAA\"}");
        Open();
        Key(KeyCode.F2);
        WaitFor("Plan status: License key not recognised.");
        Click("Ollama (legacy)");
        WaitFor("Plan status: Paid plan required for Built-in local/Ollama.");
        // The grant that failed to verify is also removed from storage, not just ignored.
        Assert.Null(SecurePrefs.GetString("Transcription_LicenseGrant", null));
    }

    [Fact]
    public void Prior_turns_sent_are_capped_at_the_set_number_of_pairs()
    {
        Open("sk-test", ("Transcription_AutoStartListeningAfterAiReply", 0));
        Key(KeyCode.F2);
        // Only one prior pair of turns may be sent with each request.
        Type("TextField", "Prior turns to send", "1");
        Key(KeyCode.F2);
        Key(KeyCode.S);
        foreach (var question in new[] { "one", "two", "three" })
        {
            SendTyped(question);
        }

        // The third question arrives as 4 messages, not the 6 that two prior pairs would give, so
        // the first exchange is dropped.
        Assert.Contains("got 4 messages. You said: three\"", ScreenText);
    }

    [Fact]
    public void Panel_look_and_sharing_settings_are_kept()
    {
        Open();
        Key(KeyCode.F2);
        // The slider is found by the first Slider drawn after the "Panel opacity" label, and set
        // to 0.5.
        StandIn.Slide(Control("Slider", "Panel opacity"), 0.5f);
        Frames(2);
        // One click on "+" raises the text size, which later shows as 12 pt.
        Click("+");
        Click("Hide transcript/reply overlay while sharing screen (F2 opens Settings)");
        WaitFor("Overlay hidden for sharing. Press F2 to open Settings and disable.");
        Click("Save settings");

        Reopen();
        Key(KeyCode.S);
        // After Reopen the sharing setting is still on. Opening the panel with S draws nothing and
        // does not capture the mouse, while F2 still shows the saved opacity and text size.
        Assert.Empty(StandIn.Screen);
        Assert.False(Window.ExtraScreenPointIsOverUnityContent(new Vector2(960f, 540f)));
        Key(KeyCode.F2);
        Assert.Contains("Slider \"0.50\"", ScreenText);
        Assert.Contains("Label \"12 pt\"", ScreenText);
    }
}
