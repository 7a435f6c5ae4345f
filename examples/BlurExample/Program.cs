// Plays the engine's part for one scene object: a quad showing the PNG named on the command line,
// blurred by TextureBlurStaticEffect at its Start.
using System;
using System.IO;
using Blaze;
using Blaze.FX;
using UnityEngine;

Engine.Load(typeof(CoroutineManager).Assembly);

var original = new Texture2D(2, 2);
if (args.Length < 1 || !original.LoadImage(File.ReadAllBytes(args[0]), false))
{
    Console.Error.WriteLine("usage: BlurExample FILE.png");
    return 1;
}

var quad = new GameObject("Quad");
var renderer = quad.AddComponent<MeshRenderer>();
renderer.sharedMaterial = new Material { mainTexture = original };
quad.AddComponent<TextureBlurStaticEffect>();

Engine.Frame();

var blurred = renderer.material.mainTexture;
Console.WriteLine($"original {original.width}x{original.height}");
Console.WriteLine($"blurred  {blurred.width}x{blurred.height}");
return 0;
