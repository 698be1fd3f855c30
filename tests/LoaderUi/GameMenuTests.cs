/*
 * Issue 5, job 7 in the live game's world: a pause-menu category added through
 * CLAPI.Game.Menu.AddCategory gets its own page when the open game menu shows that category, the
 * page is built by the mod's builder on the menu's right box, and entering it asks CanEnter.
 */
using System.Collections.Generic;
using CradleLoader.API;
using CradleLoader.EscMenu;
using nel;
using nel.gm;
using Xunit;

namespace CradleLoader.Tests.LoaderUi
{
    [Collection("live game")]
    public class GameMenuTests
    {
        private readonly LiveGame game;

        public GameMenuTests(LiveGame game) => this.game = game;

        [Fact]
        public void AnAddedCategoryBuildsItsPageAndAsksBeforeEntering()
        {
            var built = new List<UiBoxDesigner>();
            bool canEnter = false;
            int value = CLAPI.Game.Menu.AddCategory("Sample page", built.Add, () => canEnter);
            Assert.True(value >= (int)CATEG._MAX);
            game.EnterWorld();
            var menu = GameBinding.NelM2D.GM;
            GameBinding.NelM2D.menu_open = NelM2DBase.MENU_OPEN.GAMEOPEN;
            game.Frames(2);
            Assert.True(menu.isActive());
            try
            {
                // The category has its row in the menu's category list; the cursor on it shows it.
                var row = System.Linq.Enumerable.Single(UnityEngine.EngineLoop.Behaviours<XX.aBtn>(), b => b.name == "categ_" + value);
                Assert.Equal("Sample page", row.skin_title);
                row.Select();
                game.Frames(1);
                Assert.Equal((CATEG)value, menu.appear_categ);
                var page = Assert.IsType<GameMenuCategoryController>(menu.AppearC);
                Assert.Equal(new[] { menu.BxR }, built);
                Assert.False(page.canInitEdit());
                canEnter = true;
                Assert.True(page.canInitEdit());
                menu.appearCategory(CATEG.ITEM);
                menu.appearCategory((CATEG)value);
                Assert.Same(page, menu.AppearC);
                Assert.Equal(2, built.Count);
            }
            finally { menu.deactivate(); }
        }
    }
}
