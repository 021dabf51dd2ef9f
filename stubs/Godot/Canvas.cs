// Stand-in for Godot 3's 2D nodes and controls: transforms (global and local, rects), visibility,
// modulation, the properties the game sets, and text for the host's `show`. There is no renderer:
// drawing calls do nothing, but Update still queues the node's _Draw for the frame's end.
using System.Collections.Generic;

namespace Godot
{
    public class CanvasItem : Node
    {
        private bool visible = true;
        private bool drawQueued;

        public bool Visible { get => visible; set => visible = value; }
        public Color Modulate { get; set; } = Colors.White;
        public Color SelfModulate { get; set; } = Colors.White;
        public int LightMask { get; set; } = 1;
        public Material Material { get; set; }

        public void Show() => Visible = true;
        public void Hide() => Visible = false;

        public bool IsVisibleInTree()
        {
            for (Node n = this; n != null; n = n.GetParent())
                if (n is CanvasItem c && !c.Visible) return false;
            return IsInsideTree();
        }

        public virtual Transform2D GetTransform() => Transform2D.Identity;

        public Transform2D GetGlobalTransform()
        {
            var t = GetTransform();
            for (Node n = GetParent(); n != null; n = n.GetParent())
                if (n is CanvasItem c) return c.GetGlobalTransform() * t;
            return t;
        }

        public Vector2 MakeCanvasPositionLocal(Vector2 screenPoint) => GetGlobalTransform().AffineInverse().Xform(screenPoint);

        public void Update() => drawQueued = true;

        public virtual void _Draw() { }

        internal override void InternalProcess(float delta)
        {
            if (drawQueued && IsVisibleInTree())
            {
                drawQueued = false;
                _Draw();
            }
        }

        /// <summary>
        /// These draw nothing in this stub, unlike Godot, where calling them inside _Draw draws a
        /// line or a filled circle on the item.
        /// </summary>
        public void DrawLine(Vector2 from, Vector2 to, Color color, float width = 1f, bool antialiased = false) { }
        public void DrawCircle(Vector2 position, float radius, Color color) { }
    }

    public class Node2D : CanvasItem
    {
        public Vector2 Position { get; set; }
        public float Rotation { get; set; }
        public float RotationDegrees { get => Rotation * 180f / Mathf.Pi; set => Rotation = value * Mathf.Pi / 180f; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public int ZIndex { get; set; }

        public override Transform2D GetTransform() => Transform2D.From(Position, Rotation, Scale);

        public Vector2 GlobalPosition
        {
            get => GetGlobalTransform().origin;
            set
            {
                var parentTransform = Transform2D.Identity;
                for (Node n = GetParent(); n != null; n = n.GetParent())
                    if (n is CanvasItem c) { parentTransform = c.GetGlobalTransform(); break; }
                Position = parentTransform.AffineInverse().Xform(value);
            }
        }

        public Vector2 ToLocal(Vector2 globalPoint) => GetGlobalTransform().AffineInverse().Xform(globalPoint);
        public Vector2 ToGlobal(Vector2 localPoint) => GetGlobalTransform().Xform(localPoint);
    }

    public class Control : CanvasItem
    {
        private Vector2? size;

        public Vector2 RectPosition { get; set; }
        public Vector2 RectScale { get; set; } = Vector2.One;
        public Theme Theme { get; set; }
        public string ThemeTypeVariation { get; set; } = "";

        /// <summary>
        /// A control of an unwritten scene fills its parent control or the viewport, as does the
        /// main scene's root control.
        /// </summary>
        public Vector2 RectSize
        {
            get
            {
                if (size.HasValue) return size.Value;
                if (!standIn && !(GetParent() is Viewport)) return Vector2.Zero;
                for (Node n = GetParent(); n != null; n = n.GetParent())
                {
                    if (n is Control c) return c.RectSize;
                    if (n is Viewport v) return v.Size;
                }
                return Vector2.Zero;
            }
            set => size = value;
        }

        public override Transform2D GetTransform() => Transform2D.From(RectPosition, 0, RectScale);

        public Vector2 RectGlobalPosition
        {
            get => GetGlobalTransform().origin;
            set
            {
                var parentTransform = Transform2D.Identity;
                for (Node n = GetParent(); n != null; n = n.GetParent())
                    if (n is CanvasItem c) { parentTransform = c.GetGlobalTransform(); break; }
                RectPosition = parentTransform.AffineInverse().Xform(value);
            }
        }

        public Rect2 GetRect() => new Rect2(RectPosition, RectSize);
        public Rect2 GetGlobalRect() => new Rect2(RectGlobalPosition, RectSize * GetGlobalTransform().Scale);

        public bool HasFocus() => GetViewport()?.focused == this;
        /// <summary>
        /// Takes focus whenever the control has a viewport, unlike Godot, which refuses when the
        /// control's focus mode is none.
        /// </summary>
        public void GrabFocus() { if (GetViewport() != null) GetViewport().focused = this; }
        public void ReleaseFocus() { if (HasFocus()) GetViewport().focused = null; }
    }

    public class Container : Control { }
    public class MarginContainer : Container { }
    public class CenterContainer : Container { }
    public class BoxContainer : Container { }
    public class HBoxContainer : BoxContainer { }
    public class VBoxContainer : BoxContainer { }
    public class PanelContainer : Container { }
    public class ScrollContainer : Container { }
    public class Panel : Control { }
    public class ColorRect : Control { public Color Color { get; set; } = Colors.White; }
    public class ReferenceRect : Control { }

    public class TextureRect : Control { public Texture Texture { get; set; } }

    public class Label : Control { public string Text { get; set; } = ""; }

    public class RichTextLabel : Control
    {
        public string BbcodeText { get; set; } = "";
        /// <summary>The text without its [tags], as it would show.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(BbcodeText ?? "", @"\[img\][^\[]*\[/img\]|\[img\].*$|\[[^\]]*\]", "");
    }

    public class LineEdit : Control { public string Text { get; set; } = ""; }

    public class BaseButton : Control
    {
        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }
        public bool Pressed { get; set; }
    }

    public class Button : BaseButton { public string Text { get; set; } = ""; }

    public class TextureButton : BaseButton
    {
        public Texture TextureNormal { get; set; }
    }

    public class Range : Control
    {
        public float MinValue { get; set; }
        public float MaxValue { get; set; } = 100;
        public float Value { get; set; }
    }

    public class ProgressBar : Range { }
    public class TextureProgress : Range { }

    public class Sprite : Node2D
    {
        public Texture Texture { get; set; }
    }

    public class AnimatedSprite : Node2D
    {
        public string Animation { get; set; } = "default";
        public bool Playing { get; set; }
        public void Play(string anim = "", bool backwards = false) { if (!string.IsNullOrEmpty(anim)) Animation = anim; Playing = true; }
        public void Stop() => Playing = false;
    }

    public class Line2D : Node2D
    {
        public Vector2[] Points { get; set; } = new Vector2[0];
    }

    public class Light2D : Node2D
    {
        public int RangeItemCullMask { get; set; } = 1;
        public bool Enabled { get; set; } = true;
    }

    public class TileSet : Resource
    {
        private readonly List<string> names = new List<string>();

        /// <summary>Tiles are named as the game asks for them; null finds none (-1).</summary>
        public int FindTileByName(string name)
        {
            if (name == null) return -1;
            int i = names.IndexOf(name);
            if (i >= 0) return i;
            // An unknown name is added and given the next id, unlike Godot, which returns -1 for a
            // name the tile set lacks, so every non-null lookup here succeeds.
            names.Add(name);
            return names.Count - 1;
        }
    }

    /// <summary>Keeps its cells; nothing is drawn.</summary>
    public class TileMap : Node2D
    {
        public const int InvalidCell = -1;
        private readonly Dictionary<(int, int), int> cells = new Dictionary<(int, int), int>();

        public TileSet TileSet { get; set; } = new TileSet();

        /// <summary>
        /// Only the tile id is kept; the flip, transpose and autotile arguments are ignored, unlike
        /// Godot, which stores them with the cell.
        /// </summary>
        public void SetCell(int x, int y, int tile, bool flipX = false, bool flipY = false, bool transpose = false, Vector2? autotileCoord = null)
        {
            if (tile < 0) cells.Remove((x, y));
            else cells[(x, y)] = tile;
        }

        public int GetCell(int x, int y) => cells.TryGetValue((x, y), out int t) ? t : InvalidCell;
        public int CellCount => cells.Count;
        public void Clear() => cells.Clear();
        /// <summary>
        /// Does nothing, unlike Godot, which recomputes the autotile bitmasks in the region.
        /// </summary>
        public void UpdateBitmaskRegion(Vector2? start = null, Vector2? end = null) { }
    }

    public class CPUParticles2D : Node2D
    {
        public enum EmissionShapeEnum { Point, Sphere, Rectangle, Points, DirectedPoints }

        public bool Emitting { get; set; } = true;
        public int Amount { get; set; } = 8;
        public float Lifetime { get; set; } = 1;
        public bool OneShot { get; set; }
        public float ScaleAmount { get; set; } = 1;
        public EmissionShapeEnum EmissionShape { get; set; }
        public Vector2[] EmissionPoints { get; set; } = new Vector2[0];
        public Vector2[] EmissionNormals { get; set; } = new Vector2[0];

        /// <summary>
        /// Only turns emission on, unlike Godot's Restart, which also clears the particles already
        /// alive and starts the cycle anew.
        /// </summary>
        public void Restart() => Emitting = true;
    }

    public class Texture : Resource
    {
        public virtual Image GetData() => new Image();
    }

    /// <summary>A blank image: the game's art is not here.</summary>
    public class Image : Resource
    {
        /// <summary>
        /// Gives height 0 and a transparent pixel for any coordinate, with no bounds or lock
        /// checks, unlike Godot, which returns the image's real data.
        /// </summary>
        public int GetHeight() => 0;
        public void Lock() { }
        public void Unlock() { }
        public Color GetPixel(int x, int y) => new Color(0, 0, 0, 0);
    }

    public class Material : Resource { }
    public class ShaderMaterial : Material { }
    public class Theme : Resource { }

    public static class VisualServer
    {
        public static Color DefaultClearColor { get; private set; }
        public static void SetDefaultClearColor(Color color) => DefaultClearColor = color;
    }
}
