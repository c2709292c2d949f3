// The start: plays the stand-in game with the mods of Mods/ loaded, then prints what the HUD shows.
using MelonLoader;

Loader.LoadMods("Mods");
var scene = new GameScene(args);
GameScene.Play(3f);
System.Console.Write(scene.Report());
