using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Player
{
    /// <summary>
    /// The stack of open panels. Esc runs the top entry's action; the cursor is free and the local
    /// player held still while any panel is open, and both are given back when the last one closes.
    /// </summary>
    public static class UiFocus
    {
        struct Entry { public object owner; public Action onEscape; }

        static readonly List<Entry> stack = new List<Entry>();

        public static bool IsOpen => stack.Count > 0;

        /// <summary>A new run starts with no panel open.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStack() => stack.Clear();

        /// <summary>An owner already on the stack is moved to the top with its new action.</summary>
        public static void Push(object owner, Action onEscape)
        {
            stack.RemoveAll(e => e.owner == owner);
            stack.Add(new Entry { owner = owner, onEscape = onEscape });
            HoldPlayer(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Pop(object owner)
        {
            if (stack.RemoveAll(e => e.owner == owner) == 0 || stack.Count > 0) return;
            HoldPlayer(false);
            // Back to mouse-look only when a local player is there to look around.
            if (PlayerInteractor.Local == null) return;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        static void HoldPlayer(bool hold)
        {
            var pc = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerController>() : null;
            if (pc == null) return;
            pc.SetMovementLocked(hold);
            pc.SetLookLocked(hold);
        }

        public static bool IsTop(object owner) => stack.Count > 0 && stack[stack.Count - 1].owner == owner;

        /// <summary>Runs the top entry's action; false when no panel is open.</summary>
        public static bool HandleEscape()
        {
            if (stack.Count == 0) return false;
            stack[stack.Count - 1].onEscape?.Invoke();
            return true;
        }
    }
}
