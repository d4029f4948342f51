/*
 * Runs the plug-in through one scripted haunting. It loads the plug-in, starts a round with a
 * local player and spawns a ghost that haunts that player, then makes her stare, chase and touch
 * the player. After each step it advances time with Host.Run and prints what her haunting audio
 * source plays, whether the player is dead or can move, and how the camera clears.
 */
using System;
using System.IO;
using UnityEngine;
using BoiledOneMod;
using BoiledOneMod.Example;

// The plug-in as its users load it: BepInEx creates it, then the game spawns a haunting ghost.
Host.LoadPlugin(typeof(Plugin), typeof(Plugin).Assembly.Location, Path.Combine(Host.PluginFolder, "BepInEx", "config"));
Host.StartRound();
var player = Host.MakePlayer(0, local: true);
Host.Run(1);

var girl = Host.SpawnGhost(player, new Vector3(0, 0, 12));
Host.Run(0.5f);
var trumpet = Host.HauntingSource(girl);
Console.WriteLine("[Host] The ghost spawned; the Boiled One model stands in her place: " + (girl.GetComponent<BoiledVisual>() ? "yes" : "no"));

girl.SetHauntStarePosition(new Vector3(0, 0, 8));
Host.Run(0.2f);
Console.WriteLine("[Host] She stares: " + (trumpet.isPlaying ? trumpet.clip.name + " plays" : "silence"));

girl.BeginChasing();
Host.Run(1);
Console.WriteLine("[Host] She chases: " + (trumpet.isPlaying ? trumpet.clip.name + " plays" : "silence"));

girl.OnCollideWithPlayer(player.thisController);
Host.Run(1);
Console.WriteLine("[Host] She caught the player; dead: " + player.isPlayerDead + ", can move: " + !player.disableMoveInput +
    ", view background: " + (player.gameplayCamera.clearFlags == CameraClearFlags.SolidColor ? "white" : "world"));
Host.Run(30);
Console.WriteLine("[Host] 31 s later the player is dead: " + player.isPlayerDead + "; the camera clears to " + player.gameplayCamera.clearFlags + " again.");
