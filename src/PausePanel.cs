using Godot;

/// <summary>
/// The pause menu. Its buttons' signals (muteBtnPressed, restartBtnPressed, debugUnlock, ...) reach
/// Main as _on_PausePanel_&lt;signal&gt;; Main lists the score summaries in listOfSummaries.
/// </summary>
public class PausePanel : Control
{
    public Control listOfSummaries;

    public override void _Ready()
    {
        listOfSummaries = GetNode<Control>("%ListOfSummaries");
    }
}
