using System;
using UnityEngine;

/// <summary>
/// The engine host's part: builds the scenes, loads the entry menu and runs frames as the typed
/// commands say, until "quit" or the end of input.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        EngineLoop.LoadScene("EntryMenu");
        var commands = new HostCommands(Console.Out);
        string line;
        while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
        {
            try
            {
                commands.Execute(line);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.WriteLine($"Cannot run \"{line}\": {e.Message}");
            }
        }
        if (!EngineLoop.QuitRequested) Application.Quit();
    }
}
