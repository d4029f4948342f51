// Stand-in for the game's own classes (global namespace and GameNetcodeStuff), which the plug-in
// patches and reads: enemies, the Ghost Girl, the player controller and the round. Plain game-side
// behaviour that does what each name says. Methods that a Harmony patch targets are kept from
// being inlined, so a patch takes effect wherever they are called.
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public enum CauseOfDeath { Unknown }

public interface IVisibleThreat { bool IsThreatDead(); }

public class GrabbableObject : NetworkBehaviour { }

public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public DissonanceComms voiceChatModule;
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        // Only these three fields are reset here; the game's revive resets much more of each
        // player's state.
        foreach (var player in allPlayerScripts) { player.isPlayerDead = false; player.isPlayerControlled = true; player.health = 100; }
    }
}

/// <summary>Plays an enemy's animation sounds on its source, as animation events call them.</summary>
public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioSource audioToPlay;
    public AudioClip audioClip, audioClip2, audioClip3;
    public AudioClip[] randomClips, randomClips2;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAudio1() => audioToPlay.PlayOneShot(audioClip);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAudio2() => audioToPlay.PlayOneShot(audioClip2);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAudio3() => audioToPlay.PlayOneShot(audioClip3);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAudioRandom() => audioToPlay.PlayOneShot(randomClips[Random.Next(randomClips.Length)]);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAudioRandom2() => audioToPlay.PlayOneShot(randomClips2[Random.Next(randomClips2.Length)]);
    static readonly System.Random Random = new System.Random();
}

public class EnemyAI : NetworkBehaviour
{
    public NavMeshAgent agent;
    public bool isEnemyDead, overrideSettingEnemyMeshes;
    public int currentBehaviourStateIndex;
    public AudioSource creatureVoice, creatureSFX;

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() => agent = GetComponent<NavMeshAgent>();
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnCollideWithPlayer(Collider other) { }

    /// <summary>Shows the enemy's renderers on layer 19, or hides them on layer 23.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false)
    {
        // overrideDoNotSet is ignored, so every renderer moves layer, whereas the game leaves
        // renderers tagged DoNotSet alone unless that argument is true.
        foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.gameObject.layer = enable ? 19 : 23;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudioOfCurrentState() { if (creatureVoice) creatureVoice.Play(); }

    /// <summary>
    /// cannotBeInShip and overrideInsideFactoryCheck are ignored here; in the game they make a
    /// player in the ship, or on the other side of the facility walls from the enemy, untargetable.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false) =>
        playerScript.isPlayerControlled && !playerScript.isPlayerDead;

    /// <summary>
    /// Any controlled, living player in the collider's parents counts here, whereas the game also
    /// requires that player to be the local one, so a touch only registers on the machine of the
    /// player touched.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var player = other.GetComponentInParent<PlayerControllerB>();
        return !isEnemyDead && !inKillAnimation && player && player.isPlayerControlled && !player.isPlayerDead ? player : null;
    }

    /// <summary>The nearest living player within range, inside the view cone or the proximity radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1) =>
        CheckLineOfSightForClosestPlayer(width, range, proximityAwareness);

    /// <summary>
    /// No walls block sight here; the game also casts a line against level geometry before it
    /// counts a player as seen.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        if (!StartOfRound.Instance) return null;
        Vector3 forward = transform.rotation * Vector3.forward;
        return StartOfRound.Instance.allPlayerScripts.Where(p => p && p.isPlayerControlled && !p.isPlayerDead).Select(p =>
        {
            Vector3 to = p.transform.position - transform.position;
            float distance = to.magnitude, cosine = distance > 0 ? (to.x * forward.x + to.y * forward.y + to.z * forward.z) / distance : 1;
            bool seen = distance < range && (distance < proximityAwareness || cosine >= System.Math.Cos(width * Mathf.Deg2Rad));
            return (player: p, distance, seen);
        }).Where(s => s.seen).OrderBy(s => s.distance).Select(s => s.player).FirstOrDefault();
    }
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
    public AudioSource heartbeatMusic;
    public AudioClip[] appearStaringSFX = new AudioClip[0];
    public AudioClip skipWalkSFX, breathingSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { base.Start(); EnableEnemyMesh(false); }

    /// <summary>While chasing, walks toward the haunted player at the agent's speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        if (currentBehaviourStateIndex != 1 || !hauntingPlayer || !agent) return;
        Vector3 to = hauntingPlayer.transform.position - transform.position;
        float step = agent.speed * Time.unscaledDeltaTime;
        transform.position = to.magnitude <= step ? hauntingPlayer.transform.position : transform.position + to * (step / to.magnitude);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHauntStarePosition(Vector3 newPosition)
    {
        transform.position = newPosition;
        EnableEnemyMesh(true);
        if (creatureVoice && appearStaringSFX.Length > 0) creatureVoice.PlayOneShot(appearStaringSFX[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginChasing() { currentBehaviourStateIndex = 1; EnableEnemyMesh(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopChasing() { currentBehaviourStateIndex = 0; EnableEnemyMesh(false); }

    /// <summary>Touching the haunted player kills them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other);
        if (player && player == hauntingPlayer) player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default, false);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IVisibleThreat
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerDead, isPlayerControlled = true, disableMoveInput, disableLookInput, disableInteract, isSprinting, isJumping;
        public int health = 100;
        public Vector2 moveInputVector;
        public Vector3 externalForces, externalForceAutoFade;
        public float fallValue, fallValueUncapped;
        public Transform thisPlayerBody, localArmsTransform, playerHudUIContainer, localVisor;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public QuickMenuManager quickMenuManager;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public GrabbableObject currentlyHeldObjectServer;
        /// <summary>The last input action that reached the player, by its handler's name.</summary>
        public string lastAction;

        /// <summary>
        /// Every argument is ignored and only the three fields change, whereas the game's
        /// KillPlayer uses them to spawn, launch and place the body, choose the death animation and
        /// record the cause.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true; isPlayerControlled = false; health = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IVisibleThreat.IsThreatDead() => isPlayerDead;

        /// <summary>Turns the body by the horizontal input and the camera by the vertical, in degrees.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Look_performed(InputAction.CallbackContext context)
        {
            if (disableLookInput || quickMenuManager.isMenuOpen) return;
            // Input is scaled by a fixed 0.035 with no sensitivity setting, and the camera's pitch
            // has no limit, whereas the game scales by the player's look sensitivity and clamps
            // how far the view tilts up or down.
            var look = context.ReadValue<Vector2>() * .035f;
            thisPlayerBody.rotation = thisPlayerBody.rotation * Quaternion.Euler(0, look.x, 0);
            gameplayCamera.transform.localRotation = gameplayCamera.transform.localRotation * Quaternion.Euler(-look.y, 0, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void Jump_performed(InputAction.CallbackContext context) { isJumping = true; lastAction = nameof(Jump_performed); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Crouch_performed(InputAction.CallbackContext context) => lastAction = nameof(Crouch_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Interact_performed(InputAction.CallbackContext context) => lastAction = nameof(Interact_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateItem_performed(InputAction.CallbackContext context) => lastAction = nameof(ActivateItem_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollMouse_performed(InputAction.CallbackContext context) => lastAction = nameof(ScrollMouse_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void UseUtilitySlot_performed(InputAction.CallbackContext context) => lastAction = nameof(UseUtilitySlot_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void InspectItem_performed(InputAction.CallbackContext context) => lastAction = nameof(InspectItem_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void QEItemInteract_performed(InputAction.CallbackContext context) => lastAction = nameof(QEItemInteract_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemSecondaryUse_performed(InputAction.CallbackContext context) => lastAction = nameof(ItemSecondaryUse_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemTertiaryUse_performed(InputAction.CallbackContext context) => lastAction = nameof(ItemTertiaryUse_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Discard_performed(InputAction.CallbackContext context) => lastAction = nameof(Discard_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Emote1_performed(InputAction.CallbackContext context) => lastAction = nameof(Emote1_performed);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Emote2_performed(InputAction.CallbackContext context) => lastAction = nameof(Emote2_performed);
    }
}
