/*
 * Builds everything one body test needs, in a fixed order. The Plugin component goes on first,
 * because the constructor then rigs Plugin.Prefab and looks up the suit type the plug-in
 * registered. The prefab receives three renderers, a Hips and Head chain with the tail and ear
 * joints, and four sole markers, and then the floor collider and the player are made. Tests
 * advance the scene with Frames, reach into the replacement model through Find and Renderer, and
 * end with Dispose.
 */
using System;
using System.Linq;
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using VarkaBunnyMod;
using Object = UnityEngine.Object;

namespace VarkaBunny.Tests
{
    /// <summary>
    /// The host's part for the body's tests: the plug-in started by the loader, with its blank prefab rigged
    /// as the suit's model; the game's lit shader and the ship's floor, its top at y = 0; and a player at the
    /// origin, outside the ship room, dressed in the type registered for "Varka Bunny".
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// Records what the plug-in logs; tests search its ToString, and Dispose releases it after
        /// the objects are destroyed.
        /// </summary>
        internal readonly ConsoleLog Log = new ConsoleLog();
        internal readonly Shader Lit;
        /// <summary>
        /// OwnMaterial is put on all three prefab renderers, so a renderer still holding it has not
        /// been given a made material.
        /// </summary>
        internal readonly Material PlayerMaterial, OwnMaterial;
        internal readonly GameObject Player;
        internal readonly PlayerControllerB Controller;
        internal readonly VoicePlayerState Voice = new VoicePlayerState();
        internal readonly BodyReplacementBase Body;
        private readonly GameObject manager = new GameObject("Manager"), floor = new GameObject("ShipFloor");

        internal Rig(bool litSupported = true)
        {
            manager.AddComponent<Plugin>();
            // A test may build this unsupported and set isSupported later, to check that the body
            // waits for it.
            Lit = new Shader("HDRP/Lit", "_BaseColorMap", "_BaseColor", "_Smoothness") { isSupported = litSupported };
            // A mark that only a copy of the player's material carries.
            PlayerMaterial = new Material(Lit);
            PlayerMaterial.SetFloat("_PlayerMark", 1f);
            OwnMaterial = new Material(new Shader("Prefab/Own"));

            Transform prefab = Plugin.Prefab.transform;
            // Eight submeshes on Body and two on the tail give the material slots the material
            // test counts; the five blend shapes include the mouth and wink shapes the voice test
            // reads.
            var face = new Mesh { name = "Body", subMeshCount = 8 };
            foreach (string shape in new[] { "Mouth_A01", "Mouth_Default", "Eye_WinkA_L", "Eye_WinkA_R", "Eye_Default" })
                face.AddBlendShape(shape);
            AddRenderer(prefab, "Body", face);
            AddRenderer(prefab, "Bunny_50_ArmorCotton_Big_Mat", new Mesh { name = "TailMesh", subMeshCount = 2 });
            AddRenderer(prefab, "Glasses", new Mesh { name = "Glasses" });
            // Hips sit 1 m above the prefab root and Head 0.6 m above the hips; the tail joint
            // hangs 0.1 m behind the hips and the ears sit beside the head.
            Transform hip = Add(prefab, "Hips", new Vector3(0f, 1f, 0f));
            Add(hip, "VB_TailSwing", new Vector3(0f, 0f, -0.1f));
            Transform head = Add(hip, "Head", new Vector3(0f, 0.6f, 0f));
            Add(head, "VB_EarL", new Vector3(-0.05f, 0.1f, 0f));
            Add(head, "VB_EarR", new Vector3(0.05f, 0.1f, 0f));
            // Adds the four markers VB_Sole_LH, VB_Sole_LT, VB_Sole_RH and VB_Sole_RT, each 0.05 m
            // above the prefab root.
            foreach (string sole in new[] { "LH", "LT", "RH", "RT" })
                Add(prefab, "VB_Sole_" + sole, new Vector3(0f, 0.05f, 0f));

            // A box 1 m thick centred at y = -0.5 spans -1 to 0, so the deck top is at y = 0 over
            // a 20 by 20 m area around the origin.
            var deck = floor.AddComponent<BoxCollider>();
            deck.size = new Vector3(20f, 1f, 20f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);

            Player = new GameObject("Player");
            Controller = Player.AddComponent<PlayerControllerB>();
            Controller.voicePlayerState = Voice;
            Player.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
            var scavenger = new GameObject("ScavengerModel");
            scavenger.transform.SetParent(Player.transform);
            // The player's own model carries PlayerMaterial, the only material with _PlayerMark
            // set.
            Controller.thisPlayerModel = scavenger.AddComponent<SkinnedMeshRenderer>();
            Controller.thisPlayerModel.sharedMaterial = PlayerMaterial;
            // The component type comes from the registry the plug-in filled when it was added
            // above; the cast fails if that type is not a BodyReplacementBase.
            Body = (BodyReplacementBase)Player.AddComponent(ModelReplacementAPI.RegisteredSuits["Varka Bunny"]);
        }

        private static Transform Add(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent);
            child.localPosition = localPosition;
            return child;
        }

        private void AddRenderer(Transform parent, string name, Mesh mesh)
        {
            var renderer = Add(parent, name, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = OwnMaterial;
        }

        /// <summary>Runs frames at 1/60 s, each moved by step first, as the host calls LateUpdate.</summary>
        internal void Frames(int count, Vector3 step = default)
        {
            // deltaTime is set before every call, so each frame lasts 1/60 s and a step of s
            // metres per frame is a speed of 60 times s m/s.
            for (int i = 0; i < count; i++)
            {
                Player.transform.position += step;
                Time.deltaTime = 1f / 60f;
                Body.LateUpdate();
            }
        }

        /// <summary>
        /// The true argument includes inactive children, and First throws InvalidOperationException
        /// when no transform has the name.
        /// </summary>
        internal Transform Find(string name) =>
            Body.replacementModel.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        internal SkinnedMeshRenderer Renderer(string name) => Find(name).GetComponent<SkinnedMeshRenderer>();

        public void Dispose()
        {
            // Destroys the scene objects, the prefab and both shaders the constructor made; the
            // log is disposed only after them.
            foreach (Object made in new Object[] { Player, floor, manager, Plugin.Prefab, Lit, OwnMaterial.shader })
                Object.Destroy(made);
            Log.Dispose();
        }
    }
}
