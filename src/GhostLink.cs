/*
 * Draws a tinted link between two points. _Ready caches the child nodes, and setupLine, valid only
 * after _Ready, places p1 and p2 and draws the segment into both lines.
 */
using Godot;

public class GhostLink : Node2D
{
    Node2D p1;
    Node2D p2;
    Line2D line;
    Line2D line2;

    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        p1 = GetNode<Node2D>("p1");
        p2 = GetNode<Node2D>("p2");
        line = GetNode<Line2D>("line");
        line2 = GetNode<Line2D>("line2");
    }

    public void setupLine(Vector2 position1, Vector2 position2, Color color)
    {
        Modulate = color;

        p1.Position = position1;
        p2.Position = position2;

        line.Points = new Vector2[] { position1, position2 };
        // line2 holds the same segment with its endpoints reversed.
        line2.Points = new Vector2[] { position2, position1 };
    }
}
