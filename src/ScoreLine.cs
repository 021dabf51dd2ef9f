/*
 * Leaderboard row that writes rank, name and score into three labels, and toggles a `Highlight`
 * child.
 */
using Godot;

public class ScoreLine : HBoxContainer
{
    public override void _Ready() { }

    public void SetData(int rank, string name, int score)
    {
        var placeLabel = GetNode<Label>("PlaceLabel");
        var nameLabel = GetNode<Label>("NameLabel");
        var scoreLabel = GetNode<Label>("ScoreLabel");

        // Rank 3 shows as "3.".
        placeLabel.Text = rank + ".";
        nameLabel.Text = name;
        scoreLabel.Text = "" + score;
    }

    public void highlight(bool highlight)
    {
        this.GetNode<Control>("Highlight").Visible = highlight;
    }
}
