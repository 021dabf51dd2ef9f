using Godot;
using Godot.Collections;

/// <summary>
/// The pause menu, shown while the game is paused. Each of its buttons emits its own signal
/// (muteBtnPressed, restartBtnPressed, debugUnlock, ...), which reaches Main as
/// _on_PausePanel_&lt;signal&gt;; the settings' toggle buttons and the cool button show what Main
/// sends back. Main lists the score summaries in listOfSummaries.
/// </summary>
public class PausePanel : Control
{
    [Signal] public delegate void muteBtnPressed();
    [Signal] public delegate void muteSfxBtnPressed();
    [Signal] public delegate void vibrateBtnPressed();
    [Signal] public delegate void fullscreenBtnPressed();
    [Signal] public delegate void coolBtnPressed();
    [Signal] public delegate void restartBtnPressed();
    [Signal] public delegate void likeBtnPressed();
    [Signal] public delegate void resetProgressBtnPressed();
    [Signal] public delegate void replayBtnPressed();
    [Signal] public delegate void mailingBtnPressed();
    [Signal] public delegate void debugUnlock();

    /// <summary>Each button with the signal it emits; the first four are the settings' toggles.</summary>
    private static readonly string[,] buttons =
    {
        { "MuteBtn", nameof(muteBtnPressed) }, { "MuteSfxBtn", nameof(muteSfxBtnPressed) },
        { "VibrateBtn", nameof(vibrateBtnPressed) }, { "FullscreenBtn", nameof(fullscreenBtnPressed) },
        { "CoolBtn", nameof(coolBtnPressed) }, { "RestartBtn", nameof(restartBtnPressed) },
        { "HeartBtn", nameof(likeBtnPressed) }, { "ResetProgressBtn", nameof(resetProgressBtnPressed) },
        { "ReplayBtn", nameof(replayBtnPressed) }, { "MailingBtn", nameof(mailingBtnPressed) },
        { "DebugUnlockBtn", nameof(debugUnlock) },
    };

    public Control listOfSummaries;

    public override void _Ready()
    {
        listOfSummaries = GetNode<Control>("%ListOfSummaries");
        for (int i = 0; i < buttons.GetLength(0); i++)
        {
            BaseButton button = GetNode<BaseButton>("%" + buttons[i, 0]);
            button.ToggleMode = i < 4;
            button.Connect("pressed", this, nameof(onButtonPressed), new Array { buttons[i, 1] });
        }
        Node main = GetParent();
        main.Connect("pauseSignal", this, nameof(onPauseSignal));
        main.Connect("muteSignal", this, nameof(onSettingSignal), new Array { "%MuteBtn" });
        main.Connect("muteSfxSignal", this, nameof(onSettingSignal), new Array { "%MuteSfxBtn" });
        main.Connect("vibrationSignal", this, nameof(onDeviceSettingSignal), new Array { "%VibrateBtn" });
        main.Connect("fullscreenSignal", this, nameof(onDeviceSettingSignal), new Array { "%FullscreenBtn" });
        main.Connect("updateCool", this, nameof(onUpdateCool));
    }

    public void onButtonPressed(string signal)
    {
        EmitSignal(signal);
    }

    public void onPauseSignal(bool paused)
    {
        Visible = paused;
    }

    public void onSettingSignal(bool enabled, bool effect, string button)
    {
        GetNode<BaseButton>(button).Pressed = enabled;
    }

    public void onDeviceSettingSignal(bool enabled, bool desktop, bool effect, string button)
    {
        GetNode<BaseButton>(button).Pressed = enabled;
    }

    public void onUpdateCool(Texture coolTexture)
    {
        GetNode<TextureButton>("%CoolBtn").TextureNormal = coolTexture;
    }
}
