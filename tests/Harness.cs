using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the overlay as the player does: one GameObject on the Unity stand-in's player loop, the stand-in
/// servers on loopback, and a fresh HOME for each test.
/// </summary>
public abstract class OverlayTest : IDisposable
{
    private static readonly bool ServersStarted = StartServers();
    private GameObject _scene;

    protected OverlayTest()
    {
        Assert.True(ServersStarted);
        Home = Directory.CreateTempSubdirectory("overlay-test").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        StandIn.MicrophonePlugged = true;
    }

    protected string Home { get; }

    protected ComputerAudioTranscriptionOverlay Overlay { get; private set; }

    protected WindowsTransparentDesktopOverlay Window { get; private set; }

    protected string ScreenText => string.Join("\n", StandIn.Screen);

    private static bool StartServers()
    {
        StandInServers.Start(StandInServers.DefaultOutsidePort, StandInServers.DefaultOllamaPort);
        Environment.SetEnvironmentVariable("STANDIN_OUTSIDE_URL", "http://127.0.0.1:" + StandInServers.DefaultOutsidePort);
        return true;
    }

    /// <summary>Makes the scene as the player does, after the given prefs are set (an OpenAI key through SecurePrefs).</summary>
    protected void Open(string openAiKey = null, params (string key, int value)[] prefs)
    {
        if (openAiKey != null)
        {
            SecurePrefs.SetString("Transcription_OpenAiApiKey", openAiKey);
        }

        foreach (var (key, value) in prefs)
        {
            PlayerPrefs.SetInt(key, value);
        }

        _scene = new GameObject("DesktopOverlay");
        Window = _scene.AddComponent<WindowsTransparentDesktopOverlay>();
        Overlay = _scene.AddComponent<ComputerAudioTranscriptionOverlay>();
        Frames(2);
    }

    protected void Reopen()
    {
        UnityEngine.Object.Destroy(_scene);
        Open();
    }

    public void Dispose()
    {
        if (_scene != null)
        {
            UnityEngine.Object.Destroy(_scene);
        }
    }

    protected static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            StandIn.Frame();
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs frames until the screen shows the text.</summary>
    protected void WaitFor(string text, double seconds = 15) => WaitUntil(() => ScreenText.Contains(text), seconds, "screen to show: " + text);

    protected static void WaitUntil(Func<bool> done, double seconds = 15, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what + "\n" + string.Join("\n", StandIn.Screen));
            StandIn.Frame();
            Thread.Sleep(5);
        }
    }

    protected void Key(KeyCode key)
    {
        StandIn.Press(key);
        Frames(2);
    }

    protected void Click(string text)
    {
        StandIn.Click(text);
        Frames(2);
    }

    protected void Type(string kind, string after, string text)
    {
        StandIn.Type(Control(kind, after), text);
        Frames(2);
    }

    /// <summary>The number of the first control of this kind drawn after the control showing the text.</summary>
    protected static int Control(string kind, string after)
    {
        var lines = StandIn.Screen.ToList();
        var start = lines.FindIndex(l => l.Contains(after));
        Assert.True(start >= 0, "No control shows " + after);
        return lines.FindIndex(start, l => l.Contains(". " + kind + " ")) + 1;
    }

    /// <summary>Types a message in the compose box, sends it and waits for the reply that gives it back.</summary>
    protected void SendTyped(string text)
    {
        Type("TextArea", "Message to AI", text);
        Click("Send");
        WaitFor("You said: " + text + "\"");
    }

    protected void Dictate(string words)
    {
        Key(KeyCode.F10);
        StandIn.Say(words);
        WaitFor(words);
        Key(KeyCode.F10);
    }

    /// <summary>Runs a routine to its end on a component of the scene; skipTime moves the clock on a frame at a time.</summary>
    protected void Run(IEnumerator routine, double seconds = 30, bool skipTime = false)
    {
        var finished = false;
        Overlay.StartCoroutine(Then(routine, () => finished = true));
        WaitUntil(() =>
        {
            if (skipTime)
            {
                StandIn.SkipTime(0.25f);
            }

            return finished;
        }, seconds, "routine to end");
    }

    private static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }

    protected static object CallPrivate(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
}

/// <summary>A loopback HTTP server of a test's own, answering each request with the handler's status and body.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    public TestServer(Func<HttpListenerRequest, int, (int status, byte[] body)> handle)
    {
        Port = 20000 + Random.Shared.Next(20000);
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var (status, body) = handle(context.Request, ++Requests);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }

    public int Requests { get; private set; }

    public string Url => "http://127.0.0.1:" + Port;

    public void Dispose() => _listener.Close();
}
