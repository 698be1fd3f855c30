using nel;
namespace CradleLoader.Tests.Addons
{
    // TEMPORARY until flow lands
    internal static class TemporaryWorld
    {
        public static void Load(LiveGame game)
        {
            if (NelItem.GetById("fruit_apple") != null) return;
            NelItem.CreateItemEntry("fruit_apple", new NelItem("fruit_apple", 10, 20, 99), 1, false);
            RCP.initScript();
        }
        public static void Enter(LiveGame game) { Load(game); }
    }
}
