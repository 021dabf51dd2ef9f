using Godot;

/// <summary>
/// The pause menu, shown while the game is paused. Its buttons' signals (muteBtnPressed,
/// restartBtnPressed, debugUnlock, ...) reach Main as _on_PausePanel_&lt;signal&gt;; Main lists the
/// score summaries in listOfSummaries.
/// </summary>
public class PausePanel : Control
{
    public Control listOfSummaries;

    public override void _Ready()
    {
        listOfSummaries = GetNode<Control>("%ListOfSummaries");
        GetParent().Connect("pauseSignal", this, nameof(onPauseSignal));
    }

    public void onPauseSignal(bool paused)
    {
        Visible = paused;
    }
}
