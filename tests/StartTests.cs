/*
 * Checks that adding Plugin to a GameObject registers the Varka Bunny suit as BunnyBody and logs
 * it, and that when the varkabunny bundle is moved away from beside the assembly, the plug-in logs
 * the missing bundle and registers nothing.
 */
using System.IO;
using ModelReplacement;
using UnityEngine;
using VarkaBunnyMod;
using Xunit;

namespace VarkaBunny.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheLoaderStartsThePluginAndTheSuitIsRegistered()
        {
            // Clears the registry first, so the entry checked afterwards can only come from this
            // start.
            ModelReplacementAPI.RegisteredSuits.Clear();
            using (var log = new ConsoleLog())
            {
                new GameObject("Manager").AddComponent<Plugin>();
                Assert.Contains("Registered separate suit Varka Bunny", log.ToString());
            }
            Assert.Equal(typeof(BunnyBody), ModelReplacementAPI.RegisteredSuits["Varka Bunny"]);
        }

        [Fact]
        public void WithoutTheBundleBesideTheDllNothingIsRegistered()
        {
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "varkabunny");
            File.Move(bundle, bundle + ".moved");
            // The rename is undone in finally, so later tests still find the bundle even when an
            // assertion here fails.
            try
            {
                ModelReplacementAPI.RegisteredSuits.Clear();
                using (var log = new ConsoleLog())
                {
                    new GameObject("Manager").AddComponent<Plugin>();
                    Assert.Contains("Varka Bunny bundle missing.", log.ToString());
                }
                Assert.Empty(ModelReplacementAPI.RegisteredSuits);
            }
            finally
            {
                File.Move(bundle + ".moved", bundle);
            }
        }
    }
}
