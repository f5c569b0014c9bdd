/*
 * Checks that opening the map makes the plugin blend the minimap overlay layers into the
 * MapOverlays texture on the CPU when Jotunn is present, that nothing is composed without Jotunn,
 * and that OverlayCompose.Blend returns a reason string instead of blending mismatched textures.
 */
using System;
using System.Linq;
using Host.Tests;
using ShaderHelper.Apply;
using UnityEngine;
using Xunit;

namespace ShaderHelper.Tests
{
    [Collection("host")]
    public sealed class OverlayTests
    {
        readonly HostFixture _host;
        public OverlayTests(HostFixture host) { _host = host; }

        [Fact]
        public void OpeningTheMapComposesThePinkOverlaysOnTheCpu()
        {
            // The hook must have been armed during start-up, before map is typed.
            Assert.Contains("[Overlay] armed on Jotunn's SetupOverlays.", _host.StartOutput);
            var output = _host.Session.Run("map");
            Assert.Contains("[Overlay] compose material", output);
            Assert.Contains("[Overlay] redraw: 2 overlay(s), 7 px blended, one upload", output);

            // The world's two 4x4 overlays (jotunn_minimap): a red square at (1..2, 1..2), then pins over it.
            var px = Resources.FindObjectsOfTypeAll<Texture2D>().Single(t => t.name == "MapOverlays").GetPixels32();
            // Pixels are indexed row * 4 + column in the 4x4 result, and no pixel may be left
            // magenta (255, 0, 255).
            Assert.DoesNotContain(px, p => p.r == 255 && p.g == 0 && p.b == 255);
            Assert.Equal(new Color32(0, 0, 0, 0), px[0]);             // nothing drawn
            Assert.Equal(new Color32(255, 0, 0, 255), px[1 * 4 + 2]); // the square only
            Assert.Equal(new Color32(0, 0, 255, 255), px[2 * 4 + 2]); // an opaque blue pin over it
            Assert.Equal(new Color32(255, 188, 188, 191), px[1 * 4 + 1]); // half-alpha white over red, in linear space
        }

        [Fact]
        public void WithoutJotunnTheOverlaysAreLeftAlone()
        {
            // Runs its own host, given a predicate on names containing Jotunn, and types map then
            // quit into it, so the shared host is untouched.
            var output = ChildHost.Run(new string[0], f => f.Contains("Jotunn"), _ => { }, "map\nquit\n");

            Assert.Contains("[Overlay] Jotunn not loaded: map-overlay compose left alone.", output);
        }

        [Fact]
        public void BlendRefusesWrongFormatSizeAndUnreadableTextures()
        {
            var dest = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // Each bad layer trips one check: the RGB24 layer has the right size, the 8x8 one the
            // right format.
            Assert.Equal("format layer=RGB24 dest=RGBA32, expected RGBA32", OverlayCompose.Blend(new Texture2D(4, 4, TextureFormat.RGB24, false), dest));
            Assert.Equal("size 8x8 vs 4x4", OverlayCompose.Blend(new Texture2D(8, 8, TextureFormat.RGBA32, false), dest));
            var locked = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // Apply with makeNoLongerReadable true drops the CPU copy, so this layer can't be read
            // while dest still can.
            locked.Apply(false, true);
            Assert.Equal("not CPU-readable (layer=False dest=True)", OverlayCompose.Blend(locked, dest));
        }
    }
}
