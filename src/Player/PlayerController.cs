using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Admin;

namespace WeedGame.Player
{
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : NetworkBehaviour
    {
        [Header("Movement")]
        [SerializeField] private float walkSpeed = 4f;
        [SerializeField] private float gravity = -18f;
        [SerializeField] private float jumpHeight = 1.2f;
        [SerializeField] private float strideLength = 1.9f;
        [SerializeField] private float sprintMultiplier = 1.8f;
        [SerializeField] private float flySpeed = 16f;
        [SerializeField] private float flyBoostMultiplier = 4f;

        [Header("Look")]
        [SerializeField] private Camera playerCamera;
        [SerializeField] private float mouseSensitivity = 0.15f;
        [SerializeField] private float lookPitchClamp = 85f;

        private CharacterController controller;
        private Vector3 verticalVelocity;
        private float pitch;
        // Scripted camera extras: roll, lowering (camera drop), camera-only sway and a speed scale
        // set by other systems.
        private float cameraRoll, cameraBaseY, cameraDrop;
        private Vector2 lookSway;
        private float speedMultiplier = 1f;
        // Separate buff multiplier, so a buff and a scripted speed scale don't overwrite each other.
        private float speedBoost = 1f;
        private float workSpeed = 1f;
        private float stepAccumulator;
        // Keyed movement locks: each system adds/removes its own key, so one can't release another's lock.
        private readonly HashSet<object> movementLocks = new HashSet<object>();
        private bool frozen;
        private bool flying;

        // Look focus: while set, yaw and pitch are steered smoothly toward the point.
        // FocusRate: exponential blend rate toward the point; ClearFocus resets it to the default.
        private bool hasFocus;
        private Vector3 focusPoint;
        public float FocusRate { get; set; } = 9f;
        private float fovBoost;
        private float baseFov = 60f;

        // View zoom (scope): multiplies baseFov + fovBoost. 1 = normal.
        private float zoomTarget = 1f, zoomCurrent = 1f;
        public void SetZoom(float multiplier) => zoomTarget = multiplier;

        // Pitch saved when focus starts; eased back to after focus clears, until the mouse moves.
        private float savedPitch;
        private bool restorePitch;

        // Smooth hand-off into/out of a scripted camera pose: world position/rotation and FOV are
        // blended by overrideW (0..1, smoothstepped) while the override is set, and blended back out
        // when it clears.
        private bool viewOverride;
        private Vector3 overridePos;
        private Quaternion overrideRot = Quaternion.identity;
        private float overrideFov = 60f;
        private float overrideW;
        /// <summary>
        /// Seconds for a full blend in or out; overrideW moves by deltaTime / 0.55 each frame.
        /// </summary>
        private const float OverrideBlendTime = 0.55f;

        public Camera PlayerCamera => playerCamera;

        /// <summary>Scripted camera pose; blended in until <see cref="ClearViewOverride"/> is called.</summary>
        public void SetViewOverride(Vector3 worldPos, Quaternion worldRot, float fov)
        {
            viewOverride = true;
            overridePos = worldPos;
            overrideRot = worldRot;
            overrideFov = fov;
        }
        public void ClearViewOverride() => viewOverride = false;
        public float ViewOverrideBlend => overrideW;

        /// <summary>Freeze the body: disables the CharacterController and clears falling speed.</summary>
        public void SetFrozen(bool value)
        {
            frozen = value;
            if (controller != null) controller.enabled = !value;
            verticalVelocity = Vector3.zero;
        }

        /// <summary>Move the body with the CharacterController disabled, so the write isn't blocked by collisions.</summary>
        public void Teleport(Vector3 position, float yaw)
        {
            bool wasEnabled = controller.enabled;
            controller.enabled = false;
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            transform.SetPositionAndRotation(position, rot);
            // Restores the previous state rather than enabling it, so a frozen or flying body
            // stays disabled.
            controller.enabled = wasEnabled;
            // Otherwise a fall in progress would carry on at the new position.
            verticalVelocity = Vector3.zero;
            // Owner-driven transform: a raw position write would snap back to the last synced pose.
            if (isLocalPlayer && NetworkClient.active)
            {
                var nt = GetComponent<Mirror.NetworkTransformBase>();
                if (nt != null) nt.CmdTeleport(position, rot);
            }
        }

        /// <summary>
        /// True while any key holds a lock.
        /// </summary>
        public bool IsMovementLocked => movementLocks.Count > 0;

        public void SetMovementLocked(bool locked) => LockMovement(this, locked);
        public void SetLookLocked(bool locked) => LockLook(this, locked);

        /// <summary>Keyed look lock: each system holds its own key, so two systems cannot
        /// release each other's lock.</summary>
        public void LockLook(object key, bool locked)
        {
            // The HashSet collapses duplicates: locking twice with one key is undone by a single
            // unlock.
            if (locked) lookLocks.Add(key);
            else lookLocks.Remove(key);
        }
        private readonly HashSet<object> lookLocks = new HashSet<object>();
        public void LockMovement(object key, bool locked)
        {
            if (locked) movementLocks.Add(key);
            else movementLocks.Remove(key);
        }

        /// <summary>Camera roll in degrees, applied on top of pitch and sway.</summary>
        public void SetCameraRoll(float degrees) => cameraRoll = degrees;

        /// <summary>Extra camera-only pitch/yaw in degrees; the body does not turn.</summary>
        public void SetLookSway(Vector2 pitchYawDegrees) => lookSway = pitchYawDegrees;

        /// <summary>Multiplier on walk and bike speed.</summary>
        public void SetSpeedMultiplier(float multiplier) => speedMultiplier = multiplier;

        /// <summary>Work-speed multiplier on walking; sprinting only applies while it is at least 1.</summary>
        public void SetWorkSpeed(float multiplier) => workSpeed = multiplier;

        /// <summary>Buff multiplier on walk and bike speed.</summary>
        public void SetSpeedBoost(float multiplier) => speedBoost = multiplier;

        /// <summary>Lower the camera by this many metres (eased).</summary>
        public void SetCameraDrop(float meters) => cameraDrop = meters;

        /// <summary>Smoothly turn to face a world point. Pitch follows too.
        /// Pass the point each frame or set once.</summary>
        public void FocusOn(Vector3 worldPoint)
        {
            // Pitch is saved only when focus starts, so calling this every frame keeps the pitch
            // from before the hold.
            if (!hasFocus)
            {
                savedPitch = pitch;
                restorePitch = false;
            }
            hasFocus = true;
            focusPoint = worldPoint;
        }
        public void ClearFocus()
        {
            // The pitch restore is only queued if a focus was actually held.
            if (hasFocus) restorePitch = true;
            hasFocus = false;
            // The focus rate applies to one hold only; reset it to the default.
            FocusRate = 9f;
        }
        /// <summary>FOV kick in degrees.</summary>
        public void SetFovBoost(float degrees) => fovBoost = degrees;

        private void Awake()
        {
            grants = GetComponent<PlayerGrants>();
            controller = GetComponent<CharacterController>();
            // Captures the camera's authored offset and FOV. Without a camera, baseFov stays 60
            // and the camera code in Update is skipped.
            if (playerCamera != null) { cameraBaseY = playerCamera.transform.localPosition.y; cameraBaseLocal = playerCamera.transform.localPosition; cameraY = cameraBaseY; baseFov = playerCamera.fieldOfView; }
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // Tagged so Camera.main resolves to the local player's camera.
            if (playerCamera != null) { playerCamera.gameObject.SetActive(true); playerCamera.tag = "MainCamera"; }
            GameSettings.ApplyVolume();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Remote players' cameras are turned off so only the local one renders.
            if (!isLocalPlayer && playerCamera != null) playerCamera.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!isLocalPlayer) return;
            // While focus is held, the look is steered toward it instead of free mouse-look.
            if (hasFocus) HandleFocus();
            else HandleLook();
            HandleMove();
            if (playerCamera != null)
            {
                var cam = playerCamera.transform;
                // Eased so raising or lowering the camera doesn't snap.
                cameraY = Mathf.Lerp(cameraY, cameraBaseY - cameraDrop, 1f - Mathf.Exp(-8f * Time.deltaTime));
                cam.localPosition = new Vector3(cameraBaseLocal.x, cameraY, cameraBaseLocal.z);
                // Yaw lives on the body transform; the camera's local yaw only carries sway.
                cam.localEulerAngles = new Vector3(pitch + lookSway.x, lookSway.y, cameraRoll);
                zoomCurrent = Mathf.Lerp(zoomCurrent, zoomTarget, 1f - Mathf.Exp(-6f * Time.deltaTime));
                float liveFov = (baseFov + fovBoost) * zoomCurrent;
                overrideW = Mathf.MoveTowards(overrideW, viewOverride ? 1f : 0f, Time.deltaTime / OverrideBlendTime);
                if (overrideW > 0f)
                {
                    // Smoothstep on the linear weight. For example, 0.25 becomes 0.156 and 0.5
                    // stays 0.5.
                    float wEased = overrideW * overrideW * (3f - 2f * overrideW);
                    // Blends from the pose free look has just set, so releasing the override eases
                    // back to the live view.
                    cam.SetPositionAndRotation(Vector3.Lerp(cam.position, overridePos, wEased), Quaternion.Slerp(cam.rotation, overrideRot, wEased));
                    // Keeps 30% of the FOV kick while the override is in effect.
                    liveFov = Mathf.Lerp(liveFov, overrideFov + fovBoost * 0.3f, wEased);
                }
                playerCamera.fieldOfView = liveFov;
            }
        }
        private Vector3 cameraBaseLocal;
        private float cameraY;

        private void HandleLook()
        {
            if (lookLocks.Count > 0) return;
            if (Mouse.current == null) return;
            Vector2 delta = Mouse.current.delta.ReadValue() * mouseSensitivity * GameSettings.MouseSensitivity;
            // After focus clears, ease pitch back to where it was; real mouse movement cancels the ease.
            if (restorePitch) { pitch = Mathf.MoveTowards(pitch, savedPitch, 140f * Time.deltaTime); if (Mathf.Approximately(pitch, savedPitch) || delta.sqrMagnitude > 4f) restorePitch = false; }
            // Mouse yaw turns the whole body; pitch stays on the camera only.
            transform.Rotate(Vector3.up * delta.x);
            pitch = Mathf.Clamp(pitch - delta.y, -lookPitchClamp, lookPitchClamp);
        }

        /// <summary>
        /// Eases the body's yaw and the camera's pitch toward the focus point; pitch is clamped
        /// to the look limits.
        /// </summary>
        private void HandleFocus()
        {
            if (playerCamera == null) return;
            Vector3 to = focusPoint - playerCamera.transform.position;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            // When the point is straight above or below, the yaw is undefined, so that frame is
            // skipped.
            if (flat.sqrMagnitude < 0.0001f) return;
            float targetYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Negated because a positive x rotation pitches the camera down in Unity.
            float targetPitch = Mathf.Atan2(-to.y, flat.magnitude) * Mathf.Rad2Deg;
            // Per-frame blend factor. With FocusRate 9 at 60 fps, t = 1 - e^(-0.15) ≈ 0.14.
            float t = 1f - Mathf.Exp(-FocusRate * Time.deltaTime);
            // Shortest-way angle blend (a raw Lerp can spin the long way round).
            float yaw = Mathf.LerpAngle(transform.eulerAngles.y, targetYaw, t);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(targetPitch, -lookPitchClamp, lookPitchClamp), t);
        }

        // Per-player grants (fly, speed, jump, freeze).
        private PlayerGrants grants;

        private float bikeTopSpeed;
        private float bikeSpeed;

        public bool IsRidingBike => bikeTopSpeed > 0f;
        public float BikeSpeed => bikeTopSpeed > 0f ? bikeSpeed : 0f;

        /// <summary>Top speed while riding a bike; 0 or less dismounts and stops the bike.</summary>
        public void SetBike(float topSpeed)
        {
            bikeTopSpeed = topSpeed;
            // Zeroing the speed makes a remount start from rest.
            if (topSpeed <= 0f) bikeSpeed = 0f;
        }

        // Dev/flight
        public bool IsFlying => flying;
        /// <summary>
        /// Turn fly mode on or off from code - the same toggle the F key runs, so the
        /// CharacterController and the velocity clear unwind correctly either way.
        /// </summary>
        public void SetFlying(bool value)
        {
            if (flying == value) return;
            flying = value;
            verticalVelocity = Vector3.zero;
            // While frozen, the controller stays disabled; unfreezing re-enables it regardless of
            // flight.
            if (controller != null && !frozen) controller.enabled = !value; // a body freeze still wins
            WeedGame.Player.HudNotice.Show(value ? "Fly mode ON  (WASD + Space/Ctrl, Shift = fast, F = land)" : "Fly mode off");
        }

        /// <summary>
        /// Checked every frame, so losing the grant lands the player on the next update.
        /// </summary>
        private bool MayFly => AdminAccess.IsOwnerMachine || (grants != null && grants.CanFly);

        private void HandleMove()
        {
            if (Keyboard.current == null || frozen) return;

            // Locks zero the input and stop jumping, but gravity and bike coasting still run.
            bool locked = movementLocks.Count > 0 || (grants != null && grants.Frozen);
            if (flying && !MayFly) SetFlying(false);
            // F toggles flight (not while on a bike).
            if (!locked && !UiFocus.IsOpen && bikeTopSpeed <= 0f && MayFly && Keyboard.current.fKey.wasPressedThisFrame)
            {
                SetFlying(!flying);
            }

            if (flying)
            {
                HandleFly(locked);
                return;
            }

            Vector2 input = Vector2.zero;
            if (!locked)
            {
                if (Keyboard.current.wKey.isPressed) input.y += 1f;
                if (Keyboard.current.sKey.isPressed) input.y -= 1f;
                if (Keyboard.current.aKey.isPressed) input.x -= 1f;
                if (Keyboard.current.dKey.isPressed) input.x += 1f;
                input = Vector2.ClampMagnitude(input, 1f);
            }

            bool sprint = !locked && Keyboard.current.leftShiftKey.isPressed;

            float grantSpeed = grants != null ? grants.SpeedScale : 1f;
            bool onBike = bikeTopSpeed > 0f;
            Vector3 planar;
            if (onBike)
            {
                // Bike: accelerate toward the scaled top speed, coast down when released, brake hard on S.
                float maxSpeed = bikeTopSpeed * speedMultiplier * speedBoost * grantSpeed;
                // Sprint adds 45%. For example, top speed 6 with all multipliers at 1 gives a
                // target of 8.7.
                float target = input.y > 0.1f ? maxSpeed * (sprint ? 1.45f : 1f) : 0f;
                // Rates in m/s²: 4.5 to speed up, 7 to slow to a lower target, 14 braking on S,
                // 1.4 coasting with no input.
                float rate = input.y > 0.1f ? (bikeSpeed < target ? 4.5f : 7f) : (input.y < -0.1f ? 14f : 1.4f);
                bikeSpeed = Mathf.MoveTowards(bikeSpeed, target, rate * Time.deltaTime);
                planar = transform.forward * bikeSpeed;
            }
            else
            {
                // Sprint only applies while workSpeed is at least 1, so a work slowdown can't be
                // sprinted through.
                planar = (transform.right * input.x + transform.forward * input.y) * walkSpeed * speedMultiplier * speedBoost * grantSpeed * workSpeed * ((sprint && workSpeed >= 1f) ? sprintMultiplier : 1f);
            }
            if (controller.isGrounded)
            {
                // A small constant downward push keeps the controller grounded on the next Move;
                // zero would let isGrounded flicker.
                verticalVelocity.y = -1f;
                if (!locked && !onBike && Keyboard.current.spaceKey.wasPressedThisFrame)
                {
                    float jumpScale = grants != null ? grants.JumpScale : 1f;
                    // v = sqrt(2gh). With h = 1.2 and g = 18, v = sqrt(43.2) ≈ 6.57 m/s.
                    verticalVelocity.y = Mathf.Sqrt(jumpHeight * jumpScale * -2f * gravity);
                    Audio.GameAudio.Play("step", 0.3f, 0.8f);
                }
            }
            else
            {
                verticalVelocity.y += gravity * Time.deltaTime;
            }

            Vector3 motion = planar + verticalVelocity;
            Vector3 preMove = transform.position;
            controller.Move(motion * Time.deltaTime);
            if (!onBike) { UpdateFootsteps(); return; }

            // Wall brake: if the bike moved much less than its speed (it hit something), drop the
            // speed to what was actually achieved instead of snapping back to full throttle.
            if (bikeSpeed > 1.5f)
            {
                Vector3 actual = transform.position - preMove; actual.y = 0f;
                // The Max guards against division by a zero deltaTime.
                float actualSpeed = actual.magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
                // For example, at speed 8, moving under 2.8 m/s counts as a hit. The 0.5 floor
                // keeps the bike from stalling at zero.
                if (actualSpeed < bikeSpeed * 0.35f) bikeSpeed = Mathf.Max(actualSpeed, 0.5f);
            }
        }

        private void HandleFly(bool locked)
        {
            Vector3 fly = Vector3.zero;
            if (!locked)
            {
                // Fly wherever the camera points, including straight down / up.
                Transform look = playerCamera != null ? playerCamera.transform : transform;
                if (Keyboard.current.wKey.isPressed) fly += look.forward;
                if (Keyboard.current.sKey.isPressed) fly -= look.forward;
                if (Keyboard.current.dKey.isPressed) fly += look.right;
                if (Keyboard.current.aKey.isPressed) fly -= look.right;
                if (Keyboard.current.spaceKey.isPressed) fly += Vector3.up;
                if (Keyboard.current.leftCtrlKey.isPressed) fly += Vector3.down;
                if (fly.sqrMagnitude > 1f) fly.Normalize();
            }

            float speed = flySpeed * (Keyboard.current.leftShiftKey.isPressed ? flyBoostMultiplier : 1f);
            // Writes the transform directly; the controller is disabled in flight, so there is no
            // collision or gravity.
            transform.position += fly * speed * Time.deltaTime;
        }

        private void UpdateFootsteps()
        {
            if (!controller.isGrounded) return;
            // Uses the achieved velocity, so walking into a wall produces no steps.
            Vector3 horizontal = controller.velocity;
            horizontal.y = 0f;
            float speed = horizontal.magnitude;
            if (speed < 0.5f) return;

            stepAccumulator += speed * Time.deltaTime;
            if (stepAccumulator >= strideLength)
            {
                // Subtracting rather than resetting carries leftover distance into the next
                // stride.
                stepAccumulator -= strideLength;
                Audio.GameAudio.Play("step", 0.28f, Random.Range(0.9f, 1.1f));
            }
        }
    }
}
