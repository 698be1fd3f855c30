/*
 * The state of CustomNpcProvider shared with the other providers: the set of facts frozen by fresh
 * custom bodies, which reused bodies carry as their registration state.
 */
using CradleLoader.AI.Registration;

namespace CradleLoader.AI
{
    internal sealed partial class CustomNpcProvider
    {
        internal static readonly RegistrationState Owned = new RegistrationState();
    }
}
