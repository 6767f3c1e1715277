/*
 * Runs the mortar grinding minigame for the local player and draws the mortar's bud slot over the
 * inventory. A primary press passed in through HandleControls starts a session, and then Update
 * moves a pestle cursor around a ring each frame from raw mouse motion. That motion adds progress
 * and is scored in short windows into a quality ratio. When progress reaches the target,
 * CompleteGrinding turns the loaded bud into ground output according to quality, and may also
 * return a seed. Progress and quality are stored as strings in the mortar item's custom data, so a
 * session that is paused, cancelled or interrupted resumes later. Cursor lock, walk mode and the
 * shared mouse-look block are captured at the start and restored on every exit path.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace ValheimHerbSmoking
{
    /// <summary>
    /// A higher execution order makes this component's Update run after scripts with lower order
    /// values, so the cursor lock it sets each frame is applied late.
    /// </summary>
    [DefaultExecutionOrder(16000)]
    internal sealed class MortarController : MonoBehaviour
    {
        /// <summary>
        /// Progress target for accumulated; CompleteGrinding runs once accumulated reaches it, and
        /// the on-screen percentage is accumulated divided by this value.
        /// </summary>
        private const float RequiredRadians = 40.212387f;
        private Player player;
        /// <summary>
        /// The mortar item in the player's hands; it owns the custom-data keys that hold the loaded
        /// bud and the saved attempt state.
        /// </summary>
        private ItemDrop.ItemData mortar;
        private bool grinding;
        /// <summary>
        /// Primary button state from the previous HandleControls call, so that a session starts
        /// only on a press and not while the button is held.
        /// </summary>
        private bool primaryHeld;
        private bool forcedWalk;
        /// <summary>
        /// Walk setting recorded by ForceWalk before it first forces walking; RestoreWalk puts it
        /// back.
        /// </summary>
        private bool originalWalk;
        /// <summary>
        /// Progress added up from MortarRegistry.GrindingProgress; saved to and loaded from the
        /// mortar, and compared with RequiredRadians.
        /// </summary>
        private float accumulated;
        /// <summary>
        /// Quality ratio is qualityPoints / qualityPossible (see CurrentQuality); both grow per
        /// scored window and both persist with the progress.
        /// </summary>
        private float qualityPoints;
        private float qualityPossible;
        /// <summary>
        /// Time with no usable movement; once it passes 0.18 s the current scoring window and the
        /// rhythm baseline are discarded.
        /// </summary>
        private float idleTime;
        private float stateSaveTimer;
        /// <summary>
        /// Accumulators for the current scoring window, weighted by distance moved and cleared
        /// after each ScoreMotionWindow call.
        /// </summary>
        private float sampleTime;
        private float sampleDistance;
        private float sampleAngularTravel;
        private float sampleCircularity;
        private float sampleContinuity;
        /// <summary>
        /// Speed of the last scored window, used to penalise sudden changes of pace; 0 means there
        /// is no baseline yet.
        /// </summary>
        private float previousWindowSpeed;
        /// <summary>
        /// Pestle position relative to the ring centre in ring-texture pixel units, in GUI
        /// orientation with y pointing down, and never farther than 106 from the centre.
        /// </summary>
        private Vector2 grindCursor;
        private Vector2 previousMovement;
        /// <summary>
        /// False for the first grinding frame after a start or cancel, so the jump to the start
        /// position is not counted as movement.
        /// </summary>
        private bool hasPreviousCursor;
        /// <summary>
        /// Set while the cursor state before grinding is being held in previousCursorLock and
        /// previousCursorRequested.
        /// </summary>
        private bool cursorCaptured;
        private bool previousCursorRequested;
        private CursorLockMode previousCursorLock;
        private Texture2D ringTexture;
        private Texture2D pixelTexture;
        private Texture2D pestleCursorTexture;
        private AudioSource grindingAudio;
        /// <summary>
        /// Last time real grinding motion was seen; the loop stops once 0.1 s passes without
        /// motion.
        /// </summary>
        private float lastGrindingInputTime = float.NegativeInfinity;
        private string cachedIconName;
        private Sprite cachedIcon;
        private GUIStyle titleStyle;
        private GUIStyle centeredStyle;
        private GUIStyle qualityStyle;
        private GUIStyle hintStyle;

        internal bool HasOverlay => grinding;
        internal bool IsGrinding => grinding;
        /// <summary>
        /// Pestle position scaled by the ring radius, so each component stays within -1..1.
        /// </summary>
        internal Vector2 PoseCursor => grindCursor / 106f;

        private void Awake() => player = GetComponent<Player>();

        internal void ReleaseButtons() => primaryHeld = false;

        /// <summary>
        /// Records the player's own walk setting only the first time, so repeated calls while
        /// forced do not save the forced value as the original.
        /// </summary>
        internal void ForceWalk()
        {
            if (!forcedWalk)
            {
                originalWalk = player.GetWalk();
                forcedWalk = true;
            }
            player.SetWalk(true);
        }

        private void RestoreWalk()
        {
            if (!forcedWalk)
                return;
            player.SetWalk(originalWalk);
            forcedWalk = false;
        }

        /// <summary>
        /// Stores the equipped mortar and starts grinding on the frame the primary button goes from
        /// released to pressed; holding the button does nothing more.
        /// </summary>
        internal void HandleControls(ItemDrop.ItemData equipped, bool primary)
        {
            mortar = equipped;

            if (primary && !primaryHeld && !grinding)
                BeginGrinding();

            primaryHeld = primary;
        }

        /// <summary>
        /// Per-frame driver for the local player only. Outside a session it follows whichever hand
        /// holds a mortar; during a session it closes on invalid state, keeps the cursor locked,
        /// handles cancel input and advances grinding.
        /// </summary>
        private void Update()
        {
            if (player != Player.m_localPlayer)
                return;

            ItemDrop.ItemData equipped = MortarRegistry.IsMortar(player.RightItem) ? player.RightItem :
                (MortarRegistry.IsMortar(player.LeftItem) ? player.LeftItem : null);
            if (!grinding)
                mortar = equipped;

            // Opening the inventory during a session pauses it, with the saved progress kept.
            if (grinding && InventoryGui.IsVisible())
                CancelGrinding("Grinding cancelled.");

            if (HasOverlay)
            {
                // The session ends without a message if the mortar is gone from the inventory or
                // neither hand holds a mortar any more.
                bool dead = mortar == null || !player.GetInventory().ContainsItem(mortar) ||
                    (!MortarRegistry.IsMortar(player.RightItem) && !MortarRegistry.IsMortar(player.LeftItem));
                if (dead)
                {
                    CloseAll();
                    return;
                }

                if (grinding)
                {
                    // Re-applied every frame, so other code that unlocks or shows the cursor
                    // cannot take it back during grinding.
                    ZCursor.LockState = CursorLockMode.Locked;
                    ZCursor.Hide();
                }

                // Escape and right mouse both go through CancelGrinding, which saves progress
                // before ending the session.
                if (Input.GetKeyDown(KeyCode.Escape))
                    CancelGrinding("Grinding cancelled.");
                else if (Input.GetMouseButtonDown(1))
                    CancelGrinding("Grinding cancelled.");
            }

            if (grinding)
                UpdateGrinding();
        }

        /// <summary>
        /// Starts a session only when the inventory is closed and the mortar holds a bud.
        /// CaptureCursor must run before the cursor is locked in Update, so that the earlier state
        /// is what gets recorded.
        /// </summary>
        private void BeginGrinding()
        {
            if (InventoryGui.IsVisible())
                return;
            if (mortar == null || MortarRegistry.Contents(mortar) == null)
            {
                player.Message(MessageHud.MessageType.Center, "The mortar is empty. Open your inventory to add a bud.");
                return;
            }
            CaptureCursor();
            grinding = true;
            MortarRegistry.BlocksMouseLook = true;
            LoadAttemptState();
            // A fresh attempt starts at 650 of 650 quality points, so it begins at 100% and that
            // head start damps the early windows. For example, one 100-unit window of zero quality
            // then gives 650 / (650 + 160) ≈ 80%.
            if (accumulated <= 0.01f && qualityPossible <= 0.01f)
                qualityPoints = qualityPossible = 650f;
            // Window state is never saved, so every session, resumed or new, starts its scoring
            // window from zero.
            idleTime = stateSaveTimer = sampleTime = sampleDistance = sampleAngularTravel = sampleCircularity = sampleContinuity = previousWindowSpeed = 0f;
            previousMovement = Vector2.zero;
            // Starts the pestle on the ring at the top of the circle, since negative y is up in
            // GUI coordinates.
            grindCursor = new Vector2(0f, -106f);
            hasPreviousCursor = false;
            StopGrindingAudio();
        }

        /// <summary>
        /// Adds the looping 2D audio source to this object on first use and reuses it afterwards.
        /// </summary>
        private void EnsureGrindingAudio()
        {
            if (grindingAudio != null)
                return;
            grindingAudio = gameObject.AddComponent<AudioSource>();
            grindingAudio.name = "Mortar grinding audio";
            grindingAudio.playOnAwake = false;
            grindingAudio.loop = true;
            grindingAudio.spatialBlend = 0f;
            grindingAudio.volume = 0.55f;
            grindingAudio.clip = PipeVfx.EmbeddedWav("mortar_grinding.wav", "Mortar grinding loop");
        }

        private void StopGrindingAudio()
        {
            if (grindingAudio != null && grindingAudio.isPlaying)
                grindingAudio.Stop();
            // Resetting the time makes the silence check in UpdateGrinding treat the loop as
            // inactive until new motion arrives.
            lastGrindingInputTime = float.NegativeInfinity;
        }

        /// <summary>
        /// Turns raw mouse deltas into pestle movement, progress and windowed quality samples, and
        /// also handles the audio, periodic saving and completion.
        /// </summary>
        private void UpdateGrinding()
        {
            // Mouse Y is negated to match GUI coordinates. With the ×11 gain, a raw X delta of 0.5
            // moves the pestle 5.5 units.
            Vector2 mouse = new Vector2(Input.GetAxisRaw("Mouse X"), -Input.GetAxisRaw("Mouse Y")) * 11f;
            // Holds the pestle inside radius 106. From (0,-106), adding (5.5,0) gives a point
            // outside the circle that is pulled back to about (5.49,-105.86), so movement along
            // the rim stays on the rim.
            Vector2 next = Vector2.ClampMagnitude(grindCursor + mouse, 106f);
            Vector2 movement = next - grindCursor;
            grindCursor = next;

            if (hasPreviousCursor)
            {
                // Progress is added on every frame that has a previous cursor, whether or not the
                // motion counts for scoring.
                accumulated += MortarRegistry.GrindingProgress(grindCursor, movement);
                float distance = movement.magnitude;
                // Unscaled time keeps the scoring independent of game time scale, and the 1 ms
                // floor keeps sampleTime from gaining zero.
                float elapsed = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
                sampleTime += elapsed;

                // Only moves longer than 0.05 and at most 80 units count as grinding; anything
                // else is treated as idle time.
                if (distance > 0.05f && distance <= 80f)
                {
                    EnsureGrindingAudio();
                    lastGrindingInputTime = Time.unscaledTime;
                    if (!grindingAudio.isPlaying)
                        grindingAudio.Play();
                    idleTime = 0f;
                    float circular = Mathf.Abs(MortarRegistry.MovementCircularity(grindCursor, movement));
                    // When there is no previous movement, direction consistency defaults to 0.75.
                    // Otherwise the cosine between moves is mapped from -0.15..0.96 onto 0..1, so
                    // a turn of 90° (cosine 0) scores about 0.14.
                    float continuity = previousMovement.sqrMagnitude <= 0.01f ? 0.75f :
                        Mathf.InverseLerp(-0.15f, 0.96f, Vector2.Dot(previousMovement.normalized, movement.normalized));

                    sampleDistance += distance;
                    // Tangential distance divided by radius approximates the angle swept; the
                    // radius floor of 30 stops moves near the centre from inflating speed.
                    sampleAngularTravel += circular * distance / Mathf.Max(grindCursor.magnitude, 30f);
                    sampleCircularity += circular * distance;
                    sampleContinuity += continuity * distance;
                    previousMovement = movement;

                    // A window is scored once it covers at least 0.12 s of time that includes
                    // motion.
                    if (sampleTime >= 0.12f)
                        ScoreMotionWindow();
                }
                else
                {
                    idleTime += elapsed;
                    if (idleTime > 0.18f)
                    {
                        previousMovement = Vector2.zero;
                        previousWindowSpeed = 0f;
                        // After 0.18 s of idling, direction, rhythm and the partial window all
                        // start over, so pausing is neither rewarded nor punished.
                        sampleTime = sampleDistance = sampleAngularTravel = sampleCircularity = sampleContinuity = 0f;
                    }
                }
            }
            // Stops the loop once 0.1 s has passed without grinding motion.
            if (grindingAudio != null && grindingAudio.isPlaying && Time.unscaledTime - lastGrindingInputTime > 0.1f)
                grindingAudio.Stop();
            hasPreviousCursor = true;
            stateSaveTimer += Time.unscaledDeltaTime;
            // Saves to the mortar every half second, so an interrupted session loses at most about
            // 0.5 s of work.
            if (stateSaveTimer >= 0.5f)
            {
                SaveAttemptState();
                stateSaveTimer = 0f;
            }

            if (accumulated >= RequiredRadians)
                CompleteGrinding();
        }

        /// <summary>
        /// Scores one window from 0 to 1 and adds its weight to the quality totals. Speed, rhythm,
        /// path roundness and direction are multiplied together, so any one of them at zero ruins
        /// the window.
        /// </summary>
        private void ScoreMotionWindow()
        {
            if (sampleDistance <= 0.05f || sampleTime <= 0.01f)
                return;

            float speed = sampleAngularTravel / sampleTime;
            // Angular speed up to 5.5 is perfect, and the score falls to zero at 10. For example,
            // a speed of 8 scores 1 - (8 - 5.5) / 4.5 ≈ 0.44.
            float speedScore = speed <= 5.5f ? 1f :
                1f - Mathf.InverseLerp(5.5f, 10f, speed);
            // Change in speed relative to the previous window, with the divisor floored at 1.
            // Going from 6 to 8 gives a jump of 2/6 ≈ 0.33 and a rhythm score of 1 - (0.33 - 0.25)
            // / 0.55 ≈ 0.85.
            float speedJump = previousWindowSpeed <= 0.01f ? 0f :
                Mathf.Abs(speed - previousWindowSpeed) / Mathf.Max(previousWindowSpeed, 1f);
            float rhythmScore = previousWindowSpeed <= 0.01f || speedJump <= 0.25f ? 1f :
                1f - Mathf.InverseLerp(0.25f, 0.8f, speedJump);

            // Averages weighted by distance. A circularity of 0.6 gives a path score of (0.6 -
            // 0.25) / 0.45 ≈ 0.78, and a continuity of 0.8 or more gives a full direction score.
            float circularity = sampleCircularity / sampleDistance;
            float continuity = sampleContinuity / sampleDistance;
            float pathScore = Mathf.InverseLerp(0.25f, 0.7f, circularity);
            float directionScore = Mathf.InverseLerp(0.35f, 0.8f, continuity);

            float windowQuality = Mathf.Clamp01(speedScore) * pathScore * directionScore * Mathf.Clamp01(rhythmScore);
            qualityPoints += windowQuality * sampleDistance;
            // Poor windows add up to 1.6× their distance to the possible points, while perfect
            // windows add 1×. A 100-unit window with quality 0.5 adds 50 points and 130 possible.
            qualityPossible += sampleDistance * Mathf.Lerp(1.6f, 1f, windowQuality);
            previousWindowSpeed = speed;
            sampleTime = sampleDistance = sampleAngularTravel = sampleCircularity = sampleContinuity = 0f;
        }

        /// <summary>
        /// Finishes a session once progress reaches the target. Output count depends on quality,
        /// output is added only if it fits, and only then is the bud removed and the saved state
        /// cleared.
        /// </summary>
        private void CompleteGrinding()
        {
            if (mortar == null)
            {
                CloseAll();
                return;
            }
            string raw = MortarRegistry.Contents(mortar);
            string ground = raw == null ? null : MortarRegistry.RawToGround(raw);
            GameObject groundPrefab = ground == null ? null : ObjectDB.instance?.GetItemPrefab(ground);
            if (raw == null || groundPrefab == null)
            {
                CloseAll();
                return;
            }

            float quality = CurrentQuality;
            // Above 90% quality gives two items, 50% up to 90% gives one, and below 50% gives
            // none, though the bud is still used up.
            int output = quality > 0.9f ? 2 :
                (quality >= 0.5f ? 1 : 0);
            if (output > 0 && !player.GetInventory().CanAddItem(groundPrefab, output))
            {
                // Setting progress just below the target keeps the session going with quality
                // intact, so completion is tried again as soon as more grinding crosses the
                // target.
                accumulated = 39.40814f;
                player.Message(MessageHud.MessageType.Center, "Make room in your inventory to finish grinding.");
                return;
            }
            if (output > 0 && !player.GetInventory().AddItem(groundPrefab, output))
                return;

            string recoveredSeed = MortarRegistry.RawToSeed(raw);
            float chance = MortarRegistry.SeedChance(quality,
                Plugin.Settings.GrindingSeedQuality.Value,
                Plugin.Settings.GrindingSeedChance.Value);
            // The seed roll uses the quality at completion and the configured settings; the seed
            // is rolled before the saved state is cleared, because clearing also zeroes the
            // quality fields.
            bool rolledSeed = recoveredSeed != null && chance > 0f && Random.value <= chance;

            // Removing the bud and clearing progress only after the output is added means a failed
            // add leaves the bud and its progress in the mortar.
            mortar.m_customData.Remove(MortarRegistry.SlotKey);
            ClearAttemptState();
            bool gotSeed = false;
            if (rolledSeed)
            {
                GameObject seedPrefab = ObjectDB.instance?.GetItemPrefab(recoveredSeed);
                gotSeed = seedPrefab != null && player.GetInventory().AddItem(seedPrefab, 1);
            }
            // Raised by hand because custom-data changes alone do not go through the inventory's
            // add or remove calls.
            player.GetInventory().m_onChanged?.Invoke();
            string result = output == 0
                ? $"The {MortarRegistry.DisplayName(raw)} was ruined — quality {quality * 100f:0}%"
                : $"Ground {MortarRegistry.DisplayName(raw)} x{output} — quality {quality * 100f:0}%";
            if (gotSeed)
                result += "\nCareful grinding recovered a seed!";
            else if (rolledSeed)
                result += "\nNo room for the recovered seed.";
            player.Message(MessageHud.MessageType.Center, result);
            grinding = false;
            StopGrindingAudio();
            MortarRegistry.BlocksMouseLook = false;
            RestoreWalk();
            RestoreCursor();
        }

        /// <summary>
        /// Pauses the session. State is saved before the sampling fields are reset, and the
        /// "paused" message replaces the given one whenever any progress exists.
        /// </summary>
        private void CancelGrinding(string message)
        {
            SaveAttemptState();
            grinding = false;
            StopGrindingAudio();
            MortarRegistry.BlocksMouseLook = false;
            idleTime = sampleTime = sampleDistance = sampleAngularTravel = sampleCircularity = sampleContinuity = previousWindowSpeed = 0f;
            previousMovement = Vector2.zero;
            hasPreviousCursor = false;
            player.Message(MessageHud.MessageType.Center, accumulated > 0.01f
                ? "Grinding paused. Progress and quality were preserved."
                : message);
            RestoreWalk();
            RestoreCursor();
        }

        /// <summary>
        /// Closes any session without a message and drops the mortar reference; progress is saved
        /// first only if a session was active.
        /// </summary>
        private void CloseAll()
        {
            if (grinding)
                SaveAttemptState();
            grinding = false;
            StopGrindingAudio();
            MortarRegistry.BlocksMouseLook = false;
            mortar = null;
            RestoreWalk();
            RestoreCursor();
        }

        /// <summary>
        /// Reads a saved float with the invariant culture; a missing key or an unparsable value
        /// gives 0.
        /// </summary>
        private static float ReadFloat(ItemDrop.ItemData item, string key)
        {
            return item.m_customData.TryGetValue(key, out string value) &&
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                ? result : 0f;
        }

        private void LoadAttemptState()
        {
            if (mortar == null)
                return;
            accumulated = ReadFloat(mortar, MortarRegistry.ProgressKey);
            qualityPoints = ReadFloat(mortar, MortarRegistry.QualityPointsKey);
            qualityPossible = ReadFloat(mortar, MortarRegistry.QualityPossibleKey);
        }

        /// <summary>
        /// Writes nothing until progress is above 0.01, so merely opening and closing a session
        /// leaves no keys behind. The "R" format round-trips floats exactly.
        /// </summary>
        private void SaveAttemptState()
        {
            if (mortar == null || accumulated <= 0.01f)
                return;
            mortar.m_customData[MortarRegistry.ProgressKey] = accumulated.ToString("R", CultureInfo.InvariantCulture);
            mortar.m_customData[MortarRegistry.QualityPointsKey] = qualityPoints.ToString("R", CultureInfo.InvariantCulture);
            mortar.m_customData[MortarRegistry.QualityPossibleKey] = qualityPossible.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes the saved keys and zeroes the in-memory totals, so the next BeginGrinding seeds
        /// a new attempt at 650/650.
        /// </summary>
        private void ClearAttemptState()
        {
            if (mortar == null)
                return;
            mortar.m_customData.Remove(MortarRegistry.ProgressKey);
            mortar.m_customData.Remove(MortarRegistry.QualityPointsKey);
            mortar.m_customData.Remove(MortarRegistry.QualityPossibleKey);
            accumulated = qualityPoints = qualityPossible = 0f;
        }

        /// <summary>
        /// Records the cursor state only once per session and only for the local player; the guard
        /// keeps the locked state set during grinding from being saved as the original.
        /// </summary>
        private void CaptureCursor()
        {
            if (cursorCaptured || player != Player.m_localPlayer)
                return;
            previousCursorLock = ZCursor.LockState;
            previousCursorRequested = ZCursor.IsRequested;
            cursorCaptured = true;
        }

        private void RestoreCursor()
        {
            if (!cursorCaptured || player != Player.m_localPlayer)
                return;
            ZCursor.LockState = previousCursorLock;
            if (previousCursorRequested)
                ZCursor.Show();
            else
                ZCursor.Hide();
            cursorCaptured = false;
        }

        /// <summary>
        /// Builds the UI textures once and the GUI styles once. The font lookup runs on every call
        /// and assigns a font only when one is found.
        /// </summary>
        private void EnsureGui()
        {
            if (pixelTexture == null)
            {
                pixelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Mortar UI pixel" };
                pixelTexture.SetPixel(0, 0, Color.white);
                pixelTexture.Apply();
            }
            if (ringTexture == null)
            {
                const int size = 256;
                ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Mortar grinding ring", filterMode = FilterMode.Bilinear };
                Color[] ringColors = new Color[size * size];
                // 127.5 is the middle of a 256-pixel texture, so distances are measured from the
                // true centre between the pixels.
                float center = size * 0.5f - 0.5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float distance = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                        // Dark translucent inside radius 90.5, blending to the light rim colour by
                        // 93.5, then fading to transparent between 110.5 and 113.5. The pestle
                        // radius of 106 lies in that light band.
                        float ringBand = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                            90.5f, 93.5f, distance));
                        float outside = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                            110.5f, 113.5f, distance));
                        Color color = Color.Lerp(new Color(0.08f, 0.07f, 0.055f, 0.58f),
                            new Color(0.82f, 0.7f, 0.45f, 0.9f), ringBand);
                        color.a *= outside;
                        ringColors[y * size + x] = color;
                    }
                }
                ringTexture.SetPixels(ringColors);
                ringTexture.Apply();
            }
            if (pestleCursorTexture == null)
            {
                const int size = 72;
                pestleCursorTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Mortar pestle cursor", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                Color[] colors = new Color[size * size];
                float center = size * 0.5f - 0.5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 offset = new Vector2(x - center, y - center);
                        // Distance is normalised by the 36-pixel radius, so pixels past 1.0 are
                        // transparent and the edge fades out from 0.84.
                        float distance = offset.magnitude / 36f;
                        if (distance > 1f)
                        {
                            colors[y * size + x] = Color.clear;
                            continue;
                        }
                        // Brightest near the offset (-12,-12) from the centre and darkening over
                        // 48 pixels, which lightens one side of the disc.
                        float shading = Mathf.Clamp01(1f - Vector2.Distance(offset, new Vector2(-12f, -12f)) / 48f);
                        float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                            0.84f, 1f, distance));
                        Color color = Color.Lerp(new Color(0.48f, 0.27f, 0.1f, 1f), new Color(1f, 0.73f, 0.28f, 1f),
                            0.28f + shading * 0.48f);
                        color.a = edge;
                        colors[y * size + x] = color;
                    }
                }
                pestleCursorTexture.SetPixels(colors);
                pestleCursorTexture.Apply();
            }

            Font valheimFont = Hud.instance?.GetComponentsInChildren<Text>(true)
                .Select(text => text.font).FirstOrDefault(font => font != null);
            Font[] allFonts = Resources.FindObjectsOfTypeAll<Font>();
            // Prefers the exact bold face name, then any name containing both "AveriaSerif" and
            // "Bold", then the first font found on the HUD's text components.
            Font boldFont = allFonts.FirstOrDefault(font => font != null &&
                string.Equals(font.name, "AveriaSerifLibre-Bold", System.StringComparison.OrdinalIgnoreCase)) ??
                allFonts.FirstOrDefault(font => font != null &&
                    font.name.IndexOf("AveriaSerif", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    font.name.IndexOf("Bold", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? valheimFont;
            Font regularFont = allFonts.FirstOrDefault(font => font != null &&
                string.Equals(font.name, "AveriaSerifLibre-Regular", System.StringComparison.OrdinalIgnoreCase)) ??
                allFonts.FirstOrDefault(font => font != null &&
                    font.name.IndexOf("AveriaSerif", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? valheimFont;
            if (titleStyle == null)
                titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.94f, 0.88f, 0.72f) } };
            if (centeredStyle == null)
                centeredStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow, normal = { textColor = new Color(0.94f, 0.88f, 0.72f) } };
            if (qualityStyle == null)
                qualityStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, normal = { textColor = new Color(0.92f, 0.9f, 0.82f) } };
            if (hintStyle == null)
                hintStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 17, wordWrap = true, normal = { textColor = new Color(0.92f, 0.9f, 0.82f) } };
            if (boldFont != null)
                titleStyle.font = boldFont;
            if (valheimFont != null)
                centeredStyle.font = valheimFont;
            if (regularFont != null)
                qualityStyle.font = hintStyle.font = regularFont;
        }

        /// <summary>
        /// Draws only for the local player. The slot window appears while the inventory is open
        /// with a mortar set and no session running; the grinding ring appears only during a
        /// session.
        /// </summary>
        private void OnGUI()
        {
            if (player != Player.m_localPlayer)
                return;
            bool tooltip = !grinding && mortar != null && MortarRegistry.IsMortar(mortar) &&
                InventoryGui.IsVisible();
            if (!HasOverlay && !tooltip)
                return;

            EnsureGui();
            // A lower GUI depth draws above other OnGUI content.
            GUI.depth = -1000;
            if (tooltip)
                DrawSlotWindow();
            if (grinding)
                DrawGrinding();
        }

        /// <summary>
        /// Places the 54-pixel slot centred over the food icons, 12 pixels above their top edge, in
        /// GUI coordinates. It falls back to a fixed spot when there are no icons or none are
        /// alive.
        /// </summary>
        private Rect SlotRect
        {
            get
            {
                Image[] icons = Hud.instance?.m_foodIcons;
                if (icons == null || icons.Length == 0)
                    return new Rect(Screen.width * 0.058f - 27f,
                        Mathf.Max(120f, Screen.height - 264f),
                        54f, 54f);
                float left = float.PositiveInfinity, right = float.NegativeInfinity, top = float.NegativeInfinity;
                Vector3[] corners = new Vector3[4];
                foreach (Image icon in icons)
                {
                    if (!icon)
                        continue;
                    RectTransform rect = icon.rectTransform;
                    Canvas canvas = rect.GetComponentInParent<Canvas>();
                    // Overlay canvases map with a null camera; other render modes need the canvas
                    // camera to get correct screen points.
                    Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    rect.GetWorldCorners(corners);
                    for (int i = 0; i < corners.Length; i++)
                    {
                        Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                        left = Mathf.Min(left, screen.x);
                        right = Mathf.Max(right, screen.x);
                        top = Mathf.Max(top, screen.y);
                    }
                }
                if (float.IsInfinity(left) || float.IsInfinity(right) || float.IsInfinity(top))
                    return new Rect(Screen.width * 0.058f - 27f,
                        Mathf.Max(120f, Screen.height - 264f),
                        54f, 54f);
                float x = (left + right - 54f) * 0.5f;
                // Screen y grows upward and GUI y downward, so Screen.height - top is the icons'
                // top edge in GUI space. The 38-pixel floor keeps the panel title, drawn 36 pixels
                // above the slot, on screen.
                float y = Mathf.Max(38f, Screen.height - top - 54f - 12f);
                return new Rect(x, y, 54f, 54f);
            }
        }

        internal bool MouseOverSlot()
        {
            // Flips the mouse y so it uses the same top-down coordinates as SlotRect.
            Vector2 point = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return SlotRect.Contains(point);
        }

        /// <summary>
        /// Loads one unit of the named bud into an empty mortar while the inventory is open. It
        /// takes the first inventory stack with that prefab name and clears any stale attempt
        /// state.
        /// </summary>
        internal bool AcceptDraggedBud(string prefabName)
        {
            if (!InventoryGui.IsVisible() || mortar == null || MortarRegistry.Contents(mortar) != null ||
                MortarRegistry.RawToGround(prefabName) == null)
                return false;
            ItemDrop.ItemData source = player.GetInventory().GetAllItems().Find(candidate => candidate.m_dropPrefab?.name == prefabName);
            if (source == null || !player.GetInventory().RemoveOneItem(source))
                return false;
            mortar.m_customData[MortarRegistry.SlotKey] = prefabName;
            ClearAttemptState();
            player.GetInventory().m_onChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Re-resolves the mortar from the player's hands before loading the given item, so it
        /// works even when no HandleControls or Update call has set it yet.
        /// </summary>
        internal bool TryLoadInventoryBud(ItemDrop.ItemData item)
        {
            mortar = MortarRegistry.IsMortar(player.RightItem) ? player.RightItem :
                (MortarRegistry.IsMortar(player.LeftItem) ? player.LeftItem : null);
            string prefabName = item.m_dropPrefab?.name;
            if (!InventoryGui.IsVisible() || mortar == null || MortarRegistry.Contents(mortar) != null ||
                prefabName == null || MortarRegistry.RawToGround(prefabName) == null)
                return false;
            if (!player.GetInventory().ContainsItem(item) || !player.GetInventory().RemoveOneItem(item))
                return false;
            mortar.m_customData[MortarRegistry.SlotKey] = prefabName;
            ClearAttemptState();
            player.GetInventory().m_onChanged?.Invoke();
            player.Message(MessageHud.MessageType.Center, MortarRegistry.DisplayName(prefabName) + " loaded into the mortar.");
            return true;
        }

        /// <summary>
        /// Draws a dark panel, a light border and a dark slot as stacked solid fills, then the
        /// bud's icon. A left click on a filled slot returns the bud to the inventory.
        /// </summary>
        private void DrawSlotWindow()
        {
            if (mortar == null)
                return;
            Rect rect = SlotRect;
            Rect panel = new Rect(rect.x - 8, rect.y - 36, rect.width + 16, rect.height + 41);
            GUI.color = new Color(0.08f, 0.075f, 0.065f, 0.94f);
            GUI.DrawTexture(panel, pixelTexture);
            GUI.color = new Color(0.7f, 0.58f, 0.38f, 1f);
            GUI.DrawTexture(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), pixelTexture);
            GUI.color = new Color(0.12f, 0.12f, 0.12f, 0.98f);
            GUI.DrawTexture(rect, pixelTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(panel.x, panel.y + 2, panel.width, 30), "MORTAR", centeredStyle);

            string bud = MortarRegistry.Contents(mortar);
            if (bud != null)
            {
                // The icon is looked up only when the loaded bud changes.
                if (cachedIconName != bud)
                {
                    cachedIconName = bud;
                    cachedIcon = ObjectDB.instance?.GetItemPrefab(bud)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                }
                Sprite sprite = cachedIcon;
                if (sprite != null)
                {
                    Rect uv = sprite.textureRect;
                    // Converts the sprite's pixel rectangle inside its atlas texture into
                    // normalised texture coordinates, so only that sprite's region is drawn.
                    Rect texCoords = new Rect(uv.x / sprite.texture.width, uv.y / sprite.texture.height,
                        uv.width / sprite.texture.width, uv.height / sprite.texture.height);
                    GUI.DrawTextureWithTexCoords(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10),
                        sprite.texture, texCoords, true);
                }
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && rect.Contains(Event.current.mousePosition))
                {
                    RemoveBud(bud);
                    // Marks the click as used so other GUI code in this frame does not handle it
                    // as well.
                    Event.current.Use();
                }
            }
            else
            {
                cachedIconName = null;
                cachedIcon = null;
                GUI.Label(rect, "+", titleStyle);
            }
        }

        /// <summary>
        /// Returns an unground bud to the inventory. Any saved progress blocks this, so a partly
        /// ground bud can only be finished.
        /// </summary>
        private void RemoveBud(string prefabName)
        {
            if (mortar == null)
                return;
            if (ReadFloat(mortar, MortarRegistry.ProgressKey) > 0.01f)
            {
                player.Message(MessageHud.MessageType.Center, "This bud has already been ground. Finish it before removing it.");
                return;
            }

            GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            if (prefab == null || !player.GetInventory().CanAddItem(prefab, 1))
            {
                player.Message(MessageHud.MessageType.Center, "Make room in your inventory first.");
                return;
            }
            if (player.GetInventory().AddItem(prefab, 1))
            {
                mortar.m_customData.Remove(MortarRegistry.SlotKey);
                ClearAttemptState();
                player.GetInventory().m_onChanged?.Invoke();
            }
        }

        /// <summary>
        /// Scales the ring with screen height within 256..330 pixels. A 1080-pixel screen gives
        /// 237.6, clamped to 256, so one ring-texture pixel maps to one screen pixel.
        /// </summary>
        private void DrawGrinding()
        {
            float inner = Mathf.Clamp(Screen.height * 0.22f,
                256f, 330f);
            float y = Screen.height * 0.39f;
            Rect rect = new Rect(Screen.width * 0.5f - inner * 0.5f, y - inner * 0.5f, inner, inner);
            GUI.DrawTexture(rect, ringTexture, ScaleMode.StretchToFill, true);

            Vector2 center = rect.center;
            float scale = rect.width / 256f;
            float cursorSize = 108f;
            GUI.color = Color.white;
            // grindCursor is in ring-texture units, so multiplying by scale keeps the 108-pixel
            // pestle on the drawn band at any ring size.
            GUI.DrawTexture(new Rect(center.x + grindCursor.x * scale - cursorSize * 0.5f,
                    center.y + grindCursor.y * scale - cursorSize * 0.5f,
                    cursorSize, cursorSize), pestleCursorTexture, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
            DrawHudLabel(new Rect(center.x - 145, center.y - 39, 290, 38),
                $"Grinding {Mathf.Clamp01(accumulated / RequiredRadians) * 100f:0}%", titleStyle);
            float q = CurrentQuality;
            // These label thresholds set the colour and word only; the output count in
            // CompleteGrinding uses its own comparisons.
            string label = q >= 0.9f ? "Excellent" :
                (q >= 0.5f ? "Good" : "Ruined");
            qualityStyle.normal.textColor = q >= 0.9f
                ? new Color(0.72f, 0.86f, 0.6f) : (q >= 0.5f
                    ? new Color(0.94f, 0.82f, 0.55f) : new Color(0.88f, 0.52f, 0.45f));
            DrawHudLabel(new Rect(center.x - 135, center.y + 5, 270, 26), $"Quality {q * 100f:0}%  •  {label}", qualityStyle);
            DrawHudLabel(new Rect(center.x - 240, rect.yMax + 15, 480, 58),
                "Move slowly and steadily around the circle\nRight click to cancel", hintStyle);
        }

        /// <summary>
        /// Draws eight black copies offset by one pixel to outline the text, then the text in its
        /// own colour. The style's colour is restored, since the style object is shared.
        /// </summary>
        private static void DrawHudLabel(Rect rect, string text, GUIStyle style)
        {
            Color fill = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.95f);
            GUI.Label(new Rect(rect.x - 1, rect.y, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x + 1, rect.y, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x, rect.y - 1, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x, rect.y + 1, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x - 1, rect.y - 1, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x + 1, rect.y - 1, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x - 1, rect.y + 1, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, style);
            style.normal.textColor = fill;
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// With nothing possible yet the quality is 100%, which also avoids dividing by zero.
        /// </summary>
        private float CurrentQuality => qualityPossible <= 0.01f
            ? 1f : Mathf.Clamp01(qualityPoints / qualityPossible);

        /// <summary>
        /// Makes sure a disabled component leaves no audio playing, no locked cursor, no forced
        /// walk and no mouse-look block behind.
        /// </summary>
        private void OnDisable()
        {
            StopGrindingAudio();
            if (HasOverlay || cursorCaptured)
                CloseAll();
        }
    }
}
