/*
 * Stand-in for Unity's scene loading (UnityEngine.SceneManagement: SceneManager, LoadSceneMode). A
 * built player holds its scenes in build order; here the game lists each of its scenes by name with
 * what lays out the scene's root object. Loading a scene alone destroys the roots of the scenes
 * loaded before; loading it additively keeps them. The player loads scene 0 at start.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        /// <summary>The scenes built into the player, in build order (the game lists its own).</summary>
        public static readonly List<KeyValuePair<string, Func<GameObject>>> BuildScenes = new List<KeyValuePair<string, Func<GameObject>>>();

        private static readonly List<KeyValuePair<string, GameObject>> loaded = new List<KeyValuePair<string, GameObject>>();

        public static void LoadScene(int sceneBuildIndex) => LoadScene(BuildScenes[sceneBuildIndex].Key);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = BuildScenes.Find(s => s.Key == sceneName);
            if (scene.Value == null) throw new ArgumentException("Scene '" + sceneName + "' is not in the build.");
            if (mode == LoadSceneMode.Single)
            {
                foreach (var old in loaded.ToArray()) EngineLoop.DestroyNow(old.Value);
                loaded.Clear();
            }
            loaded.Add(new KeyValuePair<string, GameObject>(sceneName, scene.Value()));
        }

        /// <summary>Destroys the loaded scene's root; false when no such scene is loaded.</summary>
        public static bool UnloadScene(string sceneName)
        {
            var at = loaded.FindIndex(s => s.Key == sceneName);
            if (at < 0) return false;
            var root = loaded[at].Value;
            loaded.RemoveAt(at);
            EngineLoop.DestroyNow(root);
            return true;
        }
    }
}
