// The host's part: the stand-in game makes a world, the stand-in loader loads the built plug-in,
// and a player builds a car with the hammer and drives it for a few seconds.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

// Drives a full game session from start to finish, printing what it sees after each step. It
// resets the engine, world and loader, then loads the plug-ins found beside the executable. It
// then creates the world and lists the hammer's pieces. Finally it builds a car, fuels it, drives
// it, lets it coast and gets out.
string folder = AppContext.BaseDirectory;
string config = Path.Combine(Path.GetTempPath(), "YabbaDabbaDoo-example");
Directory.CreateDirectory(config);

Engine.Reset();
World.Reset();
// Clearing the loaded GUIDs keeps a rerun from skipping the plug-in as one already loaded.
Chainloader.Reset();
Chainloader.LoadPlugins(folder, config);
World.Create();

System.Console.WriteLine("Hammer pieces:");
foreach (GameObject prefab in World.PieceTable("_HammerPieceTable").m_pieces)
{
    Piece piece = prefab.GetComponent<Piece>();
    // Each resource prints as its item name, " x" and the amount, so an amount of 2 reads as the
    // name followed by "x2".
    string cost = string.Join(", ", Array.ConvertAll(piece.m_resources, r => r.m_resItem.name + " x" + r.m_amount));
    string station = piece.m_craftingStation != null ? piece.m_craftingStation.name : "none";
    System.Console.WriteLine($"  {Localization.instance.Localize(piece.m_name)}: {cost} (station: {station})");
}

Player player = Player.m_localPlayer;
GameObject car = World.Build("mm_flintstone_car", player.transform.position + player.transform.forward * 3f, player.transform.rotation);
Engine.Run(1f);
World.Look(car);
System.Console.WriteLine("Hover: " + World.HoverText().Replace("\n", " | "));

player.GetInventory().AddItem("BlackCore", 1);
// Shift stays held through the E tap and one frame after it, and is let go only then. Index 1 of
// the split hover text is read afterwards, so that text needs at least two lines.
Engine.Press(KeyCode.LeftShift);
Engine.Tap(KeyCode.E);
Engine.Frame();
Engine.Release(KeyCode.LeftShift);
System.Console.WriteLine("Fuelled: " + World.HoverText().Split('\n')[1]);

Engine.Tap(KeyCode.E);
Engine.Run(0.5f);
System.Console.WriteLine($"Seated: {player.IsAttached()}, driving: {player.GetDoodadController() != null}");

Vector3 start = car.transform.position;
Engine.Press(KeyCode.W);
Engine.Run(4f);
Engine.Release(KeyCode.W);
// The distance is the straight line from where the car stood, not the length of the path it drove.
System.Console.WriteLine($"After 4 s of W: {Vector3.Distance(start, car.transform.position):0.0} m driven, speed {car.GetComponent<Rigidbody>().linearVelocity.magnitude:0.0} m/s");
Engine.Run(4f);
System.Console.WriteLine($"Coasted to {car.GetComponent<Rigidbody>().linearVelocity.magnitude:0.0} m/s");

Engine.Tap(KeyCode.E);
Engine.Run(0.5f);
System.Console.WriteLine($"Got out: seated {player.IsAttached()}, {Vector3.Distance(player.transform.position, car.transform.position):0.0} m from the car");
