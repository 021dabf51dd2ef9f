/*
 * Fills one summary row with the final score, the undo count, per-tool use counts and a
 * rank-and-name label, all found by unique node names. `setCategoryIdentifiers` hides the icon and
 * label pair of each tool not unlocked in the config. The static helpers choose icon textures from
 * an anchor count or a grow mode.
 */
using BlockMerger;
using Godot;

public class ScoreSummary : HBoxContainer
{
    public SaveState currentlyShown;

    public void updateScore(ScoreGameList.ScoreVector scoreVector, GameState gameState, int rank, string name)
    {
        var scoreLabel = this.GetNode<Label>("%ScoreLabel");
        var undoLabel = this.GetNode<Label>("%UndoLabel");
        var hammerLabel = this.GetNode<Label>("%HammerLabel");
        var freezeLabel = this.GetNode<Label>("%FreezeLabel");
        var linkLabel = this.GetNode<Label>("%LinkLabel");
        var nameLabel = this.GetNode<Label>("%NameLabel");

        scoreLabel.Text = scoreVector.finalScore + "";
        undoLabel.Text = gameState.undosUsed + "";
        // The hammer count is looked up with `Main.HAMMER_BUTTON_TOOL`, while freeze and link use
        // `Main.Tool` members directly.
        hammerLabel.Text = gameState.toolUsedCount(Main.HAMMER_BUTTON_TOOL) + "";
        freezeLabel.Text = gameState.toolUsedCount(Main.Tool.FREEZE) + "";
        linkLabel.Text = gameState.toolUsedCount(Main.Tool.LINK) + "";

        // A leading space comes first, so rank 2 reads " 2. " before the name.
        nameLabel.Text = " " + rank + ". " + name;
    }

    public Node2D getGridContainer()
    {
        return this.GetNode<Node2D>("PanelContainer/Node2D");
    }

    public void setCategoryIdentifiers(SaveState saveState, Merge.ConfigData configData)
    {
        var hammerIcon = this.GetNode<Control>("%HammerIcon");
        var hammerLabel = this.GetNode<Label>("%HammerLabel");
        var freezeIcon = this.GetNode<Control>("%FreezeIcon");
        var freezeLabel = this.GetNode<Label>("%FreezeLabel");
        var linkIcon = this.GetNode<Control>("%LinkIcon");
        var linkLabel = this.GetNode<Label>("%LinkLabel");

        // Each tool's icon and count label share one unlock flag, so they appear and disappear
        // together.
        hammerIcon.Visible = configData.unlockedPickaxe;
        hammerLabel.Visible = configData.unlockedPickaxe;
        freezeIcon.Visible = configData.unlockedFreeze;
        freezeLabel.Visible = configData.unlockedFreeze;
        linkIcon.Visible = configData.unlockedLink;
        linkLabel.Visible = configData.unlockedLink;
    }

    public static Texture anchorTex(int anchorCount)
    {
        // Zero anchors gives the `icons18` texture, and any other count gives the anchor texture.
        return anchorCount == 0
            ? GD.Load<Texture>("res://gfx/menu/icons18.png")
            : GD.Load<Texture>("res://gfx/menu/Anchor.png");
    }

    public static Texture gamemodeTex(int growMode)
    {
        return GD.Load<Texture>(gamemodeIconPath(growMode));
    }

    public static string gamemodeIconPath(int growMode)
    {
        // A grow mode of 1 maps to the Loose icon, and every other value maps to Strict.
        return growMode == 1 ? "res://gfx/menu/Loose.png" : "res://gfx/menu/Strict.png";
    }
}
