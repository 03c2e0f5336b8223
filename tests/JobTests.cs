using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>One test a job of the overlay, driven as a person would through the player loop.</summary>
public sealed class JobTests : OverlayTest
{
    private const string NoAutoAi = "Transcription_AutoSendToAiOnStop";

    [Fact]
    public void Dictation_joins_heard_phrases_to_the_log_and_needs_a_microphone()
    {
        // No key is given and auto-send is off, so stopping a recording only adds to the log. S
        // opens the mini panel, which is why the window test below only finds content under the
        // mouse after S.
        Open(null, (NoAutoAi, 0));
        Key(KeyCode.S);
        Dictate("hello there from the stand-in microphone");
        WaitFor("Recording complete.");
        Assert.Contains("Label \"hello there from the stand-in microphone\"", ScreenText);

        // The microphone is unplugged before F10 is pressed. Starting is then refused with a
        // device message, unlike the unplug during recording in the rule tests, which reports the
        // completion cause.
        StandIn.MicrophonePlugged = false;
        Key(KeyCode.F10);
        WaitFor("No recording device found.");
    }

    [Fact]
    public void Send_dictation_F11_streams_the_reply_and_sends_only_new_words()
    {
        // Streaming while recording, auto-send on stop and auto-listen after a reply are all off,
        // so F11 is the only way text reaches the AI here.
        Open("sk-test", (NoAutoAi, 0), ("Transcription_StreamAiWhileRecording", 0), ("Transcription_AutoStartListeningAfterAiReply", 0));
        Key(KeyCode.S);
        Dictate("first words dictated");
        WaitFor("Recording complete.");
        Key(KeyCode.F11);
        WaitFor("AI: Stand-in gpt-4o-mini got 2 messages. You said: first words dictated\"");

        Dictate("then some more");
        WaitFor("Recording complete.");
        Key(KeyCode.F11);
        // Four messages means the first exchange went along as prior turns. "You said" holds only
        // "then some more" although the log holds both phrases, so only the words heard since the
        // last send were sent.
        WaitFor("got 4 messages. You said: then some more\"");
    }

    [Fact]
    public void Dictation_is_sent_when_recording_stops_and_while_recording()
    {
        // Defaults apply here: auto-send on stop, auto-listen after a reply and streaming while
        // recording are all on.
        Open("sk-test");
        Key(KeyCode.S);
        Dictate("stopping sends this");
        WaitFor("You said: stopping sends this\"");

        // The reply starts listening again; a finished phrase is sent after a short pause.
        WaitUntil(() => ScreenText.Contains("recording…"));
        // F10 is not pressed, because the reply has already restarted listening. The phrase
        // reaches the AI through the streaming path alone.
        StandIn.Say("said while recording");
        WaitFor("You said: said while recording\"");
    }

    [Fact]
    public void Compose_without_a_key_gives_the_key_message()
    {
        // There is no key and the provider is left at its default, so a send ends in the note
        // about the empty key instead of a request.
        Open();
        Key(KeyCode.S);
        Type("TextArea", "Message to AI", "hello");
        Click("Send");
        WaitFor("Note: API key is empty. Paste your OpenAI key, or switch provider to Built-in local.");
    }

    [Fact]
    public void Compose_sends_by_button_Enter_and_F9_and_refuses_an_empty_box()
    {
        Open("sk-test");
        Key(KeyCode.S);
        SendTyped("typed and clicked");
        // LastChatRequest holds the body of the latest chat call. A compose send caps the reply at
        // 256 tokens.
        Assert.Contains("\"max_completion_tokens\":256", StandInServers.LastChatRequest);

        Type("TextArea", "Message to AI", "typed and entered");
        StandIn.Enter();
        WaitFor("You said: typed and entered\"");

        Type("TextArea", "Message to AI", "typed and F9");
        Key(KeyCode.F9);
        WaitFor("You said: typed and F9\"");

        // After the F9 send the compose box is empty, so clicking Send now gives the note instead
        // of a request.
        Click("Send");
        WaitFor("Note: Type a message in the compose box first.");
    }

    [Fact]
    public void Paid_providers_download_start_and_answer_behind_the_licence()
    {
        // Without a licence, choosing Built-in local in Settings is refused with the paid-plan
        // status.
        Open();
        Key(KeyCode.F2);
        Click("Built-in local (fast)");
        WaitFor("Paid plan required for Built-in local/Ollama.");

        string error = null;
        // The download and launch coroutines are run directly on the scene, not through the
        // refused provider button. Each reports failure only through its error callback, which
        // must stay null.
        Run(LocalEngineDownloader.DownloadAndExtractCoroutine(null, null, e => error = e));
        Assert.Null(error);
        var model = LocalModelCatalog.TextModels[0];
        Run(LocalGgufDownloader.DownloadCoroutine(model, null, null, e => error = e));
        Assert.Null(error);
        Assert.Equal(3 * 1048576, new FileInfo(LocalAiEnginePaths.ModelPath(model.FileName)).Length);

        try
        {
            // The server is started on port 8799 with a 60 second limit, longer than the default
            // 30, to leave time for the process to come up.
            Run(LlamaServerLauncher.EnsureRunningCoroutine(LocalAiEnginePaths.ModelPath(model.FileName), LocalAiEnginePaths.ServerExe, 8799, 0, null, e => error = e), 60);
            Assert.Null(error);
            string reply = null;
            Run(OpenAiCompatibleChatPostProcessor.RunStreamingChatCoroutine(
                "http://127.0.0.1:8799", string.Empty, "local", "be brief", null, "hi local", 64, null, r => reply = r, e => error = e));
            // The reply names the GGUF file, which shows that the launched server loaded the model
            // that was just downloaded.
            Assert.Equal("Stand-in qwen2.5-0.5b-instruct-q4_k_m.gguf got 2 messages. You said: hi local", reply);
        }
        finally
        {
            // The server is stopped even when an assert fails, so later tests do not find it still
            // running.
            LlamaServerLauncher.Stop();
        }

        string ollamaReply = null;
        // A null URL and a null model fall back to defaults. The reply shows that the default
        // model is phi3:mini.
        Run(OllamaChatPostProcessor.RunChatCoroutine(null, null, "sys", null, "hi ollama", 0, 0, null, r => ollamaReply = r, e => error = e));
        Assert.Equal("Stand-in phi3:mini got 2 messages. You said: hi ollama", ollamaReply);
    }

    [Fact]
    public void Screenshot_goes_downscaled_to_Ollama_vision_and_needs_a_paid_plan()
    {
        Open();
        var png = GameViewScreenshotUtility.CaptureGameViewPng(1024);
        string reply = null, error = null;
        Run(OllamaChatPostProcessor.RunChatWithScreenshotCoroutine(null, null, "sys", null, "what is this", png, 0, 0, null, r => reply = r, e => error = e));
        Assert.True(error == null, error);
        Assert.Equal("Stand-in moondream got 2 messages. It sees a 1024x576 image. You said: what is this", reply);

        // Asking for screenshot vision through the hotkey without a licence is refused, and the
        // note appears once the panel is opened.
        Key(KeyCode.F12);
        Key(KeyCode.S);
        WaitFor("Note: Paid plan required for screenshot vision (Ollama).");
    }

    [Fact]
    public void QA_mode_answers_a_heard_question_and_F8_asks_the_last_heard_words()
    {
        // Q&A mode is on, and the other automatic sends are off, so any request must come from
        // question detection.
        Open("sk-test", (NoAutoAi, 0), ("Transcription_StreamAiWhileRecording", 0), ("Transcription_AutoStartListeningAfterAiReply", 0), ("Transcription_QaMode", 1));
        Key(KeyCode.S);
        Key(KeyCode.F10);
        // The phrase opens with a statement. Only the question after it reaches the AI, as the
        // expected "You said" text shows.
        StandIn.Say("Thanks for the talk. How does the cache handle eviction under load");
        WaitFor("You said: How does the cache handle eviction under load\"");
        // The Q&A system prompt is recognised by this phrase in the request body.
        Assert.Contains("live Q&A assistant", StandInServers.LastChatRequest);
        Key(KeyCode.F10);

        Key(KeyCode.F2);
        // Clicking the checkbox while Q&A mode is on turns it off, and the status confirms this.
        Click("Presentation Q&A mode: detect audience questions and suggest answers");
        WaitFor("Q&A mode off.");
        Key(KeyCode.F2);
        Key(KeyCode.S);
        Dictate("the budget for next year");
        WaitFor("Recording complete.");
        // F8 still sends the last heard words with the Q&A prompt, even though Q&A mode is now
        // off.
        Key(KeyCode.F8);
        WaitFor("You said: the budget for next year\"");
        Assert.Contains("live Q&A assistant", StandInServers.LastChatRequest);
    }

    [Fact]
    public void Warm_up_sends_the_context_and_an_answer_style_sets_the_system_prompt()
    {
        Open("sk-test");
        Key(KeyCode.F2);
        // The text typed into the warm-up box must appear in the chat request that warming up
        // sends.
        Type("TextArea", "Discussion context (warmup)", "Interview for a storage engineer role");
        Click("Warm up AI (send context now)");
        WaitFor("AI warmed up — discussion context loaded.");
        Assert.Contains("Interview for a storage engineer role", StandInServers.LastChatRequest);

        // Choosing the Concise style changes the system prompt of later sends, which the next
        // request shows by its coach wording.
        Click("Concise");
        Key(KeyCode.F2);
        Key(KeyCode.S);
        SendTyped("what is a B-tree");
        Assert.Contains("speaking coach", StandInServers.LastChatRequest);
    }

    [Fact]
    public void Session_chat_copies_saves_clears_and_sends_prior_turns()
    {
        Open("sk-test");
        Key(KeyCode.S);
        SendTyped("first question");
        SendTyped("second question");
        // The second question arrives as 4 messages because the first question and its reply are
        // sent along with it.
        Assert.Contains("got 4 messages. You said: second question\"", ScreenText);

        // Clicking one chat line copies just that line, while "Copy session" copies every turn in
        // order.
        Click("You: first question");
        Assert.Equal("You: first question", StandIn.Clipboard);
        Click("Copy session");
        Assert.StartsWith("You: first question\nAI: Stand-in gpt-4o-mini got 2 messages.", StandIn.Clipboard.Replace("\r", string.Empty));
        Click("Save .txt");
        // The last screen line is the Label with the saved path. Splitting on the prefix and
        // trimming the closing quote leaves the path alone.
        var saved = StandIn.Screen.Last().Split("Session saved: ")[1].TrimEnd('"');
        Assert.Contains("You: second question", File.ReadAllText(saved));
        Click("Clear session");
        WaitFor("No messages yet");
        // After the session is cleared, a new send is back to 2 messages, so no earlier turns are
        // kept.
        SendTyped("after clearing");
        Assert.Contains("got 2 messages. You said: after clearing\"", ScreenText);
    }

    [Fact]
    public void Settings_keep_hotkeys_and_saved_values_and_refuse_paid_providers()
    {
        Open();
        Key(KeyCode.F2);
        // Clicking the F10 button starts key capture for that hotkey, and the next key pressed
        // becomes the new binding.
        Click("F10");
        WaitFor("Press a key… (Esc cancel)");
        Key(KeyCode.F6);
        WaitFor("Hotkey set: F6");
        Type("TextField", "OpenAI API key:", "sk-saved");
        Type("TextField", "OpenAI model:", "gpt-test-model");
        Click("Save settings");
        // Ollama is refused without a licence, and "(*)" shows that OpenAI is still the selected
        // provider.
        Click("Ollama (legacy)");
        WaitFor("Plan status: Paid plan required for Built-in local/Ollama.");
        Assert.Contains("(*) OpenAI (cloud)", ScreenText);

        // Reopen sets no prefs of its own, so the F6 binding, the key and the model seen below can
        // only come from the saved settings.
        Reopen();
        Key(KeyCode.F2);
        Assert.Contains("Button \"F6\"", ScreenText);
        Assert.Contains("TextField \"sk-saved\"", ScreenText);
        Key(KeyCode.F2);
        Key(KeyCode.S);
        // F6 now starts recording in place of F10.
        Key(KeyCode.F6);
        WaitFor("recording…");
        SendTyped("which model");
        // The model typed and saved earlier is the one named in the request.
        Assert.Contains("AI: Stand-in gpt-test-model got 2 messages.", ScreenText);
    }

    [Fact]
    public void Licence_verify_shows_the_refusal_and_the_pages_open()
    {
        Open();
        Key(KeyCode.F2);
        // Verify is checked first with an empty box, then with a key that the licence server does
        // not know.
        Click("Verify");
        WaitFor("Plan status: Paste your license key first (from your purchase email).");
        Type("TextField", "License key (from your purchase email):", "abcd-efgh");
        Click("Verify");
        WaitFor("Plan status: License key not recognised.");

        var output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(output);
        Click("Get Pro");
        Click("My account");
        Console.SetOut(stdout);
        Assert.Contains("https://licensing.example/#pricing", output.ToString());
        Assert.Contains("https://licensing.example/login.php", output.ToString());
    }

    [Fact]
    public void OpenAI_non_streaming_chat_and_Ollama_model_manager()
    {
        Open();
        string reply = null, error = null;
        Run(OpenAiChatPostProcessor.RunChatCoroutine("sk-test", null, "sys", null, "plain call", r => reply = r, e => error = e));
        Assert.Equal("Stand-in gpt-4o-mini got 2 messages. You said: plain call", reply);

        System.Collections.Generic.List<string> models = null;
        Run(OllamaModelManager.ListInstalledModelsCoroutine(null, m => models = m, e => error = e));
        // phi3 counts as installed, while llava does not until the pull below has finished.
        Assert.True(OllamaModelManager.IsModelInstalled(models, "phi3"));
        Assert.False(OllamaModelManager.IsModelInstalled(models, "llava"));
        var progress = 0f;
        var pulled = false;
        Run(OllamaModelManager.PullModelCoroutine(null, "llava", (p, _) => progress = Math.Max(progress, p), () => pulled = true, e => error = e));
        Run(OllamaModelManager.ListInstalledModelsCoroutine(null, m => models = m, e => error = e));
        Assert.True(pulled);
        // The largest progress value reported must reach exactly 1, and the completion callback
        // must have run.
        Assert.Equal(1f, progress);
        Assert.True(OllamaModelManager.IsModelInstalled(models, "llava"));
        Assert.Null(error);
    }

    [Fact]
    public void Window_takes_the_mouse_only_over_open_panels_and_reports_capture_exclusion()
    {
        Open();
        var centre = new Vector2(960f, 540f);
        // Before S no panel is open, so the screen centre lets the mouse through to the desktop.
        Assert.False(Window.ExtraScreenPointIsOverUnityContent(centre));
        Key(KeyCode.S);
        Assert.True(Window.ExtraScreenPointIsOverUnityContent(centre));
        // A point near the bottom-left corner lies outside the open mini panel.
        Assert.False(Window.ExtraScreenPointIsOverUnityContent(new Vector2(5f, 1075f)));

        // A draft keeps the mini panel's content, but the settings panel draws alone.
        Type("TextArea", "Message to AI", "draft");
        Key(KeyCode.F2);
        Assert.False(Window.ExtraScreenPointIsOverUnityContent(new Vector2(20f, 180f)));
        Click("Hide this window from screen capture / recording (visible only to you)");
        WaitFor("Could not exclude from capture (needs Windows 10 2004+).");
    }
}
