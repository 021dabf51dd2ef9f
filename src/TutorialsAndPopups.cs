/*
 * Tutorial scenes and popups. TutLink2 builds a small demo board with its own game state and plays
 * hammer, lightning and freeze effects on a tween sequence. TutMerge2 cycles through example child
 * nodes on a timer. TutPopup is the frame that closes a tutorial and switches between the tutorial
 * and unlock titles. UnlockPopup shows progress toward the next unlock step, animates the score
 * bar with a tally countdown, and reports the result through buttonPressedEvent. TutMerge,
 * TutSize16, TutSize8, TutUndo and TutStrict have empty startAnimation bodies.
 */
using Godot;
using BlockMerger;
using System.Collections.Generic;
using Renvelin;
using Merge;
using BlockMerger.tutorial;
using static Godot.Tween;

/// <summary>
/// Glossary animation for linking and freezing. Two tesla hammers strike the ends of a two-point
/// linked block while a wand hits a single frozen block, then lightning, link and freeze effects
/// play and the blocks appear.
/// </summary>
public class TutLink2 : TutBase
{
    private float pause = 0.6f;
    private float longPause = 4f;
    private AnimationPlayer animationPlayerL1;
    private AnimationPlayer animationPlayerL2;
    private AnimationPlayer animationPlayerFreeze;

    private TileBlock blockMerge;
    private TileBlock blockFrozen;
    private Godot.Node2D board;

    public GridView gridView;
    public GameState fakeGameState;

    private Point point1 = new Point(0, 1);
    private Point point2 = new Point(2, 0);
    private Point point3 = new Point(4, 1);

    public override bool visibleInGlossary()
    {
        // Hidden from the glossary until link is unlocked, and whenever there is no Main instance.
        return Main.instance != null && Main.instance.configData.unlockedLink;
    }

    /// <summary>
    /// Runs on each replay. The board lookup, gridView and floor spawn happen every time, while the
    /// animation players, blocks and fake game state are created once.
    /// </summary>
    public override void startAnimation()
    {
        board = GetNode<Node2D>("AnimationContainer");
        gridView = new GridView(this, board);
        Visuals.spawnFloor(Visuals.spawnFloorNode(board), 0, 0, 5, 2);

        // The null check limits the signal connection and block setup to the first call, so
        // replays don't connect onAnimationFinished twice or spawn duplicate blocks.
        if (animationPlayerL1 == null)
        {
            animationPlayerL1 = GetNode<AnimationPlayer>("AnimationContainer/Hammering/AnimationPlayer");
            animationPlayerL1.Connect("animation_finished", this, nameof(onAnimationFinished));
            animationPlayerL2 = GetNode<AnimationPlayer>("AnimationContainer/Hammering2/AnimationPlayer");
            animationPlayerFreeze = GetNode<AnimationPlayer>("AnimationContainer/Hammering3/AnimationPlayer");


            // The merge block covers points (0,1) and (2,0) and lists both as connections, which
            // onAnimationFinished then joins with lightning.
            blockMerge = new TileBlock(new List<Point>() { point1, point2 }, null);
            blockMerge.id = 3;
            blockMerge.value = 2;
            blockMerge.connections = new List<Point>();
            blockMerge.connections.Add(point1);
            blockMerge.connections.Add(point2);
            // Map and value setup run only when spawnNodeIfNecessary returns true.
            if (blockMerge.spawnNodeIfNecessary(board))
            {
                blockMerge.updateTileMap();
                blockMerge.initBlockValue();
                blockMerge.tileNode.blinkingTimer = 9999;
            }

            blockFrozen = new TileBlock(new List<Point>() { point3 }, null);
            blockFrozen.frozen = true;
            blockFrozen.id = 4004;
            blockFrozen.value = 1;
            if (blockFrozen.spawnNodeIfNecessary(board))
            {
                blockFrozen.updateTileMap();
                blockFrozen.initBlockValue();
                blockFrozen.tileNode.blinkingTimer = 9999;
            }

            // The blocks are registered in a separate 5-wide centered game state rather than any
            // running game.
            fakeGameState = new GameState();
            fakeGameState.setCenteredGridSize(5);
            fakeGameState.addBlockDebug(blockMerge);
            fakeGameState.addBlockDebug(blockFrozen);

            // Each block's node goes to the pixel center of its face position via gridView, which
            // uses the default 32-pixel tile size.
            var position1 = gridView.gridToTilePos(blockMerge.getFaceCenterPosition());
            var position2 = gridView.gridToTilePos(blockFrozen.getFaceCenterPosition());

            blockMerge.tileNode.Position = position1;
            blockFrozen.tileNode.Position = position2;
        }

        // Each replay resets the three hammer nodes. Two show the tesla sprite over the link
        // endpoints and one shows the wand over the frozen block, all drawn above the blocks by
        // ZIndex 1.
        Node2D hammeringN = GetNode<Node2D>("AnimationContainer/Hammering");
        hammeringN.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
        hammeringN.GetNode<Sprite>("Hammer/TeslaSprite").Visible = true;
        hammeringN.GetNode<Sprite>("Hammer").Modulate = Colors.White;
        hammeringN.Position = gridView.gridToTilePos(point1);
        // The negative x scale mirrors the first hammer so it faces the opposite way.
        hammeringN.Scale = new Vector2(-1, 1);
        hammeringN.ZIndex = 1;

        Node2D hammeringN2 = GetNode<Node2D>("AnimationContainer/Hammering2");
        hammeringN2.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
        hammeringN2.GetNode<Sprite>("Hammer/TeslaSprite").Visible = true;
        hammeringN2.GetNode<Sprite>("Hammer").Modulate = Colors.White;
        hammeringN2.Position = gridView.gridToTilePos(point2);
        hammeringN2.ZIndex = 1;

        Node2D hammeringN3 = GetNode<Node2D>("AnimationContainer/Hammering3");
        hammeringN3.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
        hammeringN3.GetNode<Sprite>("Hammer/WandSprite").Visible = true;
        hammeringN3.GetNode<Sprite>("Hammer").Modulate = Colors.White;
        hammeringN3.Position = gridView.gridToTilePos(point3);
        hammeringN3.ZIndex = 1;

        // Advance(0) applies each idle pose at once instead of waiting for the next frame.
        animationPlayerL1.Play("Idle2");
        animationPlayerL1.Advance(0);
        animationPlayerL2.Play("Idle2");
        animationPlayerL2.Advance(0);
        animationPlayerFreeze.Play("Idle");
        animationPlayerFreeze.Advance(0);

        // The blocks stay hidden until the strike finishes and onAnimationFinished reveals them.
        blockMerge.tileNode.Visible = false;
        blockFrozen.tileNode.Visible = false;

        // After a short pause, the sequence plays the strikes, the pre-freeze effect and the
        // worried face, waits longPause, then calls loopTutorialAnimation.
        var tweenOfAnimation = new TweenGDX(tween);
        tweenOfAnimation.beginSequence();
        tweenOfAnimation.pause(pause);
        tweenOfAnimation.InterpolateCallback(this, 0, nameof(playAnim), "Stab");
        tweenOfAnimation.InterpolateCallback(this, 0, nameof(playAnimF), "Hit");
        tweenOfAnimation.InterpolateCallback(this, 0.5f, nameof(preFreeze));
        tweenOfAnimation.InterpolateCallback(blockFrozen.tileNode, 0, "faceWorried");
        tweenOfAnimation.pause(longPause);
        tweenOfAnimation.InterpolateCallback(this, 0, "loopTutorialAnimation");
        tweenOfAnimation.endSequence();
        tweenOfAnimation.start();
    }

    public void playAnim(string animationName)
    {
        animationPlayerL1.Play(animationName);
        animationPlayerL2.Play(animationName);
    }


    public void playAnimF(string animationName)
    {
        animationPlayerFreeze.Play(animationName);
    }

    public void preFreeze()
    {
        Visuals.preFreezeEffect(blockFrozen, board);
    }

    /// <summary>
    /// Connected only to the first link hammer's player in startAnimation, so its finishing Stab
    /// triggers the payoff: lightning between the two link points, the link and freeze effects, a
    /// scared face, the blocks becoming visible and all three hammers fading.
    /// </summary>
    public void onAnimationFinished(string animationName)
    {
        if (animationName == "Stab" || animationName == "Hit")
        {
            TweenGDX tween = new TweenGDX(this.tween);
            Visuals.linkLightning(gridView, point1, point2, board, tween);
            tween.start();
            Visuals.linkEffect(blockMerge, gridView, board);
            Visuals.freezeEffect(blockFrozen, board);
            blockFrozen.tileNode.faceScared();
            blockMerge.tileNode.Visible = true;
            blockFrozen.tileNode.Visible = true;
            animationPlayerL1.Play("Fade");
            animationPlayerL2.Play("Fade");
            animationPlayerFreeze.Play("Fade");

        }


    }

}
public class TutMerge : TutBase
{
    public override void startAnimation()
    {

    }
}

public class TutMerge2 : TutBase
{
    private float showDuration = 0.5f;
    private int maxIndex = 5;

    private float timer;
    private int currentIndex;

    private List<Node2D> nodes = new List<Node2D>();

    public override bool visibleInGlossary()
    {
        return Main.instance != null && Main.instance.configData.highestMerge >= 2;
    }

    public override void startAnimation()
    {
        nodes.Clear();
        // Collects child nodes ex1 through ex5, so nodes holds maxIndex entries.
        for (int i = 1; i <= maxIndex; i++)
        {
            nodes.Add(GetNode<Node2D>("ex" + i));
        }

        // Starts on the second example, index 1, rather than the first.
        currentIndex = 1;
        for (int i = 0; i < nodes.Count; i++)
        {
            nodes[i].Visible = (i == currentIndex);
        }
    }

    public override void _Process(float delta)
    {
        base._Process(delta);

        timer += delta;
        // Every showDuration seconds (0.5) the next example is shown; with 5 nodes the index runs
        // 1, 2, 3, 4, 0, 1 and so on.
        if (timer >= showDuration)
        {
            // When conditionalShow is set, glossary visibility is rechecked on each tick, so the
            // panel appears once highestMerge reaches 2.
            if (conditionalShow)
            {
                Visible = visibleInGlossary();
            }

            // The timer is reset to 0 rather than reduced, so any overshoot past showDuration is
            // dropped.
            timer = 0;

            currentIndex++;
            currentIndex %= nodes.Count;
            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].Visible = (i == currentIndex);
            }
        }
    }

}

/// <summary>
/// Popup frame for a tutorial. Its close button emits closePopup, and updateTitle chooses between
/// the tutorial and unlock title containers.
/// </summary>
public class TutPopup : Control
{
    [Signal]
    public delegate void closePopup();

    public Node2D get2DNode()
    {
        return GetNode<Node2D>("Panel/AnimationContainer");
    }


    public void _on_CloseTutorial_pressed()
    {
        EmitSignal(nameof(closePopup));
    }

    public void updateTitle(bool isUnlock)
    {
        if (isUnlock)
        {
            GetNode<Control>("VBoxContainer/TitlePanel/TutorialContainer").Visible = false;
            GetNode<Control>("VBoxContainer/TitlePanel/UnlockContainer").Visible = true;
        }
        else
        {
            GetNode<Control>("VBoxContainer/TitlePanel/TutorialContainer").Visible = true;
            GetNode<Control>("VBoxContainer/TitlePanel/UnlockContainer").Visible = false;
        }
    }

    public void _on_button_down()
    {
        Main.instance.soundFx.play("click.ogg", 0.8f);
    }
}

public class TutSize16 : TutBase
{
    public override void startAnimation()
    {

    }
}

public class TutSize8 : TutBase
{
    public override void startAnimation()
    {
    }
}

public class TutUndo : TutBase
{
    public override void startAnimation()
    {

    }
}

public class TutStrict : TutBase
{
    public override void startAnimation()
    {

    }
    public override bool visibleInGlossary()
    {
        return Main.instance != null && Main.instance.configData.unlockedStrictMode && Main.instance.configData.growMode == 0;
    }
}

/// <summary>
/// Shows progress toward the next unlock step. setData must run before animate, because animate
/// relies on the willUnlock, allIsUnlocked, shownPoints and finalPoints values set there. The
/// button stays disabled until the animation's last callback enables it.
/// </summary>
public class UnlockPopup : PanelContainer
{
    public const float ANIMATION_PAUSE = 0.5f;
    public const float ANIMATION_DURATION = 0.3f;

    TextureRect icon;
    TextureProgress progressBar;
    Godot.Label label;
    Button button;
    Godot.Label progressLabel;
    /// <summary>
    /// Invoked without a null check when the button is pressed, so it must be assigned first.
    /// </summary>
    public boolEvent buttonPressedEvent;
    ConfigData.LadderStep currentStep;
    int shownPoints;
    public int finalPoints;
    bool willUnlock;
    bool allIsUnlocked;

    public Vector2 anchor;

    public delegate void boolEvent(bool flag, ConfigData.LadderStep ladderStep, int currentScore);

    public override void _Ready()
    {
        icon = GetNode<TextureRect>("VBoxContainer/Icon");
        progressBar = GetNode<TextureProgress>("VBoxContainer/ProgressBar");
        label = GetNode<Godot.Label>("VBoxContainer/MainLabel");
        button = GetNode<Button>("VBoxContainer/Button");
        progressLabel = GetNode<Godot.Label>("VBoxContainer/ProgressBar/Label");
        button.Connect("pressed", this, "buttonPressed");

        anchor = RectPosition;
    }


    public void focusButton()
    {
        button.GrabFocus();
    }


    public void setData(ConfigData configData, ConfigData.LadderStep ladderStep)
    {
        currentStep = ladderStep;

        // A null step switches the popup to the all-unlocked display.
        if (ladderStep == null)
        {
            setAllUnlocked(configData);
            return;
        }
        allIsUnlocked = false;

        icon.Texture = (Texture)GD.Load("res://" + ladderStep.icon + ".png");
        icon.RectScale = new Vector2(1, 1);

        progressBar.MaxValue = ladderStep.pointsToUnlock;
        // The bar's range runs from the previous step's threshold to this one's, and its value
        // starts at the current total score.
        progressBar.MinValue = ladderStep.pointsOfPrevious;
        progressBar.Value = configData.totalscore;
        shownPoints = configData.totalscore;

        // Example: totalscore 80, scoreLeftToAdd 50 and pointsToUnlock 100 give willUnlock true
        // and finalPoints 100. The pending score beyond the threshold is not shown in this step.
        willUnlock = configData.totalscore + configData.scoreLeftToAdd >= ladderStep.pointsToUnlock;
        finalPoints = Mathf.Min(configData.totalscore + configData.scoreLeftToAdd, ladderStep.pointsToUnlock);

        button.Disabled = true;
        button.Text = "...";
        label.Text = "Next Unlock at " + ladderStep.pointsToUnlock;
        progressLabel.Text = configData.totalscore + "/" + ladderStep.pointsToUnlock;
    }

    public void setAllUnlocked(ConfigData configData)
    {
        allIsUnlocked = true;

        icon.Texture = (Texture)GD.Load("res://gfx/menu/Checkmark.png");
        icon.RectScale = new Vector2(1, 1);

        // With min and max equal the bar has no range, and animate skips the bar in this state.
        progressBar.MaxValue = configData.totalscore;
        progressBar.MinValue = configData.totalscore;
        shownPoints = configData.totalscore;
        willUnlock = false;
        finalPoints = configData.totalscore + configData.scoreLeftToAdd;

        button.Disabled = true;
        button.Text = "";
        label.Text = "All Unlocked!";
        progressLabel.Text = configData.totalscore + "";
    }

    public void animate(TweenGDX gdx, GodotFuncWrapper extraTween, int currentTally)
    {
        gdx.beginSequence();
        gdx.pause(ANIMATION_PAUSE);

        // The sound, bar fill, label update and tally countdown run in parallel for
        // ANIMATION_DURATION, after ANIMATION_PAUSE.
        if (!allIsUnlocked)
        {
            gdx.beginParallel();
            if (willUnlock)
            {
                gdx.InterpolateCallback(Main.instance, 0, nameof(Main.instance.playSound), "fill_progress2.ogg");
            }
            else
            {
                gdx.InterpolateCallback(Main.instance, 0, nameof(Main.instance.playSound), "fill_progress3.ogg");
            }
            gdx.InterpolateProperty(progressBar, "value", progressBar.Value, finalPoints, ANIMATION_DURATION, TransitionType.Quad, EaseType.Out);
            gdx.InterpolateMethod(this, nameof(updateLabel), progressBar.Value, finalPoints, ANIMATION_DURATION, TransitionType.Quad, EaseType.Out);

            // extraTween counts currentTally down by the points moved into the bar. With
            // currentTally 50, shownPoints 80 and finalPoints 100, it goes from 50 to 30 while the
            // bar fills.
            gdx.InterpolateMethod(extraTween, nameof(GodotFuncWrapper.act), currentTally, (currentTally - (finalPoints - shownPoints)), ANIMATION_DURATION, TransitionType.Quad, EaseType.Out);
            gdx.endParallel();

            if (willUnlock)
            {
                gdx.InterpolateCallback(this, 0, nameof(showUnlock));
                // On unlock the icon grows to double size as the Claim button becomes available.
                gdx.InterpolateProperty(icon, "rect_scale", new Vector2(1, 1), new Vector2(2, 2), 0.2f, TransitionType.Back, EaseType.Out);
            }
            else
            {
                gdx.InterpolateCallback(this, 0, nameof(justGoOn));
            }
        }
        else
        {
            gdx.InterpolateCallback(this, 0, nameof(celebrateUnlockingEverything));
        }
        gdx.endSequence();
    }

    /// <summary>
    /// Driven by InterpolateMethod with the interpolated bar value. currentStep is null in the
    /// all-unlocked state, where only the total is shown.
    /// </summary>
    public void updateLabel(int value)
    {
        if (currentStep != null)
        {
            label.Text = "Next Unlock at " + currentStep.pointsToUnlock;
            progressLabel.Text = value + "/" + currentStep.pointsToUnlock;
        }
        else
        {
            progressLabel.Text = value + "";
        }
    }

    public void showUnlock()
    {
        button.Text = "Claim";
        button.Disabled = false;
    }

    public void justGoOn()
    {
        button.Text = "Continue";
        button.Disabled = false;
    }

    public void celebrateUnlockingEverything()
    {
        button.Text = "Neat!";
        button.Disabled = false;
    }

    private void buttonPressed()
    {
        // Reports willUnlock, the step and finalPoints; the receiver decides what Claim or
        // Continue does.
        buttonPressedEvent.Invoke(willUnlock, currentStep, finalPoints);
    }
}
