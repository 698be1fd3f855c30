/*
 * Forwards each observation to InputBinding.Observe, passing the publish flag through and
 * returning its result.
 */
namespace CradleLoader.API
{
    internal sealed class InputWatch : GameStateWatch
    {
        internal static readonly InputWatch Instance = new InputWatch();
        private InputWatch() : base("Input action changed") { }
        protected override bool Observe(bool publish) => InputBinding.Observe(publish);
    }
}
