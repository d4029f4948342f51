/*
 * Replaces the Ghost Girl's instant kill with a thirty-second frozen state that ends in death, and
 * keeps that state in step across clients. A transpiler sends the girl's KillPlayer call to
 * Capture, which runs Begin for the owning client. Begin saves input, position, camera and voice
 * settings, and Update and LateUpdate reapply the lock each frame until a scare at 29.55 seconds
 * and the kill at 30. Each client keeps an affected map of player ids with expiry times, filled by
 * Publish on the owner and by named messages relayed through the server. The other Harmony patches
 * read that map to block damage, early death, targeting, sight, contact and input for affected
 * players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BoiledOneMod
{
    public sealed class ComaManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object; the static
        /// patches and Has/Holds read it.
        /// </summary>
        internal static ComaManager Instance;
        /// <summary>
        /// Named message keys: clients send Request to the server, and the server sends State to
        /// every other client.
        /// </summary>
        const string Request = "aj.boiledone.coma.request.v1";
        const string State = "aj.boiledone.coma.state.v1";
        /// <summary>
        /// Accessor for the controller's private jump flag so LockBody can clear it.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerControllerB, bool> Jumping = AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
        /// <summary>
        /// Maps playerClientId to the unscaled time after which Update drops the entry; Apply sets
        /// it 35 seconds ahead, past the 30-second coma, so an entry whose end message never
        /// arrives still expires.
        /// </summary>
        readonly Dictionary<ulong, float> affected = new Dictionary<ulong, float>();
        NetworkManager network;
        /// <summary>
        /// Local player in a coma; non-null only between Begin and EndLocal.
        /// </summary>
        PlayerControllerB victim;
        DressGirlAI captor;
        float started;
        /// <summary>
        /// finishing is true only around the final KillPlayer so PreventEarlyDeath lets that call
        /// through; the old fields hold values EndLocal restores.
        /// </summary>
        bool finishing, scared, oldMove, oldLook, oldInteract, oldMute;
        DissonanceComms comms;
        /// <summary>
        /// Local position under anchorParent, captured in Begin.
        /// </summary>
        Vector3 anchor;
        Transform anchorParent;
        Quaternion bodyRotation, cameraRotation;
        Vector2 look;
        GameObject scare;
        WhiteComaScene whiteScene;
        float oldAgentSpeed;
        /// <summary>
        /// True for any player in affected, local or remote.
        /// </summary>
        internal static bool Has(PlayerControllerB p) { return p && Instance && Instance.affected.ContainsKey(p.playerClientId); }
        /// <summary>
        /// True only while a local coma runs with g as captor; HoldCaptor uses it to skip that
        /// girl's Update.
        /// </summary>
        internal static bool Holds(DressGirlAI g) { return Instance && Instance.victim && Instance.captor == g; }
        void Awake() { Instance = this; }
        void Update()
        {
            var manager = NetworkManager.Singleton;
            // A changed or stopped manager ends any coma, clears entries and drops handlers, so
            // the next branch can register with the new manager in the same frame.
            if (network != manager || (network && !network.IsListening)) { ResetAll(); Unregister(); }
            if (!network && manager && manager.IsListening && manager.CustomMessagingManager != null)
            {
                network = manager;
                network.CustomMessagingManager.RegisterNamedMessageHandler(Request, ReceiveRequest);
                network.CustomMessagingManager.RegisterNamedMessageHandler(State, ReceiveState);
            }
            // Keys are copied so entries can be removed inside the loop; missing, dead,
            // uncontrolled or expired players are dropped.
            foreach (var id in affected.Keys.ToArray())
            {
                var p = Player(id);
                if (!p || p.isPlayerDead || !p.isPlayerControlled || Time.unscaledTime > affected[id]) affected.Remove(id);
            }
            if (!victim) return;
            // Ends the coma early if the victim dies another way or the session stops.
            if (victim.isPlayerDead || !victim.isPlayerControlled || !network || !network.IsListening)
            {
                EndLocal();
                return;
            }
            LockBody();
            if (comms) comms.IsMuted = true;
            // Elapsed unscaled seconds since Begin, so changes to Time.timeScale do not stretch
            // the coma.
            float t = Time.unscaledTime - started;
            // Runs once, about 0.45 seconds before the kill; uses the white scene's model if there
            // is one, otherwise asks the captor's BoiledVisual for a scare object.
            if (!scared && t >= 29.55f)
            {
                scared = true;
                try
                {
                    if (whiteScene != null) scare = whiteScene.Model;
                    else if (captor) scare = captor.GetComponent<BoiledVisual>()?.CreateScare(victim.gameplayCamera);
                    var sound = Plugin.Instance.NextTrumpet();
                    if (sound && scare)
                    {
                        var source = scare.AddComponent<AudioSource>();
                        // A spatialBlend of 0 plays the sound as 2D, at equal volume wherever the
                        // listener is.
                        source.spatialBlend = 0;
                        source.volume = .8f;
                        source.PlayOneShot(sound);
                    }
                }
                catch (Exception e) { Plugin.Instance.Report("Jumpscare failed; coma timer will still finish: " + e.Message); }
            }
            if (t >= 30)
            {
                // The victim is held in p because EndLocal clears the field; finally runs EndLocal
                // even if KillPlayer throws.
                var p = victim;
                finishing = true;
                try { p.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, Vector3.zero, false); }
                finally { finishing = false; EndLocal(); }
                Plugin.Instance.Report("Boiled One pseudocoma finished: 30 seconds.");
            }
        }
        /// <summary>
        /// Returns null when there is no StartOfRound or no script has the id.
        /// </summary>
        static PlayerControllerB Player(ulong id) { return StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p && p.playerClientId == id) : null; }
        void ReceiveRequest(ulong sender, FastBufferReader reader)
        {
            // Server only; 9 bytes is an 8-byte ulong plus a 1-byte bool.
            if (!network || !network.IsServer || !reader.TryBeginRead(9)) return;
            reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out bool active);
            var p = Player(id);
            // Drops requests about a player the sender does not control, then applies the state
            // and relays it to the other clients.
            if (!p || p.actualClientId != sender) return;
            Apply(id, active); Broadcast(id, active);
        }
        void ReceiveState(ulong sender, FastBufferReader reader)
        {
            // Only messages from the server id are accepted.
            if (sender != NetworkManager.ServerClientId || !reader.TryBeginRead(9)) return;
            reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out bool active);
            Apply(id, active);
        }
        void Apply(ulong id, bool active) { if (active) affected[id] = Time.unscaledTime + 35; else affected.Remove(id); }
        void Send(string name, ulong recipient, ulong id, bool active)
        {
            // The 16-byte buffer covers the 9 bytes written.
            using var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe(id); writer.WriteValueSafe(active);
            network.CustomMessagingManager.SendNamedMessage(name, recipient, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        /// <summary>
        /// Skips the local client, which already ran Apply in Publish or ReceiveRequest.
        /// </summary>
        void Broadcast(ulong id, bool active) { foreach (var c in network.ConnectedClientsIds) if (c != network.LocalClientId) Send(State, c, id, active); }
        /// <summary>
        /// Applies locally first so the patches act even without a network; a server then
        /// broadcasts, while a client sends a request for the server to check and relay.
        /// </summary>
        void Publish(ulong id, bool active)
        {
            Apply(id, active);
            if (!network || !network.IsListening) return;
            if (network.IsServer) Broadcast(id, active); else Send(Request, NetworkManager.ServerClientId, id, active);
        }
        /// <summary>
        /// Only the owner of a living, not yet affected player starts a coma; settings are saved
        /// before LockBody overwrites them, and the captor's agent speed is zeroed until EndLocal
        /// restores it.
        /// </summary>
        internal void Begin(PlayerControllerB p, DressGirlAI girl)
        {
            if (!p || p.isPlayerDead || !p.IsOwner || Has(p)) return;
            victim = p;
            captor = girl;
            oldAgentSpeed = girl.agent ? girl.agent.speed : 0;
            if (girl.agent) girl.agent.speed = 0;
            started = Time.unscaledTime;
            scared = false;
            look = Vector2.zero;
            oldMove = p.disableMoveInput;
            oldLook = p.disableLookInput;
            oldInteract = p.disableInteract;
            anchorParent = p.transform.parent;
            anchor = p.transform.localPosition;
            bodyRotation = p.thisPlayerBody.rotation;
            cameraRotation = p.gameplayCamera.transform.localRotation;
            comms = StartOfRound.Instance ? StartOfRound.Instance.voiceChatModule : null;
            oldMute = comms && comms.IsMuted;
            if (comms) comms.IsMuted = true;
            Publish(p.playerClientId, true);
            LockBody();
            // The girl's visual is hidden; if the white scene throws while starting, it is
            // disposed and the coma goes on with the plain body lock.
            girl.GetComponent<BoiledVisual>()?.SetVisible(false);
            whiteScene = new WhiteComaScene();
            try { whiteScene.Begin(p, girl.GetComponent<BoiledVisual>()); }
            catch (Exception e) { whiteScene.Dispose(); whiteScene = null; Plugin.Instance.Report("White coma scene unavailable; retaining coma controls: " + e.Message); }
            Plugin.Instance.Report("Boiled One pseudocoma started for player " + p.playerClientId + ".");
        }
        /// <summary>
        /// Called from both Update and LateUpdate to undo movement applied between them; the
        /// position is recomputed through anchorParent so the player stays at the same spot
        /// relative to a parent that moves.
        /// </summary>
        void LockBody()
        {
            if (!victim) return;
            victim.disableMoveInput = true;
            victim.disableLookInput = true;
            victim.disableInteract = true;
            victim.moveInputVector = Vector2.zero;
            victim.externalForces = Vector3.zero;
            victim.externalForceAutoFade = Vector3.zero;
            victim.isSprinting = false;
            Jumping(victim) = false;
            victim.fallValue = 0; victim.fallValueUncapped = 0;
            victim.transform.position = anchorParent ? anchorParent.TransformPoint(anchor) : anchor;
            victim.thisPlayerBody.rotation = bodyRotation;
        }
        /// <summary>
        /// Look offset decays by exp(-3.5·dt): at 60 fps about 0.943 per frame, halving in about
        /// 0.2 seconds; y is negated because a positive x rotation pitches the camera down.
        /// </summary>
        void LateUpdate()
        {
            if (!victim) return;
            LockBody();
            look *= Mathf.Exp(-3.5f * Time.unscaledDeltaTime);
            victim.gameplayCamera.transform.localRotation = cameraRotation * Quaternion.Euler(-look.y, look.x, 0);
            whiteScene?.Tick(Time.unscaledTime - started);
        }
        /// <summary>
        /// Can run with no coma active, since each step checks its own field; body and camera are
        /// restored only for a living victim, and Publish(false) clears the entry on every client.
        /// </summary>
        void EndLocal()
        {
            if (whiteScene != null) { whiteScene.Dispose(); whiteScene = null; scare = null; }
            if (victim)
            {
                victim.disableMoveInput = oldMove;
                victim.disableLookInput = oldLook;
                victim.disableInteract = oldInteract;
                if (!victim.isPlayerDead)
                {
                    victim.thisPlayerBody.rotation = bodyRotation;
                    victim.gameplayCamera.transform.localRotation = cameraRotation;
                }
                Publish(victim.playerClientId, false);
            }
            // victim is cleared before the mute is restored because KeepVoiceMuted forces true
            // while victim is set.
            victim = null;
            if (comms) comms.IsMuted = oldMute;
            if (captor)
            {
                if (captor.agent) captor.agent.speed = oldAgentSpeed;
                captor.GetComponent<BoiledHauntAudio>()?.StopAudio();
            }
            if (scare) Destroy(scare);
            victim = null;
            captor = null;
            comms = null;
        }
        /// <summary>
        /// Also clears remote players' entries, unlike EndLocal.
        /// </summary>
        internal void ResetAll() { EndLocal(); affected.Clear(); }
        void Unregister()
        {
            if (network && network.CustomMessagingManager != null)
            {
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Request);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(State);
            }
            network = null;
        }
        /// <summary>
        /// Handlers are dropped so the messaging manager no longer calls a destroyed object.
        /// </summary>
        void OnDestroy() { ResetAll(); Unregister(); if (Instance == this) Instance = null; }

        /// <summary>
        /// Takes KillPlayer's arguments followed by the girl, matching the stack the transpiler
        /// leaves; without a manager the normal kill runs.
        /// </summary>
        internal static void Capture(PlayerControllerB p, Vector3 force, bool body, CauseOfDeath cause, int animation, Vector3 offset, bool drop, DressGirlAI girl)
        {
            if (Instance) Instance.Begin(p, girl);
            else p.KillPlayer(force, body, cause, animation, offset, drop);
        }

        [HarmonyPatch(typeof(DressGirlAI), "OnCollideWithPlayer")]
        static class CapturePatch
        {
            /// <summary>
            /// Before each KillPlayer call it pushes ldarg.0 (the DressGirlAI) and moves the call's
            /// labels onto it so branches still land before the pushed argument, then makes the
            /// instance call a static call to Capture; any count other than one throws so the patch
            /// fails visibly.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var kill = AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer));
                int replaced = 0;
                foreach (var instruction in instructions)
                {
                    if (instruction.Calls(kill))
                    {
                        var girl = new CodeInstruction(OpCodes.Ldarg_0);
                        girl.labels.AddRange(instruction.labels);
                        instruction.labels.Clear();
                        yield return girl;
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ComaManager), nameof(ComaManager.Capture));
                        replaced++;
                    }
                    yield return instruction;
                }
                if (replaced != 1) throw new InvalidOperationException("Expected one Ghost Girl kill call, found " + replaced);
            }
        }
        [HarmonyPatch(typeof(DressGirlAI), "Update")]
        static class HoldCaptor
        {
            /// <summary>
            /// Skipping the girl's Update freezes her for the whole coma.
            /// </summary>
            static bool Prefix(DressGirlAI __instance) { return !Holds(__instance); }
        }
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        static class PreventEarlyDeath
        { static bool Prefix(PlayerControllerB __instance) { return !Has(__instance) || (Instance && Instance.finishing); } }
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        static class PreventDamage
        { static bool Prefix(PlayerControllerB __instance) { return !Has(__instance); } }
        [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
        static class Untargetable
        { static bool Prefix(PlayerControllerB __0, ref bool __result) { if (!Has(__0)) return true; __result = false; return false; } }
        [HarmonyPatch(typeof(PlayerControllerB), "IVisibleThreat.IsThreatDead")]
        static class IgnoreThreat
        { static void Postfix(PlayerControllerB __instance, ref bool __result) { if (Has(__instance)) __result = true; } }
        [HarmonyPatch(typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions")]
        static class IgnoreCollision
        { static void Postfix(ref PlayerControllerB __result) { if (Has(__result)) __result = null; } }
        [HarmonyPatch]
        static class BlockEnemyContact
        {
            /// <summary>
            /// Scans every loaded assembly for EnemyAI types that declare
            /// OnCollideWithPlayer(Collider); for partly loadable assemblies the types that did
            /// load are used, and failures are counted in skipped.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                var methods = new HashSet<MethodBase>();
                int skipped = 0;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    catch (Exception) { skipped++; continue; }
                    foreach (var type in types)
                    {
                        if (type == null) continue;
                        try
                        {
                            if (!typeof(EnemyAI).IsAssignableFrom(type)) continue;
                            var method = type.GetMethod("OnCollideWithPlayer", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(Collider) }, null);
                            if (method != null && !method.IsAbstract && !method.ContainsGenericParameters) methods.Add(method);
                        }
                        catch (Exception) { skipped++; }
                    }
                }
                Plugin.Instance.Report("Coma contact protection: " + methods.Count + " methods; skipped " + skipped + " unloadable types/assemblies.");
                return methods;
            }
            /// <summary>
            /// Null colliders pass; contact is skipped when the collider belongs to an affected
            /// player.
            /// </summary>
            static bool Prefix(Collider __0) { return !__0 || !Has(__0.GetComponentInParent<PlayerControllerB>()); }
        }
        [HarmonyPatch]
        static class FilterSight
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Both results are nulled for affected players, so enemies do not see them.
                yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForPlayer));
                yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForClosestPlayer));
            }
            static void Postfix(ref PlayerControllerB __result) { if (Has(__result)) __result = null; }
        }

        [HarmonyPatch]
        static class BlockActions
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Input handlers skipped while the player is affected.
                string[] actions = { "Jump_performed", "Crouch_performed", "Interact_performed", "ActivateItem_performed",
                    "ScrollMouse_performed", "UseUtilitySlot_performed", "InspectItem_performed", "QEItemInteract_performed",
                    "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "Discard_performed", "Emote1_performed",
                    "Emote2_performed" };
                return actions.Select(n => AccessTools.Method(typeof(PlayerControllerB), n));
            }
            static bool Prefix(PlayerControllerB __instance) { return !Has(__instance); }
        }
        [HarmonyPatch(typeof(PlayerControllerB), "Look_performed")]
        static class ComaLook
        {
            /// <summary>
            /// Applies only to the local victim; an open menu consumes the input. Deltas are scaled
            /// by 0.035 and clamped to ±7 yaw and ±5 pitch degrees, so a 100-pixel move adds 3.5
            /// degrees.
            /// </summary>
            static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext __0)
            {
                if (!Has(__instance) || !Instance || Instance.victim != __instance) return true;
                if (__instance.quickMenuManager.isMenuOpen) return false;
                var look = __0.ReadValue<Vector2>() * .035f;
                Instance.look.x = Mathf.Clamp(Instance.look.x + look.x, -7, 7);
                Instance.look.y = Mathf.Clamp(Instance.look.y + look.y, -5, 5);
                return false;
            }
        }
        [HarmonyPatch(typeof(DissonanceComms), "set_IsMuted")]
        static class KeepVoiceMuted
        { static void Prefix(ref bool __0) { if (Instance && Instance.victim) __0 = true; } }
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
        static class ResetOnRound
        { static void Prefix() { if (Instance) Instance.ResetAll(); } }
    }
}
