// Stand-in for the game's own classes that the plug-in reads and patches (global namespace). The
// game's physics, afflictions and input are not stood in: the host sets CharacterData and calls the
// game's methods as the game would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Voice.Unity;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static Character? localCharacter;
    public static readonly List<Character> AllCharacters = new();

    public CharacterData data = new();
    public CharacterRefs refs = new();
    public bool IsLocal { get; set; }
    public bool IsGhost { get; set; }

    private void Awake() => AllCharacters.Add(this);
    private void OnDestroy() => AllCharacters.Remove(this);
    private void Update() => HandleLife();

    /// <summary>The game's afflictions update; the host drives the values it would change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleLife() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnPassOutDone()
    {
        data.passedOut = data.fullyPassedOut = false;
        data.fullyConscious = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveCharacter()
    {
        data.dead = data.passedOut = false;
        data.fullyConscious = true;
    }
}

public sealed class CharacterRefs
{
    public CharacterAfflictions afflictions = new();
}

public sealed class CharacterAfflictions
{
    public bool shouldPassOut;
}

public sealed class CharacterData
{
    public float passOutValue, sinceGrabFriend, outOfStaminaFor, sinceGrounded, currentStamina, extraStamina;
    public Vector3 avarageVelocity, avarageLastFrameVelocity;
    public bool isClimbing, isClimbingAnything, isGrounded, isCarried, fullyConscious, shouldPetrify, isScoutmaster,
        dead, passedOut, fullyPassedOut, isBlocked;
}

public class CharacterGrabbing : MonoBehaviour
{
    private Character character = null!;

    private void Awake() => character = GetComponent<Character>()!;

    /// <summary>Looks for a character to help up, as the game does while its player reaches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reach()
    {
        foreach (var other in Character.AllCharacters)
            if (other != character) TargetCanBeHelped(other, character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TargetCanBeHelped(Character target, Character helper) => target.data.isClimbing;
}

public class CharacterMovement : MonoBehaviour
{
    private Character character = null!;

    private void Awake() => character = GetComponent<Character>()!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Land()
    {
        character.data.isGrounded = true;
        character.data.sinceGrounded = 0f;
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public bool Initialized { get; set; }
    public bool transmitting;
    /// <summary>The host's part: whether the player holds the push-to-talk key.</summary>
    public bool pushToTalkHeld;
    private bool m_allowedToCommunicate = true;
    private CharacterData m_characterData = null!;

    private void Awake() => m_characterData = GetComponent<Character>()!.data;
    private void Update() => PushToTalk();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushToTalk()
    {
        transmitting = pushToTalkHeld;
        GetComponent<Recorder>()!.TransmitEnabled = transmitting && m_allowedToCommunicate;
    }
}
