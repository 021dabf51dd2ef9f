using Godot;

/// <summary>
/// The popup that asks for a name for a noteworthy score. Its save button is enabled only while the
/// name field holds a name; Main calls beginAdjusting when the popup has slid in and endAdjusting
/// before it slides out.
/// </summary>
public class EnterNamePanel : Control
{
    private LineEdit nameField;
    private Button saveScoreBtn;

    public override void _Ready()
    {
        nameField = GetNode<LineEdit>("%EnterNameTextField");
        saveScoreBtn = GetNode<Button>("%SaveScoreBtn");
        nameField.Connect("text_changed", this, nameof(onNameChanged));
    }

    public void onNameChanged(string newText)
    {
        saveScoreBtn.Disabled = newText.Trim().Length == 0;
    }

    public void beginAdjusting()
    {
        nameField.GrabFocus();
    }

    public void endAdjusting()
    {
        nameField.ReleaseFocus();
    }
}
