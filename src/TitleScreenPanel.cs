using Godot;
using Godot.Collections;

/// <summary>
/// The title screen: shows the modes from ConfigData.titleScreenData, and tells Main which mode to
/// start (startTheGame) or to preview (changeMode), each with chosenMode and anchor. A mode's button
/// (ModeBtn0, ModeBtn1) picks it unless it is locked, the anchor toggle switches the anchor, and the
/// start button starts the chosen mode.
/// </summary>
public class TitleScreenPanel : Control
{
    [Signal]
    public delegate void startTheGame(Dictionary titleScreenData);

    [Signal]
    public delegate void changeMode(Dictionary titleScreenData);

    private Array modes;
    private int chosenMode;

    public override void _Ready()
    {
        for (int i = 0; i < 2; i++)
        {
            GetNode<Button>("%ModeBtn" + i).Connect("pressed", this, nameof(onModeBtnPressed), new Array { i });
        }
        GetNode<Button>("%AnchorToggle").Connect("toggled", this, nameof(onAnchorToggled));
        GetNode<Button>("%StartBtn").Connect("pressed", this, nameof(onStartBtnPressed));
    }

    public void setup(Dictionary data)
    {
        modes = (Array)data["modes"];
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
            GetNode<Button>("%ModeBtn" + i).Disabled = (bool)mode["locked"];
        }

        choose((int)data["currentMode"]);

        Button anchorToggle = GetNode<Button>("%AnchorToggle");
        anchorToggle.Visible = (bool)data["anchorUnlocked"];
        anchorToggle.ToggleMode = true;
        anchorToggle.Pressed = (bool)data["anchorEnabled"];
        anchorToggle.Text = "Anchor" + ((bool)data["anchorNew"] ? " (NEW)" : "");
    }

    private void choose(int mode)
    {
        chosenMode = mode;
        Dictionary chosen = (Dictionary)modes[mode];
        GetNode<Label>("%ChosenModeLabel").Text = "Mode: " + (string)chosen["name"];
    }

    private Dictionary choice()
    {
        return new Dictionary { { "chosenMode", chosenMode }, { "anchor", GetNode<Button>("%AnchorToggle").Pressed } };
    }

    public void onModeBtnPressed(int mode)
    {
        choose(mode);
        EmitSignal(nameof(changeMode), choice());
    }

    public void onAnchorToggled(bool anchor)
    {
        EmitSignal(nameof(changeMode), choice());
    }

    public void onStartBtnPressed()
    {
        EmitSignal(nameof(startTheGame), choice());
    }

    public void focusButton()
    {
        GetNode<Button>("%StartBtn").GrabFocus();
    }
}
