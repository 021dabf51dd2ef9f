/*
 * Saves the panel's starting position in anchor when the node becomes ready.
 */
using Godot;

public class LeaderboardPopup : PanelContainer
{
	public Vector2 anchor;

	public override void _Ready()
	{
		anchor = RectPosition;
	}
}
