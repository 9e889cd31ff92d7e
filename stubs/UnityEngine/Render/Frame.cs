// Stand-in glue: advances the input devices, particle systems and streamed audio at the start of each engine frame.
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    internal static class RenderStandIn
    {
#pragma warning disable CA2255 // a library module initializer is the point here: it hooks the frame once at load
        [ModuleInitializer]
        internal static void Hook() => EngineHost.FrameStart += Frame;

        // Input edges first: a change made between frames shows in the frame that starts now.
        static void Frame()
        {
            Keyboard.current.Sample();
            Mouse.current.Sample();
            float dt = Time.deltaTime;
            foreach (var p in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)) p.Step(dt);
            foreach (var a in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)) a.Pull(dt);
        }

        /// <summary>For EngineHost.Boot: releases every key and button.</summary>
        internal static void Reset() { Keyboard.current.Reset(); Mouse.current.Reset(); }
    }
}
