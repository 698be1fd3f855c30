/*
 * The buttons a script can hold, press or release for a ScriptedNoel. The input patches answer the
 * heroine's attack, evade and magic queries from these flags.
 */
namespace CradleLoader.AI
{
    [System.Flags]
    public enum ScriptedNoelInput
    {
        Attack = 1,
        Evade = 2,
        Magic = 4
    }
}
