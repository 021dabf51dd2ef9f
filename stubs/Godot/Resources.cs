// Stand-in for Godot 3's resource loading. The game's art, sounds and scenes are not here: Load
// gives a blank placeholder of the kind asked for (the same object for the same path), and a
// .tscn is a PackedScene whose Instance creates the class the host binds to it, else the type
// asked for.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class PackedScene : Resource
    {
        public enum GenEditState { Disabled, Instance, Main }

        public Node Instance(GenEditState editState = GenEditState.Disabled) => Make(typeof(Node));

        public T Instance<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Make(typeof(T));

        private Node Make(Type asked)
        {
            Type type = SceneBindings.Scenes.TryGetValue(ResourcePath, out var bound) && asked.IsAssignableFrom(bound) ? bound : asked;
            var node = (Node)Activator.CreateInstance(type);
            node.Name = System.IO.Path.GetFileNameWithoutExtension(ResourcePath);
            node.Filename = ResourcePath;
            node.sceneRoot = true;
            return node;
        }
    }

    public static class ResourceLoader
    {
        private static readonly Dictionary<string, Resource> cache = new Dictionary<string, Resource>();

        private static string Normalize(string path) => path.StartsWith("res://") || path.StartsWith("user://") ? path : "res://" + path;

        public static Resource Load(string path, string typeHint = "", bool noCache = false) => Load(path, null);

        public static T Load<T>(string path, string typeHint = null, bool noCache = false) where T : class => Load(path, typeof(T)) as T;

        private static Resource Load(string path, Type asked)
        {
            path = Normalize(path);
            if (cache.TryGetValue(path, out var res)) return res;
            Type type;
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".tscn" || ext == ".scn") type = typeof(PackedScene);
            else if (ext == ".png") type = typeof(Texture);
            else if (ext == ".ogg") type = typeof(AudioStreamOGGVorbis);
            else if (asked != null && !asked.IsAbstract && typeof(Resource).IsAssignableFrom(asked)) type = asked;
            else type = typeof(Resource);
            res = (Resource)Activator.CreateInstance(type);
            res.ResourcePath = path;
            cache[path] = res;
            return res;
        }
    }
}
