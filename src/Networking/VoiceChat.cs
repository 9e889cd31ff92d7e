/*
 * Captures the local player's microphone while V is held and cuts it into 50 ms chunks.
 * Near-silent chunks are dropped and the rest are mu-law encoded to one byte per sample. The
 * server rate-limits each sender and forwards the bytes unreliably to other players within 30
 * units. Each receiving client decodes them into a queue on the speaker's player object, and a
 * streaming 3D AudioSource drains that queue through a read callback once a short prime is
 * buffered. Remote copies mark their avatar as speaking for a short time after each packet.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using WeedGame.Avatar;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Networking
{
    // Proximity voice chat. Hold V to talk; your mic is sent (as mu-law-
    // companded bytes) to the other clients, who play it as a positional
    // voice that fades with distance. The avatar is flagged as speaking
    // while voice from that player is arriving.
    public class VoiceChat : NetworkBehaviour
    {
        private const int SampleRate = 16000;

        // Samples per network packet (50 ms of audio).
        private const int ChunkSamples = 800;

        /// <summary>
        /// Also used as the relay distance limit, the speaker's maximum rolloff distance and the
        /// per-second refill rate of the relay budget.
        /// </summary>
        private const float MaxRange = 30f;

        // mu-law companding strength.
        private const float Mu = 255f;

        // Chunks quieter than this RMS are treated as silence and not sent.
        private const float SilenceRms = 0.004f;

        // Audio buffered before the speaker starts playing (~150 ms) - enough to
        // absorb network jitter without being noticeable lag.
        private const int PrimeSamples = 2400;

        // Never let the queue grow past this (~600 ms) - stale audio would play
        // back as lag, so old samples are dropped instead.
        private const int MaxQueued = 9600;

        private AudioClip micClip;
        /// <summary>
        /// Read cursor into the mic's ring-buffer clip; pending holds samples already read but not
        /// yet making up a full chunk.
        /// </summary>
        private int lastMicPosition;
        private readonly List<float> pending = new List<float>();
        private bool transmitting;
        private Text indicator;

        // Per-player relay budget (anti-flood).
        private float relayBudget = 10f;
        /// <summary>
        /// relayBudget refills by the time since lastRelayTime at 30 tokens per second, capped at
        /// 10, and each relayed packet spends one, so a 0.1 s gap adds 3.
        /// </summary>
        private float lastRelayTime;

        // --- playback side ---
        private AudioSource speaker;
        private readonly Queue<float> playQueue = new Queue<float>();
        private readonly object queueLock = new object();
        private bool primed;
        /// <summary>
        /// Starts well in the past so a remote avatar isn't shown speaking before any voice
        /// arrives.
        /// </summary>
        private float lastVoiceTime = -10f;
        private PlayerAvatar avatar;
        private bool wasSpeaking;

        private void Awake()
        {
            avatar = GetComponent<PlayerAvatar>();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();

            indicator = UiFactory.MakeLabel(UiFactory.Overlay.transform, "Mic on - talking", 26,
                TextAnchor.MiddleCenter, new Color(0.55f, 1f, 0.55f));
            UiFactory.Place(indicator.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 60f), new Vector2(500f, 40f));
            indicator.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            indicator.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Ends the default mic only if this copy was capturing.
            if (transmitting) Microphone.End(null);
            if (indicator != null) Destroy(indicator.gameObject);
        }

        private void Update()
        {
            // Remote copies of a player never capture; they only show incoming voice on the
            // avatar.
            if (isLocalPlayer)
            {
                HandlePushToTalk();
            }
            else
            {
                UpdateSpeakingState();
            }
        }

        // ---------------- transmit ----------------

        private void HandlePushToTalk()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;

            // Opening any UI while V is held counts as letting go, which stops the mic.
            bool holding = kb.vKey.isPressed && !UiFocus.IsOpen;

            if (holding && !transmitting)
            {
                StartMic();
            }
            else if (!holding && transmitting)
            {
                StopMic();
            }

            if (transmitting)
            {
                CaptureAndSend();
            }
        }

        private void StartMic()
        {
            if (Microphone.devices.Length == 0)
            {
                HudNotice.Show("No microphone found for voice chat.");
                return;
            }

            // A looping 2-second clip at 16 kHz is a 32000-sample ring buffer; null selects the
            // default device.
            micClip = Microphone.Start(null, true, 2, SampleRate);
            lastMicPosition = 0;
            pending.Clear();
            transmitting = true;
            if (indicator != null) indicator.gameObject.SetActive(true);
        }

        private void StopMic()
        {
            transmitting = false;
            Microphone.End(null);
            micClip = null;
            pending.Clear();
            if (indicator != null) indicator.gameObject.SetActive(false);
        }

        private void CaptureAndSend()
        {
            if (micClip == null) return;

            int position = Microphone.GetPosition(null);
            // A negative or unchanged position leaves nothing new to read.
            if (position < 0 || position == lastMicPosition) return;

            int clipSamples = micClip.samples;
            if (position > lastMicPosition)
            {
                float[] chunk = new float[position - lastMicPosition];
                micClip.GetData(chunk, lastMicPosition);
                pending.AddRange(chunk);
            }
            else // wrapped around the ring buffer
            {
                // After a wrap, the tail from the cursor to the clip's end is read first, then the
                // head up to the position. With 32000 samples, cursor 31800 and position 400, that
                // is 200 plus 400 samples.
                float[] tail = new float[clipSamples - lastMicPosition];
                micClip.GetData(tail, lastMicPosition);
                pending.AddRange(tail);
                if (position > 0)
                {
                    float[] head = new float[position];
                    micClip.GetData(head, 0);
                    pending.AddRange(head);
                }
            }

            lastMicPosition = position;

            // Whole 800-sample chunks are sent oldest first; any remainder waits for the next
            // frame.
            while (pending.Count >= ChunkSamples)
            {
                SendChunk(pending.GetRange(0, ChunkSamples));
                pending.RemoveRange(0, ChunkSamples);
            }
        }

        private void SendChunk(List<float> samples)
        {
            // Skip chunks that are just room silence.
            float sum = 0f;
            for (int i = 0; i < samples.Count; i++) sum += samples[i] * samples[i];
            // Root mean square of the chunk; below 0.004 the chunk is not sent.
            if (Mathf.Sqrt(sum / samples.Count) < SilenceRms) return;

            byte[] encoded = new byte[samples.Count];
            // The mu-law log curve maps a clamped sample to -1..1 and then to 0..255, giving quiet
            // sounds more resolution; 1 becomes 255 and -1 becomes 0.
            float logDen = 1f / Mathf.Log(1f + Mu);
            for (int i = 0; i < samples.Count; i++)
            {
                float s = Mathf.Clamp(samples[i], -1f, 1f);
                float companded = Mathf.Sign(s) * Mathf.Log(1f + Mu * Mathf.Abs(s)) * logDen;
                encoded[i] = (byte)Mathf.RoundToInt((companded * 0.5f + 0.5f) * Mu);
            }

            CmdVoice(encoded);
        }

        // ---------------- relay / receive ----------------

        [Command(channel = Channels.Unreliable)]
        private void CmdVoice(byte[] data)
        {
            // A normal chunk is 800 bytes; empty packets and ones over 1600 bytes are dropped.
            if (data == null || data.Length == 0 || data.Length > 1600) return;

            // Rate-limit so a modified client can't flood everyone with audio.
            relayBudget = Mathf.Min(10f, relayBudget + (Time.time - lastRelayTime) * MaxRange);
            lastRelayTime = Time.time;
            if (relayBudget < 1f) return;
            relayBudget -= 1f;

            foreach (var conn in NetworkServer.connections.Values)
            {
                // Skips the sender, connections without a spawned player, and players farther than
                // 30 units, compared by squared distance.
                if (conn == connectionToClient) continue;
                if (conn.identity == null) continue;
                if ((conn.identity.transform.position - transform.position).sqrMagnitude > MaxRange * MaxRange) continue;

                TargetVoice(conn, data);
            }
        }

        [TargetRpc(channel = Channels.Unreliable)]
        private void TargetVoice(NetworkConnectionToClient target, byte[] data)
        {
            EnsureSpeaker();
            // The lock is shared with OnPcmRead, which drains the same queue; after enqueueing,
            // the oldest samples beyond 9600 are dropped.
            lock (queueLock)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // The inverse of the encoding: byte 255 gives 1, then (256^1 - 1) / 255 gives
                    // the sample 1.
                    float companded = data[i] / Mu * 2f - 1f;
                    float decoded = Mathf.Sign(companded) * (Mathf.Pow(1f + Mu, Mathf.Abs(companded)) - 1f) / Mu;
                    playQueue.Enqueue(decoded);
                }

                while (playQueue.Count > MaxQueued) playQueue.Dequeue();
            }

            // Read by UpdateSpeakingState on this client's copy of the talking player.
            lastVoiceTime = Time.time;
        }

        private void EnsureSpeaker()
        {
            // Created on the first packet received, as a child 1.6 units above the player so the
            // voice is positional.
            if (speaker != null) return;

            var mouth = new GameObject("VoiceSpeaker");
            mouth.transform.SetParent(transform, false);
            mouth.transform.localPosition = new Vector3(0f, 1.6f, 0f);

            speaker = mouth.AddComponent<AudioSource>();
            speaker.spatialBlend = 1f;
            speaker.rolloffMode = AudioRolloffMode.Linear;
            speaker.minDistance = 2f;
            speaker.maxDistance = MaxRange;
            speaker.loop = true;

            // A streaming 2-second clip whose samples come from OnPcmRead; looping keeps the
            // callback asking for data.
            speaker.clip = AudioClip.Create("Voice_" + netId, SampleRate * 2, 1, SampleRate, true, OnPcmRead);
            speaker.Play();
        }

        private void OnPcmRead(float[] data)
        {
            lock (queueLock)
            {
                // Playback starts only once 2400 samples (150 ms) are queued.
                if (!primed && playQueue.Count >= PrimeSamples) primed = true;

                for (int i = 0; i < data.Length; i++)
                {
                    if (primed && playQueue.Count > 0)
                    {
                        data[i] = playQueue.Dequeue();
                    }
                    else
                    {
                        // An empty queue fills the rest of this buffer with silence.
                        data[i] = 0f;
                        primed = false; // wait to re-buffer before playing again
                    }
                }
            }
        }

        private void UpdateSpeakingState()
        {
            // Speaking lasts 0.35 s after the last packet, and the avatar is told only when that
            // state changes.
            bool speaking = Time.time - lastVoiceTime < 0.35f;
            if (speaking == wasSpeaking) return;

            wasSpeaking = speaking;
            if (avatar != null) avatar.SetSpeaking(speaking);
        }
    }
}
