/*
 * Event-script commands in a world: a mod's [CLEventCommand] and a command registered through
 * CLAPI.Events run when a script line names them (the EvtRead patch), a Wait result holds the
 * script until a poll gives Done, taken and reserved names are refused, and the loader's own
 * TX_LOAD, PIC_LOAD and CL_RECIPE_UNLOCK do their work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Events;
using evt;
using PixelLiner;
using XX;
using Xunit;

namespace CradleLoader.Tests.Events
{
    [Collection("live game")]
    public class EventCommandTests
    {
        private readonly LiveGame game;

        public EventCommandTests(LiveGame game) => this.game = game;

        private static void Play(string name, string script) => EV.stack(name).parseText(script);

        [Fact]
        public void ModCommandsRunFromScriptsAndAWaitHoldsTheScriptUntilDone()
        {
            game.EnterWorld();
            var sampleCalls = (List<string>)AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "SampleMod")
                .GetType("SampleMod.SampleEventCommands").GetField("Calls").GetValue(null);
            sampleCalls.Clear();
            var marks = new List<string>();
            Assert.True(CLAPI.Events.RegisterCommand("cl_test_mark", args => { marks.Add(string.Join(" ", args)); return EventCommandResult.Done; }));
            Assert.False(CLAPI.Events.RegisterCommand("CL_TEST_MARK", args => EventCommandResult.Done));
            Assert.False(CLAPI.Events.RegisterCommand("SAMPLE_WAIT", args => EventCommandResult.Done));
            Assert.False(CLAPI.Events.RegisterCommand("MSG", args => EventCommandResult.Done));
            Assert.Throws<ArgumentException>(() => CLAPI.Events.RegisterCommand("not-a-name", args => EventCommandResult.Done));

            Play("cl_test_wait", "SAMPLE_WAIT 2\nCL_TEST_MARK after the wait\n");
            game.Frames(1);
            Assert.Equal(new[] { "2" }, sampleCalls);
            game.Frames(1);
            Assert.Equal(2, sampleCalls.Count);
            Assert.Empty(marks);
            Assert.True(EV.isActive());
            game.Frames(1);
            Assert.Equal(3, sampleCalls.Count);
            Assert.Equal(new[] { "after the wait" }, marks);
            Assert.False(EV.isActive(true));
        }

        [Fact]
        public void TxLoadPicLoadAndRecipeUnlockDoTheirWork()
        {
            game.ToTitle();
            game.EnterWorld();
            if (TX.TxCon == null) TX.AFamily.Add(TX.TxCon = new TX.TXFamily("en"));
            TX.getTX("cl_test_sign").setContent("Old sign");
            var frame = new PxlFrame(null, null) { name = "cl_test_frame" };
            MTRX.assignPxlImages("cl_test_frame", frame);
            Assert.False(CLAPI.Crafting.IsUnlocked("sample__broth"));

            // A mod's own text takes TX_LOAD's text as a game text does, and keeps it through a text reload.
            Play("cl_test_mod_text", "TX_LOAD sample_hello Hi there\n");
            game.Frames(1);
            Assert.Equal("Hi there", TX.Get("sample_hello"));
            TX.reloadTx();
            Assert.Equal("Hi there", CLAPI.Localization.Text("&&sample_hello"));

            Play("cl_test_builtins", "TX_LOAD cl_test_sign Fresh paint\nPIC_LOAD cl_test_pic cl_test_frame\nCL_RECIPE_UNLOCK sample__broth\n");
            game.Frames(1);
            Assert.Equal("Fresh paint", TX.getTX("cl_test_sign").text);
            Assert.Same(frame, MTRX.getPF("cl_test_pic"));
            Assert.True(CLAPI.Crafting.IsUnlocked("sample__broth"));

            // A new game scene gives the text entry its own text back.
            game.ToTitle();
            game.EnterWorld();
            Assert.Equal("Old sign", TX.getTX("cl_test_sign").text);
            Assert.Equal("Hello from a package", TX.Get("sample_hello"));
        }
    }
}
