/*
 * Checks the suit's body from the outside. Most tests build a Rig, advance it with Frames at 1/60
 * s per frame, and then read back renderers, blend shape weights, joint rotations, the model's
 * height and the log. The last two tests call DeckAlign.Correction and VoiceEnvelope.Step directly
 * with chosen numbers. Every rigged test disposes its Rig, so the objects and log it made do not
 * reach the next test.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VarkaBunnyMod;
using Xunit;
using Object = UnityEngine.Object;

namespace VarkaBunny.Tests
{
    public class BodyTests
    {
        [Fact]
        public void MaterialsPutTheAtlasesOnTheKnownRenderersOnce()
        {
            using (var rig = new Rig())
            {
                rig.Frames(3);
                // Rig gives Body eight submeshes and the tail renderer two, so one atlas is
                // expected per slot; the " Runtime" suffix on texture names is stripped before
                // comparing.
                Material[] body = rig.Renderer("Body").sharedMaterials, tail = rig.Renderer("Bunny_50_ArmorCotton_Big_Mat").sharedMaterials;
                Assert.Equal(new[] { "varkahair", "varkaear", "varkahair", "varkahair", "varkaeyes", "varkaface", "varkaface", "varkaface" },
                    body.Select(m => m.GetTexture("_BaseColorMap").name.Replace(" Runtime", "")));
                Assert.Equal(new[] { "tail", "tail" }, tail.Select(m => m.GetTexture("_BaseColorMap").name.Replace(" Runtime", "")));
                // Rig sets _PlayerMark only on the player's material, so a value of 1 on every
                // slot shows that each made material was copied from it and not from the prefab's
                // own.
                Assert.All(body.Concat(tail), m => Assert.Equal(1f, m.GetFloat("_PlayerMark")));
                // Glasses is not one of the two renderers counted below, so it keeps the prefab's
                // own material.
                Assert.Same(rig.OwnMaterial, rig.Renderer("Glasses").sharedMaterial);
                // Three frames but exactly one log line, so the materials are applied once and not
                // again on later frames.
                Assert.Single(Regex.Matches(rig.Log.ToString(), @"Applied native HDRP materials to 2 renderers\."));
            }
        }

        [Fact]
        public void MaterialsWaitForASupportedLitShader()
        {
            using (var rig = new Rig(litSupported: false))
            {
                // While the lit shader reports itself unsupported, two frames leave the prefab's
                // material in place; the first frame after isSupported turns true must apply the
                // atlases.
                rig.Frames(2);
                Assert.Same(rig.OwnMaterial, rig.Renderer("Body").sharedMaterial);
                rig.Lit.isSupported = true;
                rig.Frames(1);
                Assert.Equal("varkahair Runtime", rig.Renderer("Body").sharedMaterial.GetTexture("_BaseColorMap").name);
                Assert.Contains("Applied native HDRP materials to 2 renderers.", rig.Log.ToString());
            }
        }

        [Fact]
        public void TheVoiceOpensTheMouthAndTheEyesBlink()
        {
            using (var rig = new Rig())
            {
                SkinnedMeshRenderer face = rig.Renderer("Body");
                int mouth = face.sharedMesh.GetBlendShapeIndex("Mouth_A01"), left = face.sharedMesh.GetBlendShapeIndex("Eye_WinkA_L");
                // Speaking at amplitude 0.06 for 30 frames (half a second) must open Mouth_A01 to
                // between 26 and 29, and sixty silent frames must then close it fully.
                rig.Voice.IsSpeaking = true;
                rig.Voice.Amplitude = 0.06f;
                rig.Frames(30);
                Assert.InRange(face.GetBlendShapeWeight(mouth), 26f, 29f);
                rig.Voice.IsSpeaking = false;
                rig.Frames(60);
                Assert.Equal(0f, face.GetBlendShapeWeight(mouth));
                // 4.5 s in all: one blink, then open eyes again.
                float closed = 0f;
                // Keeps the largest left-eye weight seen over 180 more frames, so the blink must
                // reach 100 on some frame and be over by the last; 30 + 60 + 180 frames at 1/60 s
                // make the 4.5 s.
                for (int frame = 0; frame < 180; frame++, rig.Frames(1))
                    closed = Math.Max(closed, face.GetBlendShapeWeight(left));
                Assert.Equal(100f, closed);
                Assert.Equal(0f, face.GetBlendShapeWeight(left));
                Assert.Equal(0f, face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("Eye_WinkA_R")));
            }
        }

        /// <summary>Tail and ears swing from a sideways acceleration and return to rest after a jump.</summary>
        [Theory]
        [InlineData("VB_TailSwing", 0.61f)]
        [InlineData("VB_EarL", 1.15f)]
        [InlineData("VB_EarR", 1.15f)]
        public void AJointSwingsWithAccelerationAndRestsAfterAJump(string joint, float jump)
        {
            using (var rig = new Rig())
            {
                rig.Frames(1);
                Transform swinging = rig.Find(joint);
                Quaternion rest = swinging.localRotation;
                // 20 m/s² sideways for a third of a second.
                for (int frame = 1; frame <= 20; frame++)
                    rig.Frames(1, new Vector3(20f * frame / 3600f, 0f, 0f));
                // The joint must have turned more than 3 degrees away from its rest pose.
                Assert.True(Angle(rest, swinging.localRotation) > 3f);
                // One frame rising by jump metres (36.6 m/s for the tail, 69 m/s for the ears)
                // must put the joint back exactly on the rest rotation read after the first frame.
                rig.Frames(1, new Vector3(0f, jump, 0f));
                Assert.Equal(rest, swinging.localRotation);
            }
        }

        /// <summary>
        /// Gives the turn between two unit quaternions in degrees: the absolute dot product treats
        /// q and -q as the same rotation, Min keeps rounding above 1 out of Acos, and doubling
        /// turns the half-angle into the full angle; equal rotations give 0.
        /// </summary>
        private static float Angle(Quaternion a, Quaternion b) =>
            2f * (float)Math.Acos(Math.Min(1f, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;

        [Fact]
        public void TheDeckLowersTheModelOfALivingPlayerInTheShipRoom()
        {
            using (var rig = new Rig())
            {
                Transform model = rig.Body.replacementModel.transform;
                rig.Frames(2);
                // Outside the ship room the model stays at the deck top, y = 0.
                Assert.Equal(0f, model.position.y);
                rig.Controller.isInHangarShipRoom = true;
                // The -0.041 asserted below equals DeckAlign.Correction(0.05), and 0.05 m is the
                // height of Rig's sole markers above the deck top; the single log line shows the
                // correction is reported once.
                rig.Frames(3);
                Assert.Equal(-0.041f, model.position.y, 4);
                Assert.Single(Regex.Matches(rig.Log.ToString(), @"Deck visual correction -0\.041m\."));
                // Once the player is dead, the shift is removed within one frame.
                rig.Controller.isPlayerDead = true;
                rig.Frames(1);
                Assert.Equal(0f, model.position.y);
            }
        }

        [Fact]
        public void DestroyingTheBodyUndoesTheShiftAndItsMaterials()
        {
            using (var rig = new Rig())
            {
                rig.Controller.isInHangarShipRoom = true;
                // Two frames in the ship room lower the model and make the materials before the
                // body is destroyed.
                rig.Frames(2);
                Transform model = rig.Body.replacementModel.transform;
                Material[] made = rig.Renderer("Body").sharedMaterials;
                Assert.True(model.position.y < 0f);
                // Destroy must restore the model's height at once, with no further frame, and
                // destroy every made material; a destroyed Object converts to false.
                Object.Destroy(rig.Body);
                Assert.Equal(0f, model.position.y);
                Assert.All(made, m => Assert.False(m));
            }
        }

        [Fact]
        public void DeckCorrectionKeepsItsDeadBandRejectsBadReadingsAndClamps()
        {
            // The values fit a correction of 0.009 minus the reading: 0.05 gives -0.041 and 0.004
            // gives 0.005, 0.012 would give -0.003 inside the dead band, and 0.72 and -0.62 would
            // give -0.711 and 0.629, clamped to -0.65 and 0.56; 0.73 and -0.63 lie past the
            // accepted readings.
            Assert.Equal(-0.041f, DeckAlign.Correction(0.05f), 5);
            Assert.Equal(0f, DeckAlign.Correction(0.012f));
            Assert.Equal(0.005f, DeckAlign.Correction(0.004f), 5);
            foreach (float bad in new[] { float.NaN, float.PositiveInfinity, 0.73f, -0.63f })
                Assert.Equal(0f, DeckAlign.Correction(bad));
            Assert.Equal(-0.65f, DeckAlign.Correction(0.72f));
            Assert.Equal(0.56f, DeckAlign.Correction(-0.62f));
        }

        [Fact]
        public void TheVoiceEnvelopeClosesOnSilenceAndBadAmplitudeAndRisesFasterThanItFalls()
        {
            var envelope = new VoiceEnvelope();
            // Silence and a NaN amplitude must both leave the envelope closed at 0.
            envelope.Step(false, 0.1f, 0.016f);
            Assert.Equal(0f, envelope.Open);
            envelope.Step(true, float.NaN, 0.016f);
            Assert.Equal(0f, envelope.Open);
            envelope.Step(true, 0.111f, 0.016f);
            float rise = envelope.Open;
            for (int i = 0; i < 60; i++)
                envelope.Step(true, 0.111f, 0.016f);
            float full = envelope.Open;
            envelope.Step(false, 0f, 0.016f);
            // The gain of the first speaking step must exceed the loss of one silent step taken
            // after 61 steps at 0.111, which settle near 0.68.
            Assert.True(rise > full - envelope.Open);
            Assert.Equal(0.68f, full, 3);
        }
    }
}
