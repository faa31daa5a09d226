// The host's part, played on the stand-ins: the loader starts the plug-in, the game makes the ship's floor and
// a player, the model replacement API dresses the player in the registered suit, and the frames run.
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using VarkaBunnyMod;

// The loader.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
if (!ModelReplacementAPI.RegisteredSuits.TryGetValue("Varka Bunny", out System.Type bodyType))
    return 1;

// The game: its lit shader, the ship's floor with its top at y = 0, and a player standing outside the ship.
var lit = new Shader("HDRP/Lit", "_BaseColorMap", "_BaseColor", "_Smoothness", "_Metallic", "_CullMode");
var floor = new GameObject("ShipFloor").AddComponent<BoxCollider>();
floor.size = new Vector3(20f, 1f, 20f);
floor.transform.position = new Vector3(0f, -0.5f, 0f);
var player = new GameObject("Player");
player.transform.position = new Vector3(-15f, 0f, 0f);
var controller = player.AddComponent<PlayerControllerB>();
var capsule = player.AddComponent<CharacterController>();
capsule.center = new Vector3(0f, 1f, 0f);
var scavenger = new GameObject("ScavengerModel");
scavenger.transform.SetParent(player.transform, false);
controller.thisPlayerModel = scavenger.AddComponent<SkinnedMeshRenderer>();
controller.thisPlayerModel.sharedMaterial = new Material(lit) { name = "Scavenger" };
controller.voicePlayerState = new VoicePlayerState();

// The API: the player puts the suit on.
var body = (BodyReplacementBase)player.AddComponent(bodyType);

// Two seconds at 60 frames a second: the player walks into the ship, then speaks there.
Time.deltaTime = 1f / 60f;
for (int frame = 0; frame < 120; frame++)
{
    player.transform.position += new Vector3(0.125f, 0f, 0f);
    controller.isInHangarShipRoom = player.transform.position.x > -10f;
    controller.voicePlayerState.IsSpeaking = frame >= 60;
    controller.voicePlayerState.Amplitude = 0.06f;
    body.LateUpdate();
}
controller.isPlayerDead = true;
body.LateUpdate();
Object.Destroy(body);
System.Console.WriteLine($"Ran 121 frames as {bodyType.Name}; the player died and the body was removed.");
return 0;
