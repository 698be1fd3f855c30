/*
 * The stand-in game's own flow as the plugin sees it: a new game chosen on the title gives a world
 * (WorldStarted, a current map), and quitting to the title ends it (WorldEnded, no map).
 */
using CradleLoader.API;
using Xunit;

namespace CradleLoader.Tests.Flow
{
    [Collection("live game")]
    public class FlowTests
    {
        private readonly LiveGame game;

        public FlowTests(LiveGame game) => this.game = game;

        [Fact]
        public void NewGameFromTheTitleGivesAWorldAndQuittingEndsIt()
        {
            game.ToTitle();
            int started = 0, ended = 0;
            void OnStarted(object s, WorldStartedEventArgs e) => started++;
            void OnEnded(object s, WorldEndedEventArgs e) => ended++;
            CLAPI.Game.Callbacks.WorldStarted += OnStarted;
            CLAPI.Game.Callbacks.WorldEnded += OnEnded;
            try
            {
                game.EnterWorld();
                Assert.Equal((1, 0), (started, ended));
                Assert.Equal("town", CLAPI.Game.World.CurrentMap.key);
                game.ToTitle();
                Assert.Equal((1, 1), (started, ended));
                Assert.Null(CLAPI.Game.World.CurrentMap);
            }
            finally
            {
                CLAPI.Game.Callbacks.WorldStarted -= OnStarted;
                CLAPI.Game.Callbacks.WorldEnded -= OnEnded;
            }
        }
    }
}
