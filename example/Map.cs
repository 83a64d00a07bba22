using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds a scene from a map: one object a line, "Path/To/Object Component...". A slash path
    /// makes the parents; a component is a UnityEngine or FistVR class, a .wav file is an
    /// AudioSource's looped clip, and DontDestroyOnLoad keeps the object across loads. # starts a
    /// comment.
    /// </summary>
    public static class Map
    {
        public static Dictionary<string, GameObject> Build(string path)
        {
            return Build(File.ReadAllLines(path), Path.GetDirectoryName(Path.GetFullPath(path)));
        }

        public static Dictionary<string, GameObject> Build(string[] lines, string baseDir)
        {
            var objects = new Dictionary<string, GameObject>();
            foreach (string line in lines)
            {
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                GameObject go = null;
                string full = "";
                foreach (string part in words[0].Split('/'))
                {
                    full = full.Length == 0 ? part : full + "/" + part;
                    if (!objects.TryGetValue(full, out var next)) objects[full] = next = new GameObject(part) { parent = go };
                    go = next;
                }
                foreach (string word in words.Skip(1))
                {
                    if (word == "DontDestroyOnLoad") UnityEngine.Object.DontDestroyOnLoad(go);
                    else if (word.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        (go.GetComponent<AudioSource>() ?? go.AddComponent<AudioSource>()).clip = AudioClip.Load(Path.Combine(baseDir, word));
                    else
                        go.AddComponent(Type.GetType("UnityEngine." + word + ", UnityEngine")
                            ?? Type.GetType("FistVR." + word + ", Assembly-CSharp")
                            ?? throw new InvalidDataException("Unknown component: " + word));
                }
            }
            return objects;
        }
    }
}
