/*
 * Stand-in for the Unity engine: the game's stand-in (Assembly-CSharp) sees the engine's inner
 * parts, so a component the game makes with `new` can stand on a game object of its own.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Assembly-CSharp")]
