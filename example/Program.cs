/*
 * Starts the plugin in the example host and runs the commands read from standard input, a line
 * each; '#' starts a comment. The README lists the commands.
 */
using System;
using System.Globalization;

// Disposing the host unloads the plugin, which sends it OnDestroy, both at the end of input and on
// "quit", whose return leaves this scope.
using var host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    // Text after the first '#' is dropped before splitting, so blank and comment-only lines leave
    // no words and are skipped.
    string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // Parsed with the invariant culture, so "1.5" reads the same in any locale. A missing argument
    // or bad number throws and ends the run. Counts are truncated, so "frames 2.9" runs 2 frames.
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    switch (words[0])
    {
        case "key": host.Key(string.Join(' ', words[1..])); break;
        case "click": host.Click(); break;
        case "frames": host.Frames((int)Number(1)); break;
        case "cursor": host.Cursor = host.At(Number(1), Number(2)); break;
        case "walk": host.Player.position = host.At(Number(1), Number(2)); break;
        // This guarded case must stay above the plain "tool" case. "tool restore" opens mode 1,
        // and any other word opens mode 0.
        case "tool" when words[1] == "close": host.CloseTool(); break;
        case "tool": host.OpenTool(words[1] == "restore" ? 1 : 0); break;
        case "give": host.Give((int)Number(1)); break;
        case "delivery": host.Delivery((int)Number(1)); break;
        case "soil": host.Player.SetSandCount((long)Number(1), ESandSource.Construction); break;
        case "pit": host.Pit(Number(1), Number(2)); break;
        case "terrace": host.Terrace(Number(1), Number(2)); break;
        case "sandbox": host.Sandbox(); break;
        case "leave": host.Leave(); break;
        case "quit": return;
        default: Console.WriteLine("unknown command: " + words[0]); break;
    }
    // Only commands that run frames print the summary.
    if (words[0] is "key" or "click" or "frames")
        Console.WriteLine(host.Summary());
}
