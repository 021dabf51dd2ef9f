using Godot;
using Godot.Collections;

/// <summary>
/// The title screen: shows the modes from ConfigData.titleScreenData, and tells Main which mode to
/// start (startTheGame) or to preview (changeMode), each with chosenMode and anchor.
/// </summary>
public class TitleScreenPanel : Control
{
    [Signal]
    public delegate void startTheGame(Dictionary titleScreenData);

    [Signal]
    public delegate void changeMode(Dictionary titleScreenData);

    public void setup(Dictionary data)
    {
        Array modes = (Array)data["modes"];
        for (int i = 0; i < modes.Count; i++)
        {
            Dictionary mode = (Dictionary)modes[i];
            string text = (string)mode["name"];
            if ((bool)mode["locked"])
            {
                text += " (LOCKED)";
            }
            else if ((bool)mode["new"])
            {
                text += " (NEW)";
            }
            GetNode<Label>("%ModeLabel" + i).Text = text;
        }

        Dictionary chosen = (Dictionary)modes[(int)data["currentMode"]];
        GetNode<Label>("%ChosenModeLabel").Text = "Mode: " + (string)chosen["name"];

        Button anchorToggle = GetNode<Button>("%AnchorToggle");
        anchorToggle.Visible = (bool)data["anchorUnlocked"];
        anchorToggle.ToggleMode = true;
        anchorToggle.Pressed = (bool)data["anchorEnabled"];
        anchorToggle.Text = "Anchor" + ((bool)data["anchorNew"] ? " (NEW)" : "");
    }

    public void focusButton()
    {
        GetNode<Button>("%StartBtn").GrabFocus();
    }
}
