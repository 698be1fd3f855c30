/*
 * CLAPI.Enums on the game's enums: numbers after the defined ones for a session, or numbers kept
 * in BepInEx/CradleLoader/enums/<enum>.txt from one start to the next; each named in FEnum.
 */
using System;
using System.IO;
using CradleLoader.Enums;
using XX;
using Xunit;

namespace CradleLoader.Tests.Enums
{
    [Collection("live game")]
    public class EnumTests
    {
        private readonly LiveGame game;

        public EnumTests(LiveGame game) => this.game = game;

        [Fact]
        public void ExtensionsTakeUnusedNumbersAfterTheDefinedOnesAndGetTheirNamesInFEnum()
        {
            var align = CLAPI.Enums.For<ALIGN>();
            Assert.Same(align, CLAPI.Enums.For<ALIGN>());
            Assert.Throws<InvalidOperationException>(() => CLAPI.Enums.For<ALIGN>(EnumAllocation.Persistent(10)));

            var owner = new object();
            var first = align.Add("test.first", owner, "TEST_FIRST");
            Assert.Equal(3, (int)first.Value); // LEFT, CENTER, NONE are 0..2
            Assert.Same(first, align.Add("test.first"));
            Assert.Equal(4, (int)align.Add("test.second").Value);
            Assert.Throws<ArgumentException>(() => align.Add("test.third", null, "CENTER"));

            Assert.True(FEnum<ALIGN>.TryParse("TEST_FIRST", out var parsed));
            Assert.Equal(first.Value, parsed);
            Assert.Same(owner, align.OwnerOf<object>((ALIGN)3));
            var table = new int[2];
            align.EnsureCapacity(ref table);
            Assert.Equal(5, table.Length);
        }

        [Fact]
        public void PersistentNumbersAreReadFromAndWrittenToTheEnumFile()
        {
            // What an earlier start wrote for this enum.
            var file = Path.Combine(game.Root, "BepInEx", "CradleLoader", "enums", "XX.ALIGNY.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "# earlier start\r\nkept=40\r\n#tag=41\r\n spaced =42\r\n");

            var aligny = CLAPI.Enums.For<ALIGNY>(EnumAllocation.Persistent(20));
            Assert.Equal(43, (int)aligny.Add("fresh").Value);
            Assert.Equal(40, (int)aligny.Add("kept").Value);
            // Keys are read back as they were written, a leading '#' and spaces included.
            Assert.Equal((41, 42), ((int)aligny.Add("#tag").Value, (int)aligny.Add(" spaced ").Value));
            Assert.True(FEnum<ALIGNY>.TryParse("fresh", out var parsed));
            Assert.Equal(43, (int)parsed);
            Assert.Contains("kept=40\r\n#tag=41\r\n spaced =42\r\nfresh=43\r\n", File.ReadAllText(file));
        }
    }
}
