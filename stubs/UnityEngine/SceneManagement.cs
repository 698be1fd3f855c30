/*
 * Stand-in for Unity's scene loading (UnityEngine.SceneManagement.SceneManager). A built player
 * holds its scenes in build order; here the game lists each of its scenes by name with what lays
 * out the scene's root object. Loading a scene destroys the root of the scene loaded before and
 * lays out the new one; the player loads scene 0 at start.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scenes built into the player, in build order (the game lists its own).</summary>
        public static readonly List<KeyValuePair<string, Func<GameObject>>> BuildScenes = new List<KeyValuePair<string, Func<GameObject>>>();

        private static GameObject root;

        public static void LoadScene(int sceneBuildIndex) => LoadScene(BuildScenes[sceneBuildIndex].Key);

        public static void LoadScene(string sceneName)
        {
            var scene = BuildScenes.Find(s => s.Key == sceneName);
            if (scene.Value == null) throw new ArgumentException("Scene '" + sceneName + "' is not in the build.");
            if (root != null) EngineLoop.DestroyNow(root);
            root = scene.Value();
        }
    }
}
