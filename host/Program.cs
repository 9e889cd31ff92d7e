// Stand-in for the Unity player's start: boots the engine stand-in with the game, lays out the scene, runs frames.
using System;
using UnityEngine;
using WeedGame.Networking;

namespace WeedGame.Host
{
    /// <summary>The engine's part of a start (a stand-in): boot the game's assembly, lay out the scene, run frames until Application.Quit.</summary>
    public static class Program
    {
        public static int Main()
        {
            Debug.Log("Boot: " + Application.persistentDataPath);
            Boot();
            EngineHost.Frame();
            Debug.Log(MainMenuController.Instance != null ? "Main menu is up" : "No main menu");
            // The plain start runs at the game's pace; the -selftest play-through steps flat out.
            EngineHost.RunUntilQuit(realTime: Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") < 0);
            return EngineHost.ExitCode;
        }

        /// <summary>The start itself, shared with the tests: the game's assembly booted with the scene layout.</summary>
        public static void Boot()
        {
            // The pause menu's LAN-address probe stays on this machine.
            Environment.SetEnvironmentVariable("WEEDGAME_LAN_PROBE", "127.0.0.1");
            EngineHost.Boot(SceneLayout.Game, SceneLayout.Build);
        }
    }
}
