// Stand-in for Godot 3's animation and audio: AnimationPlayer (the animations live in the unwritten
// scenes, so Play emits animation_finished with that name on the next frame), AudioStreamPlayer
// (keeps its state, plays nothing: there is no sound device) and AudioServer's buses.
using System.Collections.Generic;

namespace Godot
{
    public class AnimationPlayer : Node
    {
        private string pending;
        private int playedAt;

        public string CurrentAnimation { get; private set; } = "";
        public float PlaybackSpeed { get; set; } = 1;

        public void Play(string name = "", float customBlend = -1, float customSpeed = 1, bool fromEnd = false)
        {
            CurrentAnimation = name;
            pending = name;
            playedAt = SceneTree.Current?.FrameCount ?? 0;
        }

        /// <summary>
        /// Advance does nothing in this stub, so it neither moves time nor ends the pending
        /// animation; Godot's seeks ahead by delta and processes the animation.
        /// </summary>
        public void Advance(float delta) { }
        public void Stop(bool reset = true) { pending = null; CurrentAnimation = ""; }
        public bool IsPlaying() => pending != null;

        internal override void InternalProcess(float delta)
        {
            if (pending != null && GetTree().FrameCount > playedAt)
            {
                string name = pending;
                pending = null;
                EmitSignal("animation_finished", name);
            }
        }
    }

    public class AudioStream : Resource { }
    public class AudioStreamOGGVorbis : AudioStream { public bool Loop { get; set; } }
    public class AudioStreamRandomPitch : AudioStream
    {
        public AudioStream AudioStream { get; set; }
    }

    public class AudioStreamPlayer : Node
    {
        public AudioStream Stream { get; set; }
        public bool Playing { get; set; }
        public float VolumeDb { get; set; }
        public float PitchScale { get; set; } = 1;
        public string Bus { get; set; } = "Master";
        public bool StreamPaused { get; set; }

        public void Play(float fromPosition = 0) => Playing = true;
        public void Stop() => Playing = false;
    }

    public static class AudioServer
    {
        private static readonly List<string> buses = new List<string> { "Master", "SFX", "Music" };
        private static readonly Dictionary<int, bool> mute = new Dictionary<int, bool>();

        public static int GetBusIndex(string busName) => buses.IndexOf(busName);
        public static void SetBusMute(int busIdx, bool enable) => mute[busIdx] = enable;
        public static bool IsBusMute(int busIdx) => mute.TryGetValue(busIdx, out bool m) && m;
    }
}
