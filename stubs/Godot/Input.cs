// Stand-in for Godot 3's input: events (keys with the action they stand for, mouse, screen touch
// and drag) and the Input singleton. There is no device: sensors read zero, vibration and the
// cursor change do nothing.
namespace Godot
{
    public enum ButtonList { Left = 1, Right = 2, Middle = 3 }

    public class InputEvent : Resource
    {
        public virtual bool IsPressed() => false;
        public virtual bool IsAction(string action) => false;
    }

    /// <summary>A key press; Action is the input-map action the key is bound to.</summary>
    public class InputEventKey : InputEvent
    {
        public bool Pressed { get; set; }
        public string Action { get; set; } = "";
        public override bool IsPressed() => Pressed;
        public override bool IsAction(string action) => Action == action;
    }

    public class InputEventMouse : InputEvent
    {
        public Vector2 Position { get; set; }
    }

    public class InputEventMouseButton : InputEventMouse
    {
        public int ButtonIndex { get; set; } = (int)ButtonList.Left;
        public bool Pressed { get; set; }
        public override bool IsPressed() => Pressed;
    }

    public class InputEventMouseMotion : InputEventMouse
    {
    }

    public class InputEventScreenTouch : InputEvent
    {
        public int Index { get; set; }
        public Vector2 Position { get; set; }
        public bool Pressed { get; set; }
        public override bool IsPressed() => Pressed;
    }

    public class InputEventScreenDrag : InputEvent
    {
        public int Index { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 Relative { get; set; }
    }

    public static class Input
    {
        public enum CursorShape { Arrow, Ibeam, PointingHand }

        public static Vector3 GetAccelerometer() => Vector3.Zero;
        public static Vector3 GetGravity() => Vector3.Zero;
        public static void VibrateHandheld(int durationMs = 500) { }
        public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2 hotspot = default(Vector2)) { }
    }
}
