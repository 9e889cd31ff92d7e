using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Avatar;
using WeedGame.Host;
using WeedGame.Player;

namespace WeedGame.Tests
{
    /// <summary>The game as host/ starts it (same scene layout), in a fresh save folder that Dispose deletes.</summary>
    public sealed class GameRun : IDisposable
    {
        public readonly string SaveDir = Path.Combine(Path.GetTempPath(), "weedgame-test-" + Guid.NewGuid().ToString("N"));

        public static GameRun Start()
        {
            var run = new GameRun();
            run.Boot();
            return run;
        }

        void Boot()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", SaveDir);
            Program.Boot();
            Frames(3);
        }

        /// <summary>The main menu's Host; returns once the local player is spawned.</summary>
        public GameRun Host()
        {
            Click(FindButton("Host"));
            if (!Until(() => PlayerInteractor.Local != null && PlayerAvatar.Local != null, 5f)) throw new InvalidOperationException("no local player after Host");
            Frames(2);
            return this;
        }

        /// <summary>Leaves the game, boots again on the same save folder and hosts.</summary>
        public GameRun Restart()
        {
            NetworkManager.singleton.StopHost();
            Boot();
            return Host();
        }

        public GameObject Player => PlayerInteractor.Local != null ? PlayerInteractor.Local.gameObject : null;
        public T Get<T>() where T : Component => Player.GetComponent<T>();

        public void Frames(int n) => EngineHost.Frames(n);
        public void Seconds(float s) => EngineHost.Frames(Mathf.CeilToInt(s * 50f));   // 50 simulated frames a second
        public bool Until(Func<bool> done, float maxSeconds) => EngineHost.RunUntil(done, Mathf.CeilToInt(maxSeconds * 50f));

        public void Press(Key k)
        {
            Keyboard.current.Press(k);
            Frames(1);
            Keyboard.current.Release(k);
            Frames(1);
        }

        public void Hold(Key k, float seconds)
        {
            Keyboard.current.Press(k);
            Seconds(seconds);
            Keyboard.current.Release(k);
            Frames(1);
        }

        /// <summary>A click as a person makes it: only on a button that is shown and enabled.</summary>
        public void Click(Button b)
        {
            if (b == null || !b.isActiveAndEnabled || !b.interactable) throw new InvalidOperationException("no clickable button");
            b.onClick.Invoke();
            Frames(1);
        }

        public Button FindButton(string label) => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && b.GetComponentsInChildren<Text>().Any(t => t.text == label));

        /// <summary>True when some shown Text contains the text.</summary>
        public bool Shows(string text) => UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None)
            .Any(t => t.isActiveAndEnabled && t.text != null && t.text.Contains(text));

        static readonly FieldInfo Pitch = typeof(PlayerController).GetField("pitch", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Turns the body (yaw) and the camera (pitch) to look at the point.</summary>
        public void LookAt(Vector3 point)
        {
            var cam = Player.GetComponentInChildren<Camera>(true).transform;
            Vector3 to = point - cam.position;
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            cam.localEulerAngles = new Vector3(pitch, 0f, 0f);
            var pc = Get<PlayerController>();
            if (pc != null) Pitch.SetValue(pc, pitch);
            Frames(1);
        }

        public void StandAt(Vector3 pos, Vector3 lookAt)
        {
            var pc = Get<PlayerController>();
            if (pc != null) pc.Teleport(pos, Player.transform.eulerAngles.y);
            else Player.transform.position = pos;
            LookAt(lookAt);
        }

        /// <summary>Stops the game and clears the engine while the save folder is still this run's, then deletes it.</summary>
        public void Dispose()
        {
            if (NetworkManager.singleton != null) NetworkManager.singleton.StopHost();
            EngineHost.Boot(typeof(GameRun).Assembly, null);
            try { Directory.Delete(SaveDir, true); } catch (IOException) { }
        }
    }
}
