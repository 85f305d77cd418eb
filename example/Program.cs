// The start: plays the loader's, the engine's and the game's part around the plugin, through the
// stand-ins in stubs/, and lets the plugin's own log lines show what each event did.
// Usage: dotnet run --project example -- [game folder]
using System;
using System.IO;
using AK;
using BepInEx;
using ChainedPuzzles;
using GameData;
using Player;
using SelroTra.ReviveVoice;
using SNetwork;
using UnityEngine;

// The loader's part: the plugin and config folders under the game folder, then Plugin.Load.
var game = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
new Plugin().Load();

// The engine's part: 50 frames to a second of game time.
void Frames(double seconds)
{
    for (var frame = 0; frame < (int)Math.Round(seconds * 50); frame++) PlayerLoop.RunFrame(0.02f);
}

void Step(string what) => Console.WriteLine("== " + what);

PlayerAgent Join(string name, ulong lookup, int slot, bool local)
{
    var player = new GameObject(name).AddComponent<PlayerAgent>();
    player.Owner = new SNet_Player(lookup, name);
    player.PlayerSlotIndex = slot;
    player.IsLocallyOwned = local;
    return player;
}

// The game's part.
Step("a level with the local player and one teammate");
GameStateManager.DoChangeState(eGameStateName.InLevel);
var me = Join("Local", 76561190000000001UL, 0, local: true);
var mate = Join("Teammate", 76561190000000002UL, 1, local: false);
var music = new MusicMachine();
MusicManager.Machine = music;
new MUS_Base(music, MUS_State.Exploration).m_dataBlock.m_EventsOnEnter.Add(new MusicEventData { eventName = "play_level_music" });
music.ChangeState(MUS_State.Exploration);
Frames(0.5);

Step("the teammate goes down");
var downed = new PLOC_Downed { m_owner = mate };
downed.m_downedDialogEvents.Add(EVENTS.PLAY_DOWNEDNEEDINGHELP01);
mate.m_alive = false;
downed.Enter();
PlayerVoiceManager.DoSayLine(new PlayerVoiceManager.pSayLine { eventID = EVENTS.PLAY_DOWNEDNEEDINGHELP01, playerID = mate.PlayerSlotIndex });
Frames(1.2);

Step("the local player begins a rescue, breaks it off, takes it up again and completes it");
var revive = new Interact_Revive();
void Reviving(bool active)
{
    var state = new Interact_Revive.pPlayerReviveState { State = active };
    state.TargetPlayer.Set(mate);
    state.SourcePlayer.Set(me);
    revive.SyncReviverState(state);
}
Reviving(true);
Frames(0.3);
Reviving(false);
Frames(0.2);
Reviving(true);
Frames(0.5);
mate.m_alive = true;
Reviving(false);
downed.OnPlayerRevived();
downed.Exit();
Frames(1.2);

Step("the teammate's bullet hits the local player");
me.Damage.BulletDamage(2f, mate);
Frames(1.2);

Step("the local player falls, takes fall damage and lands");
me.transform.position = new Vector3 { y = 8f };
me.Locomotion.m_lastStateEnum = PLOC_State.Stand;
me.Locomotion.m_currentStateEnum = PLOC_State.Fall;
var fall = new PLOC_Fall { m_owner = me };
fall.Enter();
Frames(0.8);
me.transform.position = new Vector3 { y = 0f };
me.Locomotion.m_lastStateEnum = PLOC_State.Fall;
me.Locomotion.m_currentStateEnum = PLOC_State.Stand;
fall.Exit();
PlayerVoiceManager.DoSayLine(new PlayerVoiceManager.pSayLine { eventID = EVENTS.PLAY_FALLDAMAGEGRUNT01_1A, playerID = me.PlayerSlotIndex });
Frames(1.2);

Step("the exit opens, its scan is solved and the level is left");
var scan = new ChainedPuzzleInstance();
new ElevatorShaftLanding { m_puzzle = scan }.ActivateWinCondition();
Frames(0.5);
scan.OnStateChange(default, new pChainedPuzzleState { isSolved = true, status = eChainedPuzzleStatus.Solved }, false);
Frames(0.5);
GameStateManager.DoChangeState(eGameStateName.ExtractionSuccess);

// The run ends once the clips it started have finished.
for (var wait = 0; wait < 30 * 50; wait++)
{
    var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
    var playing = false;
    for (var i = 0; i < sources.Length; i++) playing |= sources[i].isPlaying;
    if (!playing) break;
    Frames(0.02);
}
Step("done");
