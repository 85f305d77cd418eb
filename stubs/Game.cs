// Stand-in for the game (GTFO's managed types), which can't be had here. Each type holds the
// members that the plugin calls; each method that a Harmony patch attaches to is a real,
// non-inlined method that does the plain game-side step the plugin reads back, and no more.
// Players, their owners, puzzles and music states are made by the host (the example or a test).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using ChainedPuzzles;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
using UnityEngine;

namespace Gear
{
    /// <summary>The plugin names this namespace in a using line and calls nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace AK
{
    /// <summary>Sound event ids: the 32-bit FNV-1 hash of the lower-case event name.</summary>
    public static class EVENTS
    {
        public static uint PLAY_CHARFDOWN01_1A => Id(nameof(PLAY_CHARFDOWN01_1A));
        public static uint PLAY_CHARGDOWN01_1A => Id(nameof(PLAY_CHARGDOWN01_1A));
        public static uint PLAY_CHARODOWN01_1A => Id(nameof(PLAY_CHARODOWN01_1A));
        public static uint PLAY_CHARTDOWN01_1A => Id(nameof(PLAY_CHARTDOWN01_1A));
        public static uint PLAY_DOWNEDNEEDINGHELP01 => Id(nameof(PLAY_DOWNEDNEEDINGHELP01));
        public static uint PLAY_FALLDAMAGEGRUNT01_1A => Id(nameof(PLAY_FALLDAMAGEGRUNT01_1A));
        public static uint PLAY_FALLDAMAGEGRUNT01_2B => Id(nameof(PLAY_FALLDAMAGEGRUNT01_2B));
        public static uint PLAY_FALLDAMAGEGRUNT01_3A => Id(nameof(PLAY_FALLDAMAGEGRUNT01_3A));
        public static uint PLAY_FALLDAMAGEGRUNT01_4B => Id(nameof(PLAY_FALLDAMAGEGRUNT01_4B));
        public static uint PLAY_FALLDAMAGEGRUNT01_5A => Id(nameof(PLAY_FALLDAMAGEGRUNT01_5A));
        public static uint PLAY_FALLDAMAGEGRUNT02_4B => Id(nameof(PLAY_FALLDAMAGEGRUNT02_4B));
        public static uint PLAY_FALLDAMAGEGRUNT02_5A => Id(nameof(PLAY_FALLDAMAGEGRUNT02_5A));
        public static uint PLAY_MANDOWNGENERIC01 => Id(nameof(PLAY_MANDOWNGENERIC01));

        private static uint Id(string name)
        {
            uint hash = 2166136261;
            foreach (var c in name.ToLowerInvariant())
            {
                hash = unchecked(hash * 16777619) ^ c;
            }
            return hash;
        }
    }
}

namespace SNetwork
{
    public class SNet_Player : Il2CppObjectBase
    {
        private readonly string _name;

        public SNet_Player(ulong lookup, string name)
        {
            Lookup = lookup;
            _name = name;
        }

        public ulong Lookup { get; }

        public string GetName() => _name;
    }

    /// <summary>A value packed as a fraction of a maximum: 0 is none, 65535 the whole maximum.</summary>
    public struct UFloat16
    {
        public ushort internalValue;

        public float Get(float max) => internalValue / 65535f * max;
    }
}

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public Agent(IntPtr pointer) : base(pointer)
        {
        }
    }

    /// <summary>Names an agent in a packet.</summary>
    public struct pAgent
    {
        private Agent _agent;

        public void Set(Agent agent) => _agent = agent;

        public bool TryGet(out Agent agent)
        {
            agent = _agent != null ? _agent : null;
            return agent != null;
        }
    }
}

namespace Player
{
    public enum PLOC_State
    {
        Stand = 0,
        Jump = 3,
        Fall = 4,
        ClimbLadder = 8,
    }

    public class PlayerAgent : Agent
    {
        public PlayerAgent(IntPtr pointer) : base(pointer)
        {
            Damage = new Dam_PlayerDamageBase(this);
            Locomotion = new PlayerLocomotion();
        }

        public bool m_alive = true;

        public Dam_PlayerDamageBase Damage { get; }
        public PlayerLocomotion Locomotion { get; }
        public SNet_Player Owner { get; set; }
        public bool IsLocallyOwned { get; set; }
        public int PlayerSlotIndex { get; set; }
    }

    public class PlayerLocomotion : Il2CppObjectBase
    {
        public bool DisableFallDamageTemporarily;
        public PLOC_State m_currentStateEnum;
        public PLOC_State m_lastStateEnum;
    }

    public static class PlayerManager
    {
        public static PlayerAgent GetLocalPlayerAgent()
        {
            var players = UnityEngine.Object.FindObjectsOfType<PlayerAgent>();
            for (var i = 0; i < players.Length; i++)
            {
                if (players[i].IsLocallyOwned) return players[i];
            }
            return null;
        }

        public static int GetLocalPlayerSlotIndex() => GetLocalPlayerAgent()?.PlayerSlotIndex ?? -1;
    }

    /// <summary>Names a player in a packet.</summary>
    public struct pPlayerAgent
    {
        private PlayerAgent _player;

        public void Set(PlayerAgent player) => _player = player;

        public bool TryGet(out PlayerAgent player)
        {
            player = _player != null ? _player : null;
            return player != null;
        }
    }

    public static class PlayerVoiceManager
    {
        public struct pSayLine
        {
            public uint eventID;
            public int playerID;
        }

        /// <summary>Every line the game has said, in order.</summary>
        public static readonly List<pSayLine> SaidLines = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSayLine(pSayLine data) => SaidLines.Add(data);
    }
}

namespace ChainedPuzzles
{
    public enum eChainedPuzzleStatus
    {
        Active,
        Solved,
    }

    public struct pChainedPuzzleState
    {
        public bool isSolved;
        public eChainedPuzzleStatus status;
    }

    public class ChainedPuzzleInstance : Il2CppObjectBase
    {
        private pChainedPuzzleState _state;

        public bool IsCheckpointScanner { get; set; }
        public bool IsSolved => _state.isSolved;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pChainedPuzzleState oldState, pChainedPuzzleState newState, bool isRecall) => _state = newState;
    }
}

namespace LevelGeneration
{
    public class LG_LevelExitGeo : iWardenObjectiveItem
    {
        public ChainedPuzzleInstance m_puzzle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateWinCondition()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeactivateWinCondition()
        {
        }
    }
}

namespace GameData
{
    public class MusicEventData : Il2CppObjectBase
    {
        public string eventName;
    }

    public class MusicStateDataBlock : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<MusicEventData> m_EventsOnEnter = new();
    }
}

public enum eGameStateName
{
    Lobby,
    InLevel,
    ExtractionSuccess,
    LevelCompleted,
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoChangeState(eGameStateName nextState) => CurrentStateName = nextState;
}

public class Interact_Revive : Il2CppObjectBase
{
    public struct pPlayerReviveState
    {
        public pPlayerAgent SourcePlayer;
        public bool State;
        public pPlayerAgent TargetPlayer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncReviverState(pPlayerReviveState state)
    {
    }
}

public class PLOC_Base : Il2CppObjectBase
{
    public PlayerAgent m_owner;
}

public class PLOC_Downed : PLOC_Base
{
    public Il2CppSystem.Collections.Generic.List<uint> m_downedDialogEvents = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enter() => CommonEnter();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncEnter() => CommonEnter();

    /// <summary>Says each of the downed dialog events for the owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CommonEnter()
    {
        for (var i = 0; i < m_downedDialogEvents.Count; i++)
        {
            PlayerVoiceManager.DoSayLine(new PlayerVoiceManager.pSayLine
            {
                eventID = m_downedDialogEvents[i],
                playerID = m_owner.PlayerSlotIndex,
            });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Exit()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerRevived()
    {
    }
}

public class PLOC_Fall : PLOC_Base
{
    public Vector3 m_startPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enter() => m_startPos = m_owner.transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncEnter()
    {
    }

    /// <summary>Charges the owner's fall damage for the height dropped since Enter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Exit()
    {
        var drop = m_startPos.y - m_owner.transform.position.y;
        if (drop > 0f) m_owner.Damage.FallDamage(drop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncExit()
    {
    }
}

public class PLOC_Jump : PLOC_Fall
{
}

public struct pMiniDamageData
{
    public UFloat16 damage;
}

public struct pSmallDamageData
{
    public UFloat16 damage;
    public pAgent source;
}

public struct pFullDamageData
{
    public UFloat16 damage;
    public pAgent source;
}

public struct pBulletDamageData
{
    public UFloat16 damage;
    public pAgent source;
}

public class Dam_SyncedDamageBase : Il2CppObjectBase
{
    public float HealthMax = 25f;

    /// <summary>
    /// This method and every other damage method in this stub are empty, so no health changes and
    /// no Receive method follows, while in the game these calls deal the damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallDamage(float dam)
    {
    }
}

public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public Dam_PlayerDamageBase(PlayerAgent owner) => Owner = owner;

    public PlayerAgent Owner { get; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBulletDamage(pBulletDamageData data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveMeleeDamage(pFullDamageData data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveFireDamage(pSmallDamageData data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePushDamage(pFullDamageData data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveFallDamage(pMiniDamageData data)
    {
    }
}

public class Dam_PlayerDamageLimb : Il2CppObjectBase
{
    private readonly Agent _owner;

    public Dam_PlayerDamageLimb(Agent owner) => _owner = owner;

    public Agent GetBaseAgent() => _owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeDamage(float dam, Agent sourceAgent)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushDamage(float dam, Agent sourceAgent)
    {
    }
}

/// <summary>An objective item that an exit can stand behind.</summary>
public class iWardenObjectiveItem : Il2CppObjectBase
{
}

public class ElevatorShaftLanding : iWardenObjectiveItem
{
    public ChainedPuzzleInstance m_puzzle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateWinCondition()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeactivateWinCondition()
    {
    }
}

public class WardenObjectiveManager : Il2CppObjectBase
{
    public static iWardenObjectiveItem m_customGeoExitWinConditionItem;
    public static iWardenObjectiveItem m_elevatorExitWinConditionItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateWinCondition()
    {
    }
}

/// <summary>Plays sound events by name; Events holds those posted since the last Stop.</summary>
public class CellSoundPlayer : Il2CppObjectBase
{
    public readonly List<string> Events = new();

    public uint Post(string eventName)
    {
        Events.Add(eventName);
        return (uint)Events.Count;
    }

    public void Stop() => Events.Clear();
}

public enum MUS_State
{
    Silence,
    Exploration,
    Combat,
}

public class MUS_Base : Il2CppObjectBase
{
    private readonly MusicMachine _machine;
    private readonly MUS_State _state;

    /// <summary>Registers this state with its machine.</summary>
    public MUS_Base(MusicMachine machine, MUS_State state)
    {
        _machine = machine;
        _state = state;
        machine.States[(int)state] = this;
    }

    public MusicStateDataBlock m_dataBlock = new();

    public string StateName => _state.ToString();

    /// <summary>Posts each event's name through the machine's sound player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PostEvents(Il2CppSystem.Collections.Generic.List<MusicEventData> events)
    {
        for (var i = 0; i < events.Count; i++) _machine.Sound.Post(events[i].eventName);
    }
}

public class MusicMachine : Il2CppObjectBase
{
    internal readonly Dictionary<int, MUS_Base> States = new();

    public CellSoundPlayer Sound = new();

    public MUS_State CurrentState { get; private set; }

    public MUS_Base GetState(int state) => States.TryGetValue(state, out var found) ? found : null;

    /// <summary>Enters the state and posts its on-enter events.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeState(MUS_State state)
    {
        CurrentState = state;
        var entered = GetState((int)state);
        entered?.PostEvents(entered.m_dataBlock.m_EventsOnEnter);
    }
}

public static class MusicManager
{
    public static MusicMachine Machine { get; set; }
}
