/*
 * One frame's pointer input for a job minigame: camera, screen position and movement, button
 * edges, scroll and a cursor flag.
 */
namespace WeedGame.Interaction.Jobs
{
    public struct JobInput
    {
        public UnityEngine.Camera cam;
        public UnityEngine.Vector2 screen;
        public UnityEngine.Vector2 delta;
        public bool held, pressed, released, rightPressed;
        public float scroll;
        public bool cursor;
    }
}
