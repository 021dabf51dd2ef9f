/*
 * Draws a one-segment bolt between two points and fades it out. _Ready caches the child nodes p1,
 * p2 and line. setupLine, called after _Ready, places them and tints the node. addTween then
 * queues the fade and marker growth on a TweenGDX that the caller supplies.
 */
using Godot;
using BlockMerger;

public class Lightning : Node2D
{
    Node2D p1;
    Node2D p2;
    Line2D line;

    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        p1 = GetNode<Node2D>("p1");
        p2 = GetNode<Node2D>("p2");
        line = GetNode<Line2D>("line");
    }

    public void setupLine(Vector2 position1, Vector2 position2, Color color)
    {
        Modulate = color;

        p1.Position = position1;
        p2.Position = position2;

        line.Points = new Vector2[] { position1, position2 };
    }

    public void addTween(TweenGDX gdx, float duration = 0.5f)
    {
        gdx.beginParallel();
        // The fade starts from white, so once it applies it replaces the tint that setupLine set.
        gdx.InterpolateProperty(this, "modulate", Colors.White, Colors.Transparent, duration, Tween.TransitionType.Quad, Tween.EaseType.InOut, 0f);
        // Both markers grow from 0.1 to 0.5 scale while the fade runs.
        gdx.InterpolateProperty(p1, "scale", new Vector2(0.1f, 0.1f), new Vector2(0.5f, 0.5f), duration, Tween.TransitionType.Quad, Tween.EaseType.Out, 0f);
        gdx.InterpolateProperty(p2, "scale", new Vector2(0.1f, 0.1f), new Vector2(0.5f, 0.5f), duration, Tween.TransitionType.Quad, Tween.EaseType.Out, 0f);
        gdx.endParallel();
    }
}
