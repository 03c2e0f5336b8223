// The player: does Unity's part for the overlay. It makes the scene's GameObject, runs frames (about 30 a
// second) and turns typed commands into a person's input. The overlay's log goes to standard error.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

internal static class Program
{
    private const int FrameMilliseconds = 33;

    private static void Main()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }

            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var scene = new GameObject("DesktopOverlay");
        scene.AddComponent<WindowsTransparentDesktopOverlay>();
        scene.AddComponent<ComputerAudioTranscriptionOverlay>();

        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var command, FrameMilliseconds))
            {
                try
                {
                    if (!Run(command.Trim()))
                    {
                        break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("Cannot read the command: " + command);
                }
            }

            StandIn.Frame();
        }

        UnityEngine.Object.Destroy(scene);
        PlayerPrefs.Save();
    }

    /// <summary>Runs one command; false for quit.</summary>
    private static bool Run(string command)
    {
        var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? parts[1] : string.Empty;
        var numbered = rest.Split(' ', 2);
        switch (parts.Length > 0 ? parts[0] : string.Empty)
        {
            case "":
                return true;
            case "quit":
                return false;
            case "key":
                StandIn.Press(Enum.Parse<KeyCode>(rest, true));
                break;
            case "click":
                StandIn.Click(rest);
                break;
            case "type":
                StandIn.Type(int.Parse(numbered[0]), numbered.Length > 1 ? numbered[1] : string.Empty);
                break;
            case "slide":
                StandIn.Slide(int.Parse(numbered[0]), float.Parse(numbered[1], CultureInfo.InvariantCulture));
                break;
            case "enter":
                StandIn.Enter();
                break;
            case "say":
                StandIn.Say(rest);
                break;
            case "mic":
                StandIn.MicrophonePlugged = rest != "off";
                break;
            case "wait":
                RunFrames(float.Parse(rest, CultureInfo.InvariantCulture));
                return true;
            case "screen":
                Console.WriteLine(string.Join(Environment.NewLine, StandIn.Screen));
                return true;
            case "clipboard":
                Console.WriteLine(StandIn.Clipboard);
                return true;
            default:
                Console.WriteLine("Unknown command: " + command);
                return true;
        }

        // Input lands in the next frame; one more draws its effect.
        RunFrames(2 * FrameMilliseconds / 1000f);
        return true;
    }

    private static void RunFrames(float seconds)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            StandIn.Frame();
            Thread.Sleep(FrameMilliseconds);
        }
        while (clock.Elapsed.TotalSeconds < seconds);
    }
}
