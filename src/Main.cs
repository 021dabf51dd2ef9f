/*
 * Main connects the gameplay model (a SaveState stack of GameStates) to everything the player sees
 * and hears: it draws boards, plays tween-driven animations and sound, routes input, and runs the
 * menus and score screens. Keyboard moves and tool confirmations copy the current GameState, apply
 * the change to the copy, push it onto saveState, and then call finalizeMove. finalizeMove queues
 * the animations on the shared `tween` and sets `animating`. _Process waits for that tween to
 * stop, then calls checkDeath, which may lead through the stuck screen into the result chain
 * SHOW_SCORE → ENTER_NAME/SHOW_LEADERBOARD → SHOW_UNLOCK → MAIN_MENU driven by changeUIState. Game
 * code reaches back through the static `instance` and the PresentationLayer interface, so _Ready
 * must run before any of it. Autosave, highscores and history are written through Storage, with
 * ConfigData holding unlocks and settings across games.
 */
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Renvelin;
using Merge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Implements PresentationLayer and registers itself as PresentationLayerSingleton.instance in
/// _Ready. Model code can then call getGameContainer, getGridView, getCurrentGameState and
/// makeSureGoldFxIsSpawned without holding a Main reference.
/// </summary>
public class Main : Control, PresentationLayer

{
    /// <summary>
    /// Set in _Ready. The static helpers copySaveState, copyGameState and makeSureGoldFxIsSpawned
    /// dereference it, so they can only work after the scene is ready.
    /// </summary>
    public static Main instance;
    public Node2D container;
    public Node2D extraContainer;
    public TileMap floorTilemap;
    public TileMap toolPreview;
    /// <summary>
    /// Ten duplicates of toolPreview that are added to the content node. highlightForHammer gives
    /// one of them to each split region of a pickaxe preview, in order, so regions can be tinted
    /// independently.
    /// </summary>
    public List<TileMap> toolPreviews;
    public Node2D fakeFloor;
    public Node2D objContainer;
    public Node2D particlesContainer;
    public Node2D particles2Container;
    public Button pauseButton;
    public Control pausePanel;
    /// <summary>
    /// Gameplay tween: move, merge, spawn and death-screen animations all go here. _Process treats
    /// "animating and this tween inactive" as the end of a move, so anything queued here delays the
    /// next move.
    /// </summary>
    public Tween tween;
    /// <summary>
    /// Drives only the stuck-screen overlay. Undo, tool toggling and ice breaking call StopAll on
    /// it, so a half-played overlay animation does not keep popping buttons in.
    /// </summary>
    public Tween tweenStuckScreen;
    /// <summary>
    /// Created in code rather than taken from the scene. It carries UI-only effects (intro zoom,
    /// hint button, confirm button pop, progress flight in normal moves), which must not hold back
    /// `animating`.
    /// </summary>
    public Tween nonGameplayTween;
    public Control bigHand;
    public Control tutorial;
    public SaveState saveState;
    public Control deathScreen;
    public Control scoreStuffScreen;
    public Light2D goldAmbientLight;
    public Button hammerBtn;
    public Button freezeBtn;
    public Button linkBtn;
    public CPUParticles2D hammerBtnGlow;
    public CPUParticles2D freezeBtnGlow;
    public CPUParticles2D linkBtnGlow;
    public ReferenceRect referenceRect;
    public Node2D workaroundNode;
    public Button showScoreBtn;
    public Control progressScreen;
    public Control stuckScreen;
    public Control HUD;
    public Control newsletterSignup;
    public Control enterNamePopup;
    public Button localGlobalFilterButton;
    public Button noUndoFilterButton;
    public Button noToolFilterButton;
    public BouncyButton coolButton;
    public ColorRect darkShade;
    public UnlockPopup unlockPopup;
    public LeaderboardPopup leaderboardPopup;
    public Control titleScreenPanel;
    public ProgressBar progressBarExtra;
    public Button hintBtn;
    /// <summary>
    /// While true, _Process leaves hintBtnScaleTarget to the tween in updateHintBtn instead of
    /// overwriting it with the idle sine pulse.
    /// </summary>
    public bool hintBtnTweenOverride;
    public float hintBtnScaleTarget;
    public float hintBtnScalePhase;
    public Label hintInfoLabel;
    public Control resultConfirmationPopup;
    public Control quitConfirmationPopup;
    /// <summary>
    /// Seed for the next fresh board. reset uses it and then draws a new one for non-prestige
    /// resets. updateTitleScreenBoardPreview passes the same value, so the title preview and the
    /// next game are reset from the same seed.
    /// </summary>
    public ulong nextSeedToUse;
    public TutPopup tutorialContainerNode;
    public TutBase tutorialSequence;
    public SoundFX soundFx;
    private HTTPRequest httpRequest;
    private MailingList mailingList;
    public ConfigData configData;
    private Cool cool;
    private bool historyLoaded;
    /// <summary>
    /// Key into the dictionaries returned by findListForHighscoreOfCategory. Its noUndo and noTool
    /// come from the pause-panel filter toggles, and its gameCategory is overwritten from
    /// configData before each lookup.
    /// </summary>
    private GameVariant leaderboardFilter;
    private bool showOnlineScores;
    /// <summary>
    /// Snapshot of the finished game, taken without Godot node references when the result is
    /// recorded. It receives the player's name later, and the leaderboard compares entries to it by
    /// reference to highlight the current run.
    /// </summary>
    private SaveState tempCopyOfLastPlayedSaveState;
    /// <summary>
    /// The variant and flag filled in by determinePlaceInLeaderboard. SHOW_LEADERBOARD uses them to
    /// decide whether to show the leaderboard at all and which list to display.
    /// </summary>
    private GameVariant noteworthyInVariant;
    private bool lastGameWasNoteworthy;
    /// <summary>
    /// Leaderboard lists produced while the place was determined. They are handed back to
    /// confirmAddingHighscore so the same computed lists are used when the score is actually
    /// inserted.
    /// </summary>
    private Dictionary<GameVariant, List<SaveState>> tempLeaderboardCache;
    public GridView gridView;
    public Label mainScoreCounter;
    /// <summary>
    /// Running total shown in mainScoreCounter. startDeathScreenAnimations zeroes it while building
    /// the tween, and each queued showScorePopupPoint callback adds to it during playback, so the
    /// counter climbs from 0 as the popups appear.
    /// </summary>
    public int scoreTally;
    /// <summary>
    /// Set when a move, tool use, ice break or death sequence starts. _Process clears it once
    /// `tween` goes inactive; while it is set, new moves and undo are refused.
    /// </summary>
    private bool animating;
    private float hammerShakingAnimationCounter;
    private int hammerShakingAnimationPos;
    /// <summary>
    /// True when no direction moves the board but frozen blocks exist. _Process then keeps running
    /// handleHammertimeAnimation to wiggle the frozen blocks as a hint to tap them.
    /// </summary>
    private bool promptToCleanupFrozenBlocks;
    /// <summary>
    /// Stays false until the intro zoom tween calls declareFinishedLoading. Both input handlers
    /// return early until then.
    /// </summary>
    private bool fullyLoaded;
    private bool paused;
    private bool gameOver;
    /// <summary>
    /// Active tool mode, or NONE. finalizeMove resets it only after the animations are queued,
    /// because mercilesslyHammerABlock still reads it.
    /// </summary>
    public Tool toolTime;
    /// <summary>
    /// Set after a tool action is finalized and cleared in _Process when the tool animation ends.
    /// While it is set, the tool buttons and undo stay disabled and toggleTool is ignored.
    /// </summary>
    public bool wasHammering;
    /// <summary>
    /// Whether a target cell has been chosen in the current tool mode. validToolUsageArguments
    /// returns false until it is set, which keeps the confirm button hidden.
    /// </summary>
    public bool pickedToolLocation;
    /// <summary>
    /// Origin block and cell of the pending tool use. hammeredBlock2 and hammerReleasePoint are the
    /// second end, which only matters for LINK and otherwise mirror the origin cell.
    /// </summary>
    public TileBlock hammeredBlock;
    public TileBlock hammeredBlock2;
    public Point hammeredPoint;
    public Point hammerReleasePoint;
    public TileBlock tappedBlock;
    public GhostLink ghostLink;
    public Point lastHammerHoverPoint;
    public TileBlock lastHammerHoverBlock;
    public Sprite hammerHoverHighlight;
    public UIState uiState;
    public bool cinematic;
    public bool waitForPress;
    public Node2D finalBlock;
    public Node2D hammerNode;
    public Node2D hammer2Node;

    /// <summary>
    /// Opened in the system browser by showMailingListSignup when EXHIBITION_MODE is off.
    /// </summary>
    private const string MAILINGLIST_LINK = "https://newsletter.example/subscribe?u=YOUR_LIST_USER_ID&id=YOUR_LIST_ID";
    /// <summary>
    /// Pixel size of one grid cell in unscaled container space. Positions are cell × 32, and half
    /// of it (16) is the offset used to centre odd-sized boards.
    /// </summary>
    public const int NATIVE_TILE_SIZE = 32;


    public List<Sprite> previews = new List<Sprite>();
    public List<Godot.Light2D> goldShines = new List<Godot.Light2D>();
    public const bool MOBILE_GOLD_ACCELEROMETER = true;
    public static Vector3 accelerometerSmoothed = Vector3.Zero;
    /// <summary>
    /// Fraction of the gap to the raw accelerometer reading closed each frame. A jump from 0 to 1
    /// reads 0.01 after one frame and about 0.63 after 100 frames (1 − 0.99¹⁰⁰).
    /// </summary>
    public static float ACCELEROMETER_SMOOTHING = 0.01f;
    /// <summary>
    /// Container scale is baseScale / calcGridScale(). For example, a grid scale of 2 draws the
    /// board at 2×, and 4 draws it at 1×.
    /// </summary>
    public static float baseScale = 4;
    /// <summary>
    /// Pool of floor sprites animated in when the grid grows. spawnAtLeastSoManyFloors only ever
    /// adds to it.
    /// </summary>
    private List<Sprite> fakeFloorTiles = new List<Sprite>();
    private ScoreGameList highScoreList = new ScoreGameList();
    private ScoreGameList historyGameList = new ScoreGameList();
    public MobileInput mobileInput = new MobileInput();

    private float animationDuration = 0.2f;
    private float spawnDuration = 0.2f;
    private float mergeAnimationDuration = 0.1f;
    private float scaleDuration = 1f;
    /// <summary>
    /// handleHammertimeAnimation waits hammerShakingAnimationInterval (1 s) before wiggling the
    /// first block, then wiggles the rest roughly every hammerShakingAnimationStep (0.05 s) until
    /// the list is exhausted, and then waits the full interval again.
    /// </summary>
    private float hammerShakingAnimationStep = 0.05f;
    private float hammerShakingAnimationInterval = 1f;

    // Tools.
    [Signal] private delegate void freezeNotif(bool notif);

    [Signal] private delegate void linkNotif(bool notif);

    [Signal] private delegate void restartNotif(bool notif);

    [Signal] private delegate void anythingNotif(bool notif);

    [Signal] private delegate void hammerNotif(bool notif);

    /// <summary>
    /// Connected in _Ready to dealWithHammerButtonInCinematic, which hides the HUD and tool scores
    /// while the flag is true.
    /// </summary>
    [Signal] private delegate void cinematicSignal(bool cinematic);

    /// <summary>
    /// Connected to propagatePauseSignalToStaticMethod and updateHighscoresWhenEnteringPause. It is
    /// emitted once in _Ready with the initial state and again on every pause change.
    /// </summary>
    [Signal] private delegate void pauseSignal(bool paused);

    /// <summary>
    /// The second argument is false for the silent broadcast at startup and true when the player
    /// toggles the setting.
    /// </summary>
    [Signal] private delegate void muteSignal(bool muted, bool effect);

    [Signal] private delegate void muteSfxSignal(bool muted, bool effect);

    [Signal]
    private delegate void showTitleScreen(bool enabled);

    /// <summary>
    /// `desktop` is passed as !isMobile(), so listeners can tell the platforms apart. `effect`
    /// follows the same startup/toggle rule as the mute signals.
    /// </summary>
    [Signal]
    private delegate void vibrationSignal(bool vibrationEnabled, bool desktop, bool effect);

    [Signal]
    private delegate void fullscreenSignal(bool fullscreenEnabled, bool desktop, bool effect);

    [Signal]
    private delegate void updateCool(Texture coolTexture);

    public Button hammerConfirmBtn;
    public Button undoBtn;

    /// <summary>
    /// Startup order matters here: node lookups, then a placeholder game state, then config, then
    /// reset. After that a saved game replaces the board if one loads, the initial signals are
    /// broadcast, and the intro zoom is started.
    /// </summary>
    public override void _Ready()
    {
        // Registered first because GameState.init(this) below and the static copy helpers use
        // these references.
        instance = this;
        PresentationLayerSingleton.instance = this;

        // Seeds Godot's global RNG, which drives the random spark offsets, token sway, floor
        // delays and the exhibition mailing-list roll.
        GD.Randomize();

        container = GetNode<Node2D>("content");
        extraContainer = GetNode<Node2D>("content/extra");
        fakeFloor = GetNode<Node2D>("content/fakefloor");
        floorTilemap = GetNode<TileMap>("content/floor");

        toolPreview = GetNode<TileMap>("content/toolpreview");

        // Ten independent copies let a pickaxe preview tint each split region differently. They
        // are added to `container`, so they follow its scale and offset.
        toolPreviews = new List<TileMap>();
        for (int i = 0; i < 10; i++)
        {
            TileMap currentToolPreview = (TileMap)toolPreview.Duplicate();
            container.AddChild(currentToolPreview);
            toolPreviews.Add(currentToolPreview);
        }

        objContainer = GetNode<Node2D>("content/objects");
        particlesContainer = GetNode<Node2D>("content/particles");
        particles2Container = GetNode<Node2D>("content/particles2");

        pauseButton = GetNode<Button>("%PauseBtn");
        pausePanel = GetNode<Control>("PausePanel");
        tween = GetNode<Tween>("Tween");
        tweenStuckScreen = GetNode<Tween>("TweenStuckScreen");
        // Adding it as a child is required for a Tween to process. It is never stopped by
        // RemoveAll on the gameplay tween, except in undo.
        nonGameplayTween = new Tween();
        AddChild(nonGameplayTween);
        bigHand = GetNode<Control>("HUD/BigHand");
        tutorial = GetNode<Control>("Tutorial");
        mainScoreCounter = GetNode<Label>("%MainScoreCounter");
        deathScreen = GetNode<Control>("HUD/DeathScreen");
        scoreStuffScreen = GetNode<Control>("HUD/ScoreStuff");
        goldAmbientLight = GetNode<Light2D>("content/goldambient");

        hammerBtn = GetNode<Button>("HUD/HammerBtn");
        freezeBtn = GetNode<Button>("HUD/FreezeBtn");
        linkBtn = GetNode<Button>("HUD/LinkBtn");

        showScoreBtn = GetNode<Button>("HUD/StuckScreen/ShowScoreBtn");
        stuckScreen = GetNode<Control>("HUD/StuckScreen");
        progressScreen = GetNode<Control>("ProgressScreen");

        hammerBtnGlow = GetNode<CPUParticles2D>("HUD/HammerBtn/Glow");
        freezeBtnGlow = GetNode<CPUParticles2D>("HUD/FreezeBtn/Glow");
        linkBtnGlow = GetNode<CPUParticles2D>("HUD/LinkBtn/Glow");

        hammerConfirmBtn = GetNode<Button>("HUD/HammerConfirmBtn");
        undoBtn = GetNode<Button>("HUD/UndoBtn");


        referenceRect = GetNode<ReferenceRect>("MarginContainer/SwipeArea");
        workaroundNode = GetNode<Node2D>("MarginContainer/SwipeArea/Workaround");

        gridView = new GridView(this, container, NATIVE_TILE_SIZE);
        httpRequest = GetNode<HTTPRequest>("HTTPRequest");

        HUD = GetNode<Control>("HUD");
        newsletterSignup = GetNode<Control>("HUD/NewsletterSignup");
        enterNamePopup = GetNode<Control>("%EnterNamePanel");

        localGlobalFilterButton = pausePanel.GetNode<Button>("%LocalGlobalFilterBtn");
        noUndoFilterButton = pausePanel.GetNode<Button>("%NoUndoFilterBtn");
        noToolFilterButton = pausePanel.GetNode<Button>("%NoToolFilterBtn");

        darkShade = GetNode<ColorRect>("HUD/DarkShade");
        // The node is fetched as a TextureButton and cast, so its script must be BouncyButton.
        // coolButtonDown and coolButtonUp then drive its spring scale.
        coolButton = (BouncyButton) pausePanel.GetNode<TextureButton>("%CoolBtn");
        coolButton.Connect("button_down", this, nameof(coolButtonDown));
        coolButton.Connect("button_up", this, nameof(coolButtonUp));
        
        unlockPopup = GetNode<UnlockPopup>("%UnlockPopup");
        leaderboardPopup = GetNode<LeaderboardPopup>("%LeaderboardPopup");

        titleScreenPanel = GetNode<Control>("%TitleScreenPanel");
        progressBarExtra = GetNode<ProgressBar>("%ProgressBarExtra");
        hintBtn = GetNode<Button>("%HintBtn");
        hintInfoLabel = GetNode<Label>("%HintInfoLabel");
        resultConfirmationPopup = GetNode<Control>("%ResultConfirmationPopup");
        quitConfirmationPopup = GetNode<Control>("%QuitConfirmPopup");

        // The unlock popup reports claim results back through this C# event rather than a Godot
        // signal.
        unlockPopup.buttonPressedEvent += unlockClaimButtonPressed;

        // Visible but transparent after reset. showGameStuckScreen fades its modulate in to dim
        // the board.
        darkShade.Visible = true;
        // One reusable link line kept hidden under the container; highlightForHammer shows it and
        // positions it for LINK previews.
        ghostLink = LoadResource<GhostLink>("fx/GhostLink.tscn");
        container.AddChild(ghostLink);
        ghostLink.Visible = false;


        bigHand.Visible = false;

        Node sfx = GetNode("sfx");
        soundFx = new SoundFX();
        soundFx.createAudioPlayers(sfx);

        TileBlock.initColors();
        VisualServer.SetDefaultClearColor(TileBlock.bgColor);
        httpRequest.Connect("request_completed", this, nameof(httpRequestCompleted));
        localGlobalFilterButton.Connect("toggled", this, nameof(on_localGlobalFilterButton_pressed));
        noUndoFilterButton.Connect("toggled", this, nameof(on_noUndoFilterButton_pressed));
        noToolFilterButton.Connect("toggled", this, nameof(on_noToolFilterButton_pressed));


        // A fresh SaveState with one empty GameState gives gameState() a current state for
        // updateAllUnlockableButtons and reset, before any save is loaded.
        saveState = new SaveState();
        GameState gameState = new GameState();
        gameState.init(this);
        saveState.pushNewState(gameState);
        // Dump savegame if necessary.
        if (DEBUG_DUMP)
        {
            ConfigSaver.DumpConfig();
        }

        // A missing or unreadable mailing file yields null, so an empty list is created instead.
        mailingList = Storage.loadFromFileRaw<MailingList>(MAILINGLIST) ?? new MailingList();
        configData = new ConfigData();
        // Set before LoadConfig. A loaded config can replace it, but a fresh install starts with
        // grow mode 1.
        configData.growMode = 1;
        ConfigSaver.LoadConfig(configData);
        configData.refreshFullscreen();
        configData.updateAudioBus();
        configData.updateGameplayConstants();
    
        // Picks the item shown on the cool button. Its image is sent through updateCool so
        // connected UI can display it.
        cool = Cool.getRandomCool(configData.rated);
        EmitSignal(nameof(updateCool), cool.loadImage());

        // Runs before the cinematic and pause connections below exist, so its cinematicSignal
        // emission does not yet reach dealWithHammerButtonInCinematic.
        updateAllUnlockableButtons();
        Connect(nameof(cinematicSignal), this, nameof(dealWithHammerButtonInCinematic));

        Connect(nameof(pauseSignal), this, nameof(propagatePauseSignalToStaticMethod));
        Connect(nameof(pauseSignal), this, nameof(updateHighscoresWhenEnteringPause));

        // reset builds a new board from nextSeedToUse. loadAutoSave then replaces it when a valid
        // autosave exists; if not, the title screen opens over the fresh board.
        reset();
        loadHighScore();
        if (!loadAutoSave())
        {
            instantlyOpenTitleScreen();
        }

        soundFx.playNextTrack(SoundFX.MUSIC_GROUP_GAMEPLAY);

        // Broadcasts the loaded settings once, with effect=false, so listeners can set their
        // initial look without playing feedback.
        EmitSignal(nameof(pauseSignal), paused);
        EmitSignal(nameof(muteSignal), configData.muted, false);
        EmitSignal(nameof(muteSfxSignal), configData.sfxMuted, false);
        EmitSignal(nameof(vibrationSignal), configData.vibrationEnabled, !isMobile(), false);
        EmitSignal(nameof(fullscreenSignal), configData.fullscreen, !isMobile(), false);

        // Stops Android's back button from quitting, so the request reaches _Notification, which
        // toggles the quit confirmation instead.
        GetTree().QuitOnGoBack = false;


        fixThemeForMobile();

        // Intro zoom: currentZoom starts at 0.2 and targetZoom tweens 0.2→1 over 0.2 s.
        // declareFinishedLoading runs at 0.3 s, and only then is input accepted.
        float targetZoomTime = 0.2f;
        float initialZoom = 0.2f;
        container.Set("currentZoom", initialZoom);
        nonGameplayTween.InterpolateProperty(container, "targetZoom", initialZoom, 1f, targetZoomTime,
            Tween.TransitionType.Quad, Tween.EaseType.In);
        nonGameplayTween.InterpolateCallback(this, targetZoomTime + 0.1f, nameof(declareFinishedLoading));

        nonGameplayTween.Start();
    }

    public void declareFinishedLoading()
    {
        fullyLoaded = true;
    }

    public void fixThemeForMobile()
    {
        // Swaps in the mobile theme. PropagateCall("update") asks every node in the tree to redraw
        // with it.
        if (isOnMobile())
        {
            Theme = GD.Load<Theme>("res://ui/mymobiletheme.tres");
            PropagateCall("update");
        }
    }


    public void propagatePauseSignalToStaticMethod(bool paused)
    {
        TutBase.onGamePaused(paused);
    }


    /// <summary>
    /// Queues a tutorial id for the hint button instead of opening it. It returns true only when
    /// something was queued, which lets reset know whether updateHintBtn has already run.
    /// </summary>
    public bool enqueueTutorialPopup(int tutorialMessage, bool alwaysShow)
    {
        if (configData.tutorialShouldBeShown(tutorialMessage) || alwaysShow)
        {
            configData.tutorialsPending.Add(tutorialMessage);
            updateHintBtn(true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The badge shows "!" for zero or one pending tutorial and the count from two up (three
    /// pending shows "3"). The button is hidden when nothing is pending.
    /// </summary>
    public void updateHintBtn(bool playSfx)
    {
        string countString = "!";
        if (configData.tutorialsPending.Count > 1)
        {
            countString = configData.tutorialsPending.Count.ToString();
        }

        hintInfoLabel.Text = countString;

        hintBtn.Visible = configData.tutorialsPending.Count > 0;
        hintBtnTweenOverride = true;
        // The override freezes the idle pulse while the sequence scales the button 1→3 (0.4 s) and
        // back 3→1 with a bounce (0.4 s). The trailing callback then clears the override. Starting
        // the phase at −π/2 makes the pulse resume at 1.2, first swinging down.
        hintBtnScalePhase = -Mathf.Pi/2f;
        TweenGDX tweenX = new TweenGDX(nonGameplayTween);
        tweenX.beginSequence();

        tweenX.InterpolateProperty(this, nameof(hintBtnScaleTarget), 1, 3, 0.4f, Tween.TransitionType.Quad,
            Tween.EaseType.Out);
        tweenX.InterpolateProperty(this, nameof(hintBtnScaleTarget), 3, 1, 0.4f, Tween.TransitionType.Bounce,
            Tween.EaseType.Out);

        tweenX.InterpolateCallback(this, 0, nameof(setHintBtnTweenOverride), false);

        tweenX.endSequence();
        tweenX.start();
        // The sound only plays for real additions (playSfx) and when the badge is actually
        // visible.
        if (playSfx && configData.tutorialsPending.Count > 0)
        {
            soundFx.play("poing2.ogg", 0.85f);
        }
    }

    public void setHintBtnTweenOverride(bool over)
    {
        hintBtnTweenOverride = over;
    }

    /// <summary>
    /// Maps a tutorial or unlock id to its scene name. Ids not listed fall through to "tut_merge".
    /// Nothing happens when the tutorial was already shown, unless alwaysShow is set.
    /// </summary>
    public void showTutorialPopup(int tutorialMessage, bool alwaysShow)
    {
        if (configData.tutorialShouldBeShown(tutorialMessage) || alwaysShow)
        {
            string sceneName = "tut_merge";
            if (tutorialMessage == ConfigData.TUT_SWIPE)
            {
                sceneName = "tut_swipe";
            }
            else if (tutorialMessage == ConfigData.TUT_UNDOS)
            {
                sceneName = "tut_undo";
            }
            else if (tutorialMessage == ConfigData.TUT_PEEEK)
            {
                sceneName = "tut_peek";
            }
            else if (tutorialMessage == ConfigData.TUT_PRIO1)
            {
                sceneName = "tut_tap";
            }
            else if (tutorialMessage == ConfigData.UNLOCK_PICKAXE)
            {
                sceneName = "tut_unlock_hammer";
            }
            else if (tutorialMessage == ConfigData.UNLOCK_FREEZE)
            {
                sceneName = "tut_unlock_freeze";
            }
            else if (tutorialMessage == ConfigData.UNLOCK_ANCHOR)
            {
                sceneName = "tut_unlock_anchor";
            }
            else if (tutorialMessage == ConfigData.UNLOCK_GOLD)
            {
                sceneName = "tut_unlock_gold";
            }
            else if (tutorialMessage == ConfigData.UNLOCK_SIZE8)
            {
                sceneName = "tut_unlock_size8";
            }
            else if (tutorialMessage == ConfigData.UNLOCK_SIZE16)
            {
                sceneName = "tut_unlock_size16";
            }
            else if (tutorialMessage == ConfigData.TUT_HAMER)
            {
                sceneName = "tut_hammer_1";
            }
            else if (tutorialMessage == ConfigData.TUT_FREZE)
            {
                sceneName = "tut_freeze_1";
            }
            else if (tutorialMessage == ConfigData.TUT_BREAK)
            {
                sceneName = "tut_freeze_2";
            }
            else if (tutorialMessage == ConfigData.TUT_MERG2)
            {
                sceneName = "tut_merge2";
            }
            else if (tutorialMessage == ConfigData.TUT_ANCHO)
            {
                sceneName = "tut_anchor";
            }
            else if (tutorialMessage == ConfigData.TUT_STRIC)
            {
                sceneName = "tut_strict";
            }
            else if (tutorialMessage == ConfigData.TUT_LINKS)
            {
                sceneName = "tut_link_1";
            }
            else if (tutorialMessage == ConfigData.TUT_LINK2)
            {
                sceneName = "tut_link_2";
            }
            
            
            showPopupByName(sceneName, tutorialMessage);
        }
    }


    /// <summary>
    /// Only one tutorial popup exists at a time: the previous container is freed before a new one
    /// is built. tutorialIndex is stored on the sequence so _on_CloseTutorial_pressed can mark it
    /// shown and pick the follow-up.
    /// </summary>
    public void showPopupByName(string tutSceneName, int tutorialMessage)
    {
        if (tutorialContainerNode != null)
        {
            tutorialContainerNode.QueueFree();
            tutorialContainerNode = null;
        }

        tutorial.Visible = true;
        tutorialContainerNode = GD.Load<PackedScene>("res://tutorial/tut_popup.tscn").Instance<TutPopup>();
        tutorialContainerNode.Connect("closePopup", this, nameof(_on_CloseTutorial_pressed));


        tutorialSequence = GD.Load<PackedScene>("res://tutorial/" + tutSceneName + ".tscn").Instance<TutBase>();

        tutorialSequence.onlyAnimateWhenPaused = false;
        tutorialSequence.tutorialIndex = tutorialMessage;
        // Negative ids get the alternative title variant through updateTitle(true).
        tutorialContainerNode.updateTitle(tutorialMessage < 0);

        tutorialContainerNode.GetNode<Control>("VBoxContainer/Panel").AddChild(tutorialSequence);
        tutorial.AddChild(tutorialContainerNode);
    }

    public void showGenericUnlockPopup(ConfigData.LadderStep ladderStep)
    {
        if (tutorialContainerNode != null)
        {
            tutorialContainerNode.QueueFree();
            tutorialContainerNode = null;
        }

        tutorial.Visible = true;
        tutorialContainerNode = GD.Load<PackedScene>("res://tutorial/tut_popup.tscn").Instance<TutPopup>();
        tutorialContainerNode.Connect("closePopup", this, nameof(_on_CloseTutorial_pressed));


        tutorialSequence = GD.Load<PackedScene>("res://tutorial/tut_unlock_base.tscn").Instance<TutBase>();

        tutorialSequence.onlyAnimateWhenPaused = false;
        tutorialSequence.tutorialIndex = ladderStep.tutorial;
        tutorialSequence.GetNode<TextureRect>("Icon").Texture = GD.Load<Texture>("res://" + ladderStep.icon + ".png");
        tutorialSequence.GetNode<TextureRect>("IconShadow1").Texture =
            GD.Load<Texture>("res://" + ladderStep.icon + ".png");
        tutorialSequence.GetNode<TextureRect>("IconShadow2").Texture =
            GD.Load<Texture>("res://" + ladderStep.icon + ".png");
        tutorialSequence.GetNode<TextureRect>("IconShadow3").Texture =
            GD.Load<Texture>("res://" + ladderStep.icon + ".png");
        tutorialSequence.GetNode<TextureRect>("IconShadow4").Texture =
            GD.Load<Texture>("res://" + ladderStep.icon + ".png");
        tutorialSequence.GetNode<Label>("Label").Text = ladderStep.unlockText();
        tutorialContainerNode.updateTitle(true);

        tutorialContainerNode.GetNode<Control>("VBoxContainer/Panel").AddChild(tutorialSequence);
        tutorial.AddChild(tutorialContainerNode);
    }


    public void _on_TitleScreenPanel_startTheGame(Godot.Collections.Dictionary titleScreenData)
    {
        // chosenMode 0 selects loose mode and 1 regular mode; any other value leaves the mode
        // unchanged. Anchor mode is only enabled when it is both requested and unlocked.
        int modifier = (int)titleScreenData["chosenMode"];
        int startModifier = 0;
        bool anchor = (bool)titleScreenData["anchor"];
        if (modifier == 0)
        {
            // Looosey goosey
            configData.setLooseyMode();
        }
        else if (modifier == 1)
        {
            // Regular
            configData.setRegularMode();
        }

        configData.setAnchorMode(anchor && configData.unlockedAnchorMode);
        startANewGame(startModifier);
    }

    /// <summary>
    /// growMode is the inverse of chosenMode: mode 0 stores growMode 1 and any other mode stores 0.
    /// anchorCount follows the checkbox directly, and the board preview is rebuilt to match.
    /// </summary>
    public void _on_TitleScreenPanel_changeMode(Godot.Collections.Dictionary titleScreenData)
    {
        int modifier = (int)titleScreenData["chosenMode"] == 0 ? 1 : 0;
        bool anchor = (bool)titleScreenData["anchor"];
        configData.growMode = modifier;
        configData.anchorCount = anchor ? 1 : 0;
        updateTitleScreenBoardPreview(modifier, anchor);
    }

    /// <summary>
    /// Rebuilds the title-screen board preview. Every child of the placeholder except TileMaps is
    /// freed, then a throwaway SaveState is reset with the pending seed and drawn statically.
    /// </summary>
    public void updateTitleScreenBoardPreview(int growMode, bool anchorEnabled)
    {
        Node2D titleScreenPlaceholder = GetNode<Node2D>("%PlaceholderForBoard");
        foreach (Node child in titleScreenPlaceholder.GetChildren())
        {
            if (!(child is TileMap))
            {
                child.QueueFree();
            }
        }


        SaveState gridPreviewSaveState = new SaveState();
        GameState gameState = new GameState();
        gridPreviewSaveState.pushNewState(gameState);
        gridPreviewSaveState.growMode = growMode;
        gridPreviewSaveState.startAnchor = anchorEnabled ? 1 : 0;
        gridPreviewSaveState.reset(false, true, nextSeedToUse);
        GridView previewGridView = new GridView(this, titleScreenPlaceholder, NATIVE_TILE_SIZE);

        updateVisualsStatic(gridPreviewSaveState.current(), titleScreenPlaceholder, previewGridView);
        titleScreenPlaceholder.GetNodeOrNull<TileMap>("floor").Modulate = TileBlock.floorColor2;

        // Odd heights are shifted up half a tile to stay centred. A height of 5, for example,
        // moves the placeholder to y = −16.
        if (gridPreviewSaveState.current().gridSize.y % 2 == 1)
        {
            titleScreenPlaceholder.Position = new Vector2(0, -NATIVE_TILE_SIZE / 2);
        }
        else
        {
            titleScreenPlaceholder.Position = new Vector2(0, 0);
        }
    }

    /// <summary>
    /// Each tool's "new" notification stays on until the tool has been used at least once.
    /// </summary>
    public void updateAllUnlockableButtons()
    {
        EmitSignal(nameof(hammerNotif), configData.pickaxesUsed <= 0);
        EmitSignal(nameof(freezeNotif), configData.freezesUsed <= 0);
        EmitSignal(nameof(linkNotif), configData.linksUsed <= 0);

        updateRetryNotif();

        EmitSignal(nameof(cinematicSignal), cinematic);
    }


    /// <summary>
    /// With prestige=false this starts a brand new game: it clears history and copies the current
    /// skill modifiers from configData into saveState. With prestige=true (after the final
    /// animation) those are kept and only the board is reset.
    /// </summary>
    public void reset(bool prestige = false)
    {
        tween.RemoveAll();

        if (!prestige)
        {
            saveState.clearHistory();
            // Copy skill modifiers.
            saveState.startSizeBonus = configData.sizeBonus;
            saveState.startGold = configData.goldCount;
            saveState.startAnchor = configData.anchorCount;
            saveState.growMode = configData.growMode;
        }

        clearExtras();

        // Frees the old board's nodes before saveState.reset builds the new state, so old block
        // visuals do not stay in objContainer.
        freeAllNodes();
        saveState.reset(prestige, true, nextSeedToUse);

        // Tools that are still locked are marked to be skipped in scoring. The same flags hide
        // their buttons and reward tokens.
        for (int i = 0; i < GameState.TOOL_LIST.Length; i++)
        {
            saveState.skipToolScore[i] = !configData.isToolUnlocked(GameState.TOOL_LIST[i]);
        }

        // When the swipe tutorial was not queued, the hint button is still refreshed (silently) so
        // its badge matches the pending list.
        if (!enqueueTutorialPopup(ConfigData.TUT_SWIPE, false))
        {
            updateHintBtn(false);
        }
        
        // The swipe-hint hand shows for the first games (gamesStarted up to 2) or always in
        // exhibition mode. Any move hides it in finalizeMove.
        if (EXHIBITION_MODE || configData.gamesStarted <= 2)
        {
            bigHand.Visible = true;
        }

        // Odd grid dimensions are offset by half a scaled tile so the board stays centred. For
        // example, width 5 at scale 2 gives x = −32, and an even width gives 0.
        container.Scale = calcTargetScale();
        container.Set("exxtraOffset",
            new Vector2(gameState().gridSize.x % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * container.Scale.x : 0,
                gameState().gridSize.y % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * container.Scale.y : 0));
        updateVisuals();

        mobileInput.reset();

        paused = false;
        gameOver = false;
        toolTime = Tool.NONE;
        wasHammering = false;

        deathScreen.Visible = false;
        stuckScreen.Visible = false;
        scoreStuffScreen.Visible = false;
        titleScreenPanel.Visible = false;
        unlockPopup.Visible = false;
        leaderboardPopup.Visible = false;
        enterNamePopup.Visible = false;
        resultConfirmationPopup.Visible = false;
        quitConfirmationPopup.Visible = false;

        darkShade.Modulate = Colors.Transparent;


        // Marks the fresh board as the oldest state undo may return to.
        saveState.preventUndoingBeyondThisPoint();

        // If we reset, we don't care about the notif until after the game.
        updateRetryNotif();

        despawnHammer();
        updateToolBtnVisibility();

        uiState = UIState.GAMEPLAY;
        EmitSignal(nameof(showTitleScreen), false);

        if (!prestige)
        {
            // A new seed is drawn only after a normal reset has used the old one, so the title
            // preview always shows the board the next game will get.
            nextSeedToUse = SaveState.generateNewSeed();
        }
    }

    /// <summary>
    /// Counts the game, clears "new" flags that can no longer apply to the chosen setup, and saves
    /// config. It stores startModifier before reset, then autosaves the new board.
    /// </summary>
    public void startANewGame(int startModifier)
    {
        configData.gamesStarted++;
        if (configData.growMode == 0)
        {
            // Cannot 'enable' strict mode if perma-disabled.
            configData.strictModeNew = false;
        }

        if (configData.anchorCount > 0)
        {
            // Cannot 'enable' anchor mode if perma-disabled.
            configData.anchorModeNew = false;
        }

        ConfigSaver.SaveConfig(configData);
        saveState.startModifier = startModifier;

        reset();
        saveAfterMove();
    }

    public GameState gameState()
    {
        return saveState.current();
    }


    /// <summary>
    /// Recomputes visibility, enabled state, token counts and glow for the three tool buttons, plus
    /// the confirm and undo buttons. It is called after nearly every state change.
    /// </summary>
    public void updateToolBtnVisibility()
    {
        bool showHammer = shouldShowHammerButton();
        bool showFreeze = shouldShowFreezeButton();
        bool showLink = shouldShowLinkButton();


        hammerBtn.Visible = showHammer;
        hammerBtn.RectScale = Vector2.One;
        hammerBtn.Disabled = shouldDisableHammerButton();
        hammerBtnGlow.Visible = toolTime == HAMMER_BUTTON_TOOL;

        freezeBtn.Visible = showFreeze;
        freezeBtn.RectScale = Vector2.One;
        freezeBtn.Disabled = shouldDisableFreezeButton();
        freezeBtnGlow.Visible = toolTime == Tool.FREEZE;

        linkBtn.Visible = showLink;
        linkBtn.RectScale = Vector2.One;
        linkBtn.Disabled = shouldDisableLinkButton();
        linkBtnGlow.Visible = toolTime == Tool.LINK;

        undoBtn.ThemeTypeVariation = "DisableAbleButton";
        hammerBtn.ThemeTypeVariation = "DisableAbleButton";
        freezeBtn.ThemeTypeVariation = "DisableAbleButton";
        linkBtn.ThemeTypeVariation = "DisableAbleButton";


        // Picks the background for the button row. btnBg1 appears with only the hammer, btnBg2
        // with hammer and freeze, and btnBg3 when all three show. Freeze or link without the
        // hammer shows none.
        bool anyHammer = showHammer;
        bool anyFreeze = showHammer && showFreeze;
        bool anyLink = showHammer && showFreeze && showLink;


        GetNode<CanvasItem>("HUD/btnBg1").Visible = anyHammer && !anyFreeze;
        GetNode<CanvasItem>("HUD/btnBg2").Visible = anyFreeze && !anyLink;
        GetNode<CanvasItem>("HUD/btnBg3").Visible = anyLink;

        GetNode<Control>("%ToolLabel1").Visible = showHammer;
        GetNode<Control>("%ToolLabel2").Visible = showFreeze;
        GetNode<Control>("%ToolLabel3").Visible = showLink;

        // Labels dim to half white when no tokens of that tool are left.
        GetNode<Control>("%ToolLabel1").Modulate = gameState().unusedToolTokens(HAMMER_BUTTON_TOOL) > 0
            ? Colors.White
            : Colors.White / 2;
        GetNode<Control>("%ToolLabel2").Modulate =
            gameState().unusedToolTokens(Tool.FREEZE) > 0 ? Colors.White : Colors.White / 2;
        GetNode<Control>("%ToolLabel3").Modulate =
            gameState().unusedToolTokens(Tool.LINK) > 0 ? Colors.White : Colors.White / 2;

        GetNode<RichTextLabel>("%ToolLabel1").BbcodeText =
            "[center]" + gameState().unusedToolTokens(HAMMER_BUTTON_TOOL) + "[img]res://gfx/menu/gem1.png";
        GetNode<RichTextLabel>("%ToolLabel2").BbcodeText =
            "[center]" + gameState().unusedToolTokens(Tool.FREEZE) + "[img]res://gfx/menu/gem2.png";
        GetNode<RichTextLabel>("%ToolLabel3").BbcodeText =
            "[center]" + gameState().unusedToolTokens(Tool.LINK) + "[img]res://gfx/menu/gem3.png";

        // The confirm button only appears once a valid target is chosen. Each call restarts its
        // elastic pop from zero scale.
        hammerConfirmBtn.Visible = validToolUsageArguments(hammeredPoint, hammeredBlock, hammerReleasePoint);
        if (hammerConfirmBtn.Visible)
        {
            hammerConfirmBtn.RectScale = new Vector2(1.2f, 1.2f);
            nonGameplayTween.InterpolateProperty(hammerConfirmBtn, "rect_scale", Vector2.Zero, Vector2.One, 0.5f,
                Tween.TransitionType.Elastic, Tween.EaseType.Out);
            nonGameplayTween.Start();
        }

        updateUndoButtonVisuals();
    }

    /// <summary>
    /// Undo is shown once the game has a move or an earlier undo and undos are unlocked, but not in
    /// cinematics or after game over. It is disabled while a tool mode or tool animation is active,
    /// or when saveState allows no undo.
    /// </summary>
    public void updateUndoButtonVisuals()
    {
        bool showUndoButton = !cinematic && (gameState().moveCounter > 0 || gameState().undosUsed > 0) &&
                              !gameOver && configData.unlockedUndos > 0;
        undoBtn.Disabled = !canUndo() || (toolTime != Tool.NONE || wasHammering);
        undoBtn.RectScale = Vector2.One;
        undoBtn.Visible = showUndoButton;
        GetNode<CanvasItem>("HUD/btnBgUndo").Visible = showUndoButton;
        GetNode<RichTextLabel>("HUD/CenterContainer/undoLabel").Visible = showUndoButton;

        GetNode<RichTextLabel>("HUD/CenterContainer/undoLabel").Modulate =
            canUndo() ? Colors.White : Colors.White / 2;


        GetNode<RichTextLabel>("HUD/CenterContainer/undoLabel").BbcodeText =
            "[center]" + saveState.availableUndos;
    }

    public void dealWithHammerButtonInCinematic(bool cinematic)
    {
        HUD.Visible = !cinematic;
        GetNode<Control>("%ToolScores").Visible = !cinematic;
    }


    /// <summary>
    /// Reports stuck when movePlayer, called with the final flag true for each of Point.DIRS,
    /// yields no valid move.
    /// </summary>
    public static bool isStuck(GameState gameState)
    {
        foreach (Point dir in Point.DIRS)
        {
            if (gameState.movePlayer(dir, false, default(Point), true).isValidMove())
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Redraws the floor and makes sure every block has a positioned node. Delay 0 hides new nodes
    /// until tween.Start runs their visibility callbacks.
    /// </summary>
    public void updateVisuals()
    {
        updateFloorInstantly();
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            spawnBlock(tileBlock, 0, false);
        }

        updateProgressBar();
        tween.Start();
    }

    /// <summary>
    /// Only nodes newly created by spawnNodeIfNecessary are hidden and revealed after `delay`.
    /// Existing nodes are just repositioned and refreshed.
    /// </summary>
    public void spawnBlock(TileBlock tileBlock, float delay, bool createSpawnEffect)
    {
        bool add = tileBlock.spawnNodeIfNecessary(objContainer);
        tileBlock.tileNode.Position = gridView.gridToTilePos(tileBlock.getFaceCenterPosition());
        tileBlock.updateTileMap();
        tileBlock.initBlockValue();

        if (add)
        {
            tileBlock.tileNode.Visible = false;
            tween.InterpolateCallback(this, delay, nameof(makeTileBlockVisible), tileBlock);

            // The spawn effect shrinks the block from 5× to 1× while it fades in over
            // spawnDuration. spawnEffect then adds particles and sound at the end.
            if (createSpawnEffect)
            {
                tileBlock.tileNode.ZIndex = 1;

                float scale = 5f;
                tween.InterpolateProperty(tileBlock.tileNode, "scale", new Vector2(scale, scale), new Vector2(1, 1),
                    spawnDuration,
                    Tween.TransitionType.Quad, Tween.EaseType.In, delay);
                tween.InterpolateProperty(tileBlock.tileNode, "modulate", Colors.Transparent, Colors.White,
                    spawnDuration,
                    Tween.TransitionType.Quad, Tween.EaseType.In, delay);

                tween.InterpolateCallback(this, delay + spawnDuration, nameof(spawnEffect), tileBlock);
            }
        }
    }

    public void spawnEffect(TileBlock tileBlock)
    {
        foreach (Point point in tileBlock.tiles)
        {
            var particles = Visuals.createSpawnParticles();
            particles.Position = (Vector2)point * NATIVE_TILE_SIZE + Vector2.One * NATIVE_TILE_SIZE / 2;
            particlesContainer.AddChild(particles);
        }

        // Larger blocks pop lower: one tile plays at pitch 1.0 and four tiles at 0.7.
        float pitch = (1f - (tileBlock.tiles.Count - 1) * 0.1f);
        playSound("pop2.ogg", pitch);
        tileBlock.tileNode.Visible = true;
        tileBlock.tileNode.ZIndex = 0;
        container.CallDeferred("shake", 5);
    }

    public void spawnMergeEffect(Vector2 point, Vector2 direction, TileBlock result)
    {
        Visuals.spawnMergeEffect(point, direction, result, gridView, particlesContainer);
    }

    public void makeTileBlockVisible(TileBlock tileBlock)
    {
        tileBlock.tileNode.Visible = true;
    }

    /// <summary>
    /// Rubble is placed half a tile inside the block's face centre and tinted with the block
    /// colour. The block node is then hidden.
    /// </summary>
    public void destroyEffect(TileBlock tileBlock)
    {
        Vector2 effectPosition = (tileBlock.getFaceCenterPosition() + Vector2.One * 0.5f) * NATIVE_TILE_SIZE;
        Color primaryColor = tileBlock.getColor(false);
        Visuals.hammerRubbleEffect(effectPosition, extraContainer, primaryColor);
        tileBlock.tileNode.Visible = false;
        playSound("knock.ogg");
        playSound("rumble1.ogg");
    }

    public void preFreezeEffect(TileBlock tileBlock, TileBlock frozenBlock)
    {
        Visuals.preFreezeEffect(frozenBlock, particlesContainer);
    }


    /// <summary>
    /// tileBlock may be null when an empty cell was frozen. In that case only the new ice block is
    /// spawned.
    /// </summary>
    public void freezeEffect(TileBlock tileBlock, TileBlock frozenBlock)
    {
        Visuals.freezeEffect(frozenBlock, extraContainer);
        if (tileBlock != null)
        {
            tileBlock.tileNode.Visible = false;
        }

        spawnBlock(frozenBlock, 0, false);
        playSound("freeze.ogg");
        playSound("rumble1.ogg");
    }


    public void goopEffect(TileBlock tileBlock, TileBlock frozenBlock)
    {
        foreach (Point point in tileBlock.tiles)
        {
            Vector2 effectPosition = ((Vector2)point + Vector2.One * 0.5f) * NATIVE_TILE_SIZE;
            CPUParticles2D particles = TileBlock.iceFx();
            particles.Position = effectPosition;
            particles.OneShot = true;
            particles.Amount = 16;
            particles.Emitting = true;
            extraContainer.AddChild(particles);
        }

        tileBlock.tileNode.Visible = false;
        spawnBlock(frozenBlock, 0, false);
        playSound("freeze.ogg");
        playSound("rumble1.ogg");
    }

    public void cutEffect(TileBlock tileBlock)
    {
        spawnBlock(tileBlock, 0, false);
    }

    /// <summary>
    /// For each tile whose left neighbour belongs to the same block, a cut particle rotated 90° is
    /// placed at the tile's left-edge midpoint. For each tile whose down neighbour belongs to the
    /// block, an unrotated particle is placed at (x + 0.5, y) tiles.
    /// </summary>
    public void cutEffectBig(TileBlock tileBlock)
    {
        foreach (Point point in tileBlock.tiles)
        {
            Point left = point + Point.LEFT;
            if (tileBlock.tiles.Contains(left))
            {
                Vector2 effectPosition = ((Vector2)point + Vector2.Down * 0.5f) * NATIVE_TILE_SIZE;
                CPUParticles2D particles = Visuals.createCutFx();
                particles.Position = effectPosition;
                particles.RotationDegrees = 90;
                extraContainer.AddChild(particles);
            }

            Point down = point + Point.DOWN;
            if (tileBlock.tiles.Contains(down))
            {
                Vector2 effectPosition = ((Vector2)point + Vector2.Right * 0.5f) * NATIVE_TILE_SIZE;
                CPUParticles2D particles = Visuals.createCutFx();
                particles.Position = effectPosition;
                extraContainer.AddChild(particles);
            }
        }

        tileBlock.tileNode.Visible = false;
    }

    /// <summary>
    /// Called once per destroyed block and once more for hammeredBlock. The rubble always appears
    /// at hammeredPoint. The knock sound plays only for the hammered block, while the rumble plays
    /// every time.
    /// </summary>
    public void pickaxeEffect(TileBlock tileBlock)
    {
        clearExtras();
        Vector2 effectPosition = ((Vector2)hammeredPoint + Vector2.One * 0.5f) * NATIVE_TILE_SIZE;
        Color primaryColor = Colors.White;
        if (tileBlock != null)
        {
            primaryColor = tileBlock.getColor(true);
            tileBlock.tileNode.Visible = false;
        }

        Visuals.hammerRubbleEffect(effectPosition, extraContainer, primaryColor);

        if (tileBlock == hammeredBlock)
        {
            playSound("knock.ogg");
        }

        playSound("rumble1.ogg");
    }


    /// <summary>
    /// Either source block may be null when the link started or ended on an empty cell; the
    /// resulting block is spawned either way.
    /// </summary>
    public void linkEffect(TileBlock block1, TileBlock block2, TileBlock linkResult)
    {
        Visuals.linkEffect(linkResult, gridView, particlesContainer);
        if (block1 != null)
        {
            block1.tileNode.Visible = false;
        }

        if (block2 != null)
        {
            block2.tileNode.Visible = false;
        }

        spawnBlock(linkResult, 0, false);
        playSound("pzztzum.ogg");
    }


    /// <summary>
    /// Turns a MoveResult into a queued tween timeline in this order: an optional progress-bar
    /// sequence for special merges, optional grid growth (twist 1) or cinematic start (twist 2),
    /// then block slides, goop swaps, merges and the dramatic ending.
    /// </summary>
    public void resolveMoveAnimations(MoveResult moveResult)
    {
        // Captured before checkTwist, which may change the grid. The difference from the grid size
        // afterwards is the number of new floor cells.
        Point newGridSize = gameState().gridSize;
        Point newGridPos = gameState().gridPos;
        int twistResult = gameState().checkTwist(moveResult);


        TweenGDX tween = new TweenGDX(this.tween);
        tween.beginSequence();

        // moveData.action 14 starts with a full 1 s pause. Other moves wait animationDuration,
        // except when twistResult is 2, which starts immediately.
        if (moveResult.moveData.action == 14)
        {
            tween.pause(1);
        }
        else if (twistResult != 2)
            tween.pause(animationDuration);


        float cutScreenRunUpTime = 0.5f;
        float cutScreenChangeTime = 0.5f;

        // In a plain move (twistResult 0), the progress sequence is redirected to nonGameplayTween
        // and started right away in the final else branch. The board animation then does not wait
        // for the flying sparks.
        if (moveResult.mergedAnySpecial() || moveResult.brokeAnySpecialBlock())
        {
            if (twistResult == 0)
            {
                tween.tween = nonGameplayTween;
            }

            ProgressBar progressBar = GetNode<ProgressBar>("%ProgressBar");
            Control progress = progressScreen.GetNode<Control>("MarginContainer/ProgressBar/Progress");
            double oldTargetTiles = progressBar.MaxValue;
            double oldCurTiles = progressBar.Value;
            int targetTiles = gameState().targetTiles();
            int currentTiles = gameState().specialTiles();


            float delay = 0.2f;
            float scaleTime = cutScreenRunUpTime + delay;
            float startTime = 0;

            tween.beginParallel();
            // For each merge that made a special block, the non-special input block's tiles each
            // launch a spark that flies to the progress marker.
            foreach (var mergeEvent in moveResult.mergedBlocks)
            {
                if (mergeEvent.mergeResult.isSpecial())
                {
                    TileBlock tileBlock = mergeEvent.block1;
                    if (tileBlock.isSpecial())
                    {
                        tileBlock = mergeEvent.block2;
                    }

                    foreach (Point point in tileBlock.tiles)
                    {
                        CPUParticles2D particles = Visuals.createSparkFx();
                        particles.GetNode<CPUParticles2D>("Sprite/inner").Restart();
                        particles.Visible = false;
                        particles2Container.AddChild(particles);

                        Vector2 effectPosition = gridView.gridToTilePos(point);
                        Vector2 globalEffectPosition = container.ToGlobal(effectPosition);
                        Vector2 globalTargetPosition = progress.GetGlobalRect().GetCenter();
                        // Horizontal jitter is ± a quarter of the filled bar width. For example, a
                        // 400 px bar at 30/60 gives ±50 px.
                        double lostBonusOfBar =
                            progressBar.GetGlobalRect().Size.x *
                            (oldCurTiles / oldTargetTiles);
                        float height = progressBar.GetGlobalRect().Size.y;
                        globalTargetPosition += Vector2.Left * (float)GD.RandRange(-lostBonusOfBar, lostBonusOfBar) / 4;
                        globalTargetPosition += Vector2.Up * (float)GD.RandRange(-height, height) / 4;

                        // Flight time is 0.5 s plus a random 0–0.2 s. scaleTime keeps the earliest
                        // landing time, so the bar flash starts when the first spark arrives.
                        float duration = (float)GD.RandRange(0, delay);
                        if ((duration + cutScreenRunUpTime) < scaleTime)
                        {
                            scaleTime = duration + cutScreenRunUpTime;
                        }

                        particles.GlobalPosition = globalEffectPosition;
                        tween.InterpolateCallback(particles, 0, "set", "visible", true);
                        tween.InterpolateProperty(particles, "global_position", globalEffectPosition,
                            globalTargetPosition, duration + cutScreenRunUpTime, Tween.TransitionType.Back,
                            Tween.EaseType.In);
                        tween.InterpolateCallback(particles, duration + cutScreenRunUpTime, "stop");
                        particles.Rotation = (float)((globalEffectPosition - globalTargetPosition).Angle() +
                                                     Math.PI / 2);

                        Sprite particle = particles.GetNode<Sprite>("Sprite");
                        particle.SelfModulate = Colors.White;
                        float off = (float)GD.RandRange(-50, 50);
                        particles.Modulate = mergeEvent.mergeResult.getColor(false) * 1.2f;
                        tween.InterpolateProperty(particle, "position", new Vector2(0, 0),
                            new Vector2(off, 0), duration + .4f,
                            Tween.TransitionType.Quad, Tween.EaseType.InOut);
                        tween.InterpolateProperty(particle, "position", new Vector2(off, 0),
                            new Vector2(0, 0), 0.2f,
                            Tween.TransitionType.Quad, Tween.EaseType.InOut, duration + .4f);
                        tween.InterpolateCallback(this, duration + cutScreenRunUpTime, nameof(playSound),
                            "bob1.ogg");
                        tween.InterpolateCallback(particle, duration + cutScreenRunUpTime, "set", "self_modulate",
                            Colors.Transparent);
                    }
                }

                // Queued once per merge event. The bar flashes from 8× white back to white over
                // 0.5 s, starting at scaleTime.
                startTime = 0.5f;
                tween.InterpolateProperty(progressBar, "modulate", Colors.White * 8, Colors.White, startTime,
                    Tween.TransitionType.Quad,
                    Tween.EaseType.Out, scaleTime);
            }

            tween.endParallel();

            // A pause of −startTime (0 when there were no merge events, otherwise −0.5) before the
            // bar-fill sequence.
            tween.pause(-startTime);
            tween.beginSequence();
            Label currentLabel = progressScreen.GetNode<Label>("MarginContainer/ProgressBar/Progress/Label");
            // Marker x = (barWidth × fill − markerWidth × scale / 2) / 2. With a 400 px bar, 30 of
            // 60 tiles and a 40 px marker, this gives (200 − 20) / 2 = 90.
            float posX = (progressBar.RectSize.x * (currentTiles / (float)oldTargetTiles) -
                          progress.RectSize.x * progress.RectScale.x / 2) / 2;
            float posX2 = (progressBar.RectSize.x * (currentTiles / (float)targetTiles) -
                           progress.RectSize.x * progress.RectScale.x / 2) / 2;
            Vector2 oldPos = new Vector2(posX, progressBar.RectSize.y / 2);
            Vector2 newPos = new Vector2(posX2, progressBar.RectSize.y / 2);
            Tween.EaseType easeType = Tween.EaseType.In;
            // Growth moves (twist 1) ease in so the fill leads into the resize; plain special
            // merges ease out.
            if (twistResult == 0) easeType = Tween.EaseType.Out;
            tween.beginParallel();
            tween.InterpolateProperty(progressBar, "value",
                moveResult.oldSpecialTiles, currentTiles,
                cutScreenChangeTime, Tween.TransitionType.Quad, easeType);
            tween.InterpolateProperty(progress, "rect_position",
                progress.RectPosition, oldPos, cutScreenChangeTime, Tween.TransitionType.Quad,
                easeType);
            tween.InterpolateMethod(new GodotFuncWrapper(delegate(float f)
                {
                    setLabelText(currentLabel, f, (float)oldTargetTiles);
                }), "act", moveResult.oldSpecialTiles,
                currentTiles,
                cutScreenChangeTime, Tween.TransitionType.Quad, easeType);
            tween.pause(0.1f);
            tween.endParallel();
            tween.endSequence();

            // Grid growth: spawn enough fake floor sprites, play the stacked "wow" pitches and
            // vibrate, rescale and recentre the container, pulse the zoom 1→1.2→1, and extend the
            // bar maximum if the target rose.
            if (twistResult == 1)
            {
                Vector2 targetScale = calcTargetScale();

                int floorCount = gameState().gridSize.x * gameState().gridSize.y -
                                 newGridSize.x * newGridSize.y;
                spawnAtLeastSoManyFloors(floorCount);
                int fakeFloorCounter = 0;
                float minFloorWait = -0.6f;
                float floorScaleTime = 0.4f;
                tween.InterpolateCallback(this, 0f, "playSound", "puing2.ogg", 1.5f);
                tween.InterpolateCallback(this, 0f, "playSound", "wow/wow-{0:00}.ogg", 0.8f);
                tween.InterpolateCallback(this, 0f, "playSound", "wow/wow-{0:00}.ogg", 0.85f);
                tween.InterpolateCallback(this, 0f, "playSound", "wow/wow-{0:00}.ogg", 0.9f);
                tween.InterpolateCallback(this, 0f, "playSound", "wow/wow-{0:00}.ogg", 0.95f);
                tween.InterpolateCallback(this, 0f, "playSound", "wow/wow-{0:00}.ogg", 1.05f);
                tween.InterpolateCallback(this, 0f, "playSound", "wow/wow-{0:00}.ogg", 1.1f);
                tween.InterpolateCallback(this, 0f, "vibrate", 100);

                var oldOffset = container.Get("exxtraOffset");
                Vector2 nOffset = new Vector2(
                    gameState().gridSize.x % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * targetScale.x : 0,
                    gameState().gridSize.y % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * targetScale.y : 0);
                tween.beginParallel();
                tween.InterpolateProperty(container, "scale", container.Scale, targetScale, scaleDuration,
                    Tween.TransitionType.Quart, Tween.EaseType.InOut);
                tween.InterpolateProperty(container, "exxtraOffset", oldOffset, nOffset, scaleDuration,
                    Tween.TransitionType.Quad, Tween.EaseType.InOut);


                tween.beginSequence();
                tween.InterpolateProperty(container, "targetZoom", 1f, 1.2f, scaleDuration / 2,
                    Tween.TransitionType.Quad, Tween.EaseType.In);
                tween.InterpolateProperty(container, "targetZoom", 1.2f, 1f, scaleDuration / 2,
                    Tween.TransitionType.Quad, Tween.EaseType.In);
                tween.endSequence();

                // The marker and maximum animate only when the target actually grew. Reward tokens
                // are hidden and one token flies to each tool that both earned a reward and is
                // unlocked and scored.
                if (progressBar.MaxValue < targetTiles)
                {
                    tween.beginParallel();
                    tween.InterpolateProperty(progress, "rect_scale", new Vector2(2, 2), Vector2.One,
                        scaleDuration, Tween.TransitionType.Back, Tween.EaseType.In);
                    tween.InterpolateProperty(progressBar, "max_value", progressBar.MaxValue, targetTiles,
                        scaleDuration, Tween.TransitionType.Quint, Tween.EaseType.InOut);
                    tween.InterpolateProperty(progressBarExtra, "max_value", progressBar.MaxValue, targetTiles,
                        scaleDuration, Tween.TransitionType.Quint, Tween.EaseType.InOut);
                    tween.InterpolateMethod(new GodotFuncWrapper(delegate(float f)
                        {
                            setLabelText(currentLabel, currentTiles, f);
                        }), "act", progressBar.MaxValue, targetTiles, scaleDuration, Tween.TransitionType.Quad,
                        Tween.EaseType.Out);
                    tween.InterpolateProperty(progress, "rect_position", oldPos, newPos, scaleDuration,
                        Tween.TransitionType.Quint, Tween.EaseType.InOut);
                    tween.endParallel();

                    Control rewardToken1 = progressScreen.GetNode<Control>("RewardToken1");
                    Control rewardToken2 = progressScreen.GetNode<Control>("RewardToken2");
                    Control rewardToken3 = progressScreen.GetNode<Control>("RewardToken3");
                    tween.InterpolateCallback(rewardToken1, 0f, "set", "visible", false);
                    tween.InterpolateCallback(rewardToken2, 0f, "set", "visible", false);
                    tween.InterpolateCallback(rewardToken3, 0f, "set", "visible", false);

                    if (moveResult.toolTokenChange.ContainsKey(HAMMER_BUTTON_TOOL) &&
                        configData.unlockedPickaxe && !saveState.skipToolScore[0])
                    {
                        Vector2 startPos = rewardToken1.GetGlobalRect().GetCenter();
                        Vector2 targetPos =
                            GetNode<Node2D>("%ToolScoreAnchor")
                                .GlobalPosition;
                        animateTokenFlyingUp(tween, startPos, targetPos, "token");
                    }

                    if (moveResult.toolTokenChange.ContainsKey(Tool.FREEZE) && configData.unlockedFreeze &&
                        !saveState.skipToolScore[1])
                    {
                        Vector2 startPos = rewardToken2.GetGlobalRect().GetCenter();
                        Vector2 targetPos = GetNode<Node2D>("%ToolScoreAnchor2").GlobalPosition;
                        animateTokenFlyingUp(tween, startPos, targetPos, "token2");
                    }

                    if (moveResult.toolTokenChange.ContainsKey(Tool.LINK) && configData.unlockedLink &&
                        !saveState.skipToolScore[2])
                    {
                        Vector2 startPos = rewardToken3.GetGlobalRect().GetCenter();
                        Vector2 targetPos = GetNode<Node2D>("%ToolScoreAnchor3").GlobalPosition;
                        animateTokenFlyingUp(tween, startPos, targetPos, "token3");
                    }
                    // The tool counters update when the tokens land, after scaleDuration.
                    tween.InterpolateCallback(this, scaleDuration, nameof(updateToolBtnVisibility));
                }

                tween.endParallel();

                tween.beginParallel();
                tween.InterpolateCallback(this, minFloorWait, "makeFakeFloorVisible", floorCount);
                // Each cell of the enlarged grid that lies outside the old rectangle gets its own
                // pooled fake floor sprite. It flies from the origin to its cell with a random
                // negative delay of up to minFloorWait.
                for (int x = gameState().gridStartX(); x < gameState().gridEndX(); x++)
                {
                    for (int y = gameState().gridStartY(); y < gameState().gridEndY(); y++)
                    {
                        if (x < newGridPos.x || x >= newGridPos.x + newGridSize.x ||
                            y < newGridPos.y || y >= newGridPos.y + newGridSize.y)
                        {
                            Sprite floorSprite = fakeFloorTiles[fakeFloorCounter];
                            var floorPosition = gridView.gridToTilePos(new Point(x, y));
                            floorSprite.Position = NATIVE_TILE_SIZE / 2 * Vector2.One;
                            tween.InterpolateProperty(floorSprite, "position", floorPosition * 0, floorPosition,
                                floorScaleTime, Tween.TransitionType.Back, Tween.EaseType.Out,
                                minFloorWait * GD.Randf());
                            fakeFloorCounter++;
                        }
                    }
                }

                tween.InterpolateCallback(this, 0f, nameof(updateRewardTokens));
                // After floorScaleTime, the fakes are hidden and the real floor tilemap is redrawn
                // for the new size.
                tween.InterpolateCallback(this, floorScaleTime, nameof(updateFloorInstantly));
                if (EXHIBITION_MODE && gameState().gridSize.x >= 16)
                {
                    tween.InterpolateCallback(this, floorScaleTime, nameof(showMailingListSignup));
                }

                tween.endParallel();
            }
            else if (twistResult == 2)
            {
                cinematic = true;
                EmitSignal(nameof(cinematicSignal), cinematic);
            }
            else
            {
                nonGameplayTween.Start();
                tween.tween = this.tween;
            }
        }

        tween.endSequence();

        // Tool actions are animated entirely by mercilesslyHammerABlock, so the return below skips
        // the slide and merge code.
        bool dramaticEnding = moveResult.twistResult == 2;
        if (moveResult.isToolAction())
        {
            mercilesslyHammerABlock(moveResult);
            return;
        }

        foreach (TileBlock spawnedFromMovement in moveResult.spawnedTiles)
        {
            float delayToUse = 0f;
            if (moveResult.spawnedExtraTiles.Contains(spawnedFromMovement))
            {
                // Blocks added by the growth wait for the whole progress and resize run: 0.5 + 0.5
                // + 1.0 = 2.0 s.
                delayToUse = cutScreenRunUpTime + cutScreenChangeTime + scaleDuration;
            }

            spawnBlock(spawnedFromMovement, delayToUse, true);
        }


        tween.beginSequence();
        tween.beginParallel();
        tween.InterpolateCallback(this, spawnDuration, nameof(hideAllPreviews));


        // Everything that moved has to move. Merging stuff has to merge too.
        foreach (var movingBlock in moveResult.movingBlocks)
        {
            TileBlock movingTileBlock = movingBlock.Value;
            movingTileBlock.tileNode.Scale = new Vector2(1, 1);
            movingTileBlock.tileNode.faceSliding();
            Vector2 mergeOffset = Vector2.Zero;
            // The primary merging block overshoots 4 px in the move direction, so the merge looks
            // like an impact.
            if (moveResult.isPrimaryMergingBlock(movingTileBlock.id))
            {
                mergeOffset = moveResult.direction * 4f;
            }

            tween.InterpolateProperty(movingTileBlock.tileNode, "position", movingTileBlock.tileNode.Position,
                gridView.gridToTilePos(movingTileBlock.getFaceCenterPosition()) + mergeOffset,
                animationDuration,
                Tween.TransitionType.Quad, Tween.EaseType.In);
            tween.InterpolateCallback(movingTileBlock.tileNode, animationDuration, "faceRelaxed");
        }


        // A gooped block is spawned when the slide ends, and its pre-goop version (looked up by
        // the same id in movingBlocks) is deleted at that moment.
        foreach (KeyValuePair<int, TileBlock> goopingBlock in moveResult.goopingBlocks)
        {
            spawnBlock(goopingBlock.Value, animationDuration, false);
            tween.InterpolateCallback(this, animationDuration, nameof(deleteBlock),
                moveResult.movingBlocks[goopingBlock.Key]);
        }


        tween.InterpolateCallback(this, animationDuration, nameof(blockMovementFinished));

        if (moveResult.mergeHappened && !dramaticEnding)
        {
            int maxSize = 0;
            foreach (MoveResult.MergeEvent mergeEvent in moveResult.mergedBlocks)
            {
                mergeEvent.block1.tileNode.faceRelaxed();
                mergeEvent.block2.tileNode.faceRelaxed();

                maxSize = Math.Max(maxSize, mergeEvent.block1.value);
                maxSize = Math.Max(maxSize, mergeEvent.block2.value);

                float pitch = mergeEvent.mergeResult.pitch();

                tween.InterpolateCallback(this, 0f, nameof(playSound), "schwiup_end.ogg", pitch);
                tween.InterpolateCallback(this, animationDuration, nameof(playSound), "click.ogg", pitch);
            }

            // The container is pushed by direction × the largest merging value × 1.5. A largest
            // value of 3 gives a push of 4.5.
            tween.InterpolateCallback(container, animationDuration, "push",
                moveResult.direction * maxSize * 1.5f);
        }

        tween.InterpolateCallback(this, animationDuration, nameof(stopAllTempParticleFX));

        // Dramatic ending: each merging pair first draws back 20 px apart over 1.3 s with anxious
        // faces, then snaps to its place in 0.1 s. The ohm drone starts and the gameplay music
        // stops.
        if (dramaticEnding)
        {
            tween.endParallel();
            tween.beginParallel();
            tween.InterpolateCallback(this, 0f, nameof(playSound), "schwiup_end.ogg");
            tween.InterpolateCallback(this, 0f, nameof(playSound), "dramatic.ogg");
            float duration = 1.3f;
            float runUp = 0.1f;

            foreach (MoveResult.MergeEvent mergeEvent in moveResult.mergedBlocks)
            {
                TileBlock block1 = mergeEvent.block1;
                TileBlock block2 = mergeEvent.block2;
                var block1Pos = block1.getFaceCenterPosition();
                var block2Pos = block2.getFaceCenterPosition();
                Vector2 runUpBlock1 = block1.tileNode.Position - moveResult.direction * 20f;
                Vector2 runUpBlock2 = block2.tileNode.Position + moveResult.direction * 20f;

                tween.beginSequence();
                tween.beginParallel();
                tween.InterpolateCallback(block1.tileNode, runUp, "faceAnxious");
                tween.InterpolateCallback(block2.tileNode, runUp, "faceAnxious");
                tween.InterpolateProperty(block1.tileNode, "position", block1.tileNode.Position, runUpBlock1, duration,
                    Tween.TransitionType.Quad, Tween.EaseType.Out);
                tween.InterpolateProperty(block2.tileNode, "position", block2.tileNode.Position, runUpBlock2, duration,
                    Tween.TransitionType.Quad, Tween.EaseType.Out);
                tween.endParallel();

                tween.beginParallel();
                tween.InterpolateProperty(block1.tileNode, "position", runUpBlock1,
                    gridView.gridToTilePos(block1Pos), runUp,
                    Tween.TransitionType.Quad, Tween.EaseType.In);
                tween.InterpolateCallback(block1.tileNode, runUp, "faceRelaxed");

                tween.InterpolateProperty(block2.tileNode, "position", runUpBlock2,
                    gridView.gridToTilePos(block2Pos), runUp,
                    Tween.TransitionType.Quad, Tween.EaseType.In);
                tween.InterpolateCallback(block2.tileNode, runUp, "faceRelaxed");

                tween.InterpolateCallback(this, runUp, nameof(playSound), "ohm/ohm_start.ogg");
                tween.InterpolateCallback(this, runUp, nameof(playSound), "ohm/ohm_loop.ogg");
                tween.InterpolateCallback(this, runUp, nameof(stopTrack), SoundFX.MUSIC_GROUP_GAMEPLAY);
                tween.endParallel();
                tween.endSequence();
            }

            tween.endParallel();
        }


        tween.beginParallel();


        // Explosion effect.

        float mergeAnimationDuration = animationDuration;
        // Faces slide together in 0.2 s normally, 0.1 s in the dramatic ending, and 0.05 s with
        // SIMPLE_VISUALS when nothing moved.
        if (dramaticEnding)
        {
            mergeAnimationDuration = 0.1f;
        }
        else if (SIMPLE_VISUALS && !moveResult.moveHappened)
        {
            mergeAnimationDuration = 0.05f;
        }

        foreach (MoveResult.MergeEvent mergeEvent in moveResult.mergedBlocks)
        {
            TileBlock block1 = mergeEvent.block1;
            TileBlock block2 = mergeEvent.block2;
            var block1Pos = block1.getFaceCenterPosition();
            var block2Pos = block2.getFaceCenterPosition();
            var block1PosNPoint = gridView.gridToTilePos(block1Pos);
            var block2PosNPoint = gridView.gridToTilePos(block2Pos);
            var resultPos = mergeEvent.mergeResult.getFaceCenterPosition();
            var resultNPoint = gridView.gridToTilePos(resultPos);

            // Each input block's face slides toward the merge result's face centre. Both inputs
            // are deleted when the slide ends, and the result is spawned, except in the dramatic
            // ending where the final block takes over.
            var faceTarget1 = resultNPoint - block1PosNPoint;
            var faceTarget2 = resultNPoint - block2PosNPoint;
            tween.InterpolateProperty(block1.tileNode.faceNode, "position",
                block1.tileNode.faceNode.Position, faceTarget1,
                mergeAnimationDuration,
                Tween.TransitionType.Quad, Tween.EaseType.In);
            tween.InterpolateProperty(block2.tileNode.faceNode, "position",
                block2.tileNode.faceNode.Position, faceTarget2,
                mergeAnimationDuration,
                Tween.TransitionType.Quad, Tween.EaseType.In);
            tween.InterpolateCallback(this, mergeAnimationDuration, nameof(deleteBlock),
                mergeEvent.block1);
            tween.InterpolateCallback(this, mergeAnimationDuration, nameof(deleteBlock),
                mergeEvent.block2);
            if (!dramaticEnding)
                spawnBlock(mergeEvent.mergeResult, mergeAnimationDuration, false);


            // A merge spark is placed on every tile of one block whose neighbour in the move
            // direction belongs to the other block, checked both ways.
            foreach (Point point in mergeEvent.block1.tiles)
            {
                if (mergeEvent.block2.contains(point + (Point)moveResult.direction))
                {
                    tween.InterpolateCallback(this, mergeAnimationDuration, nameof(spawnMergeEffect), (Vector2)point,
                        (Vector2)moveResult.direction, mergeEvent.mergeResult);
                }
            }

            foreach (Point point in mergeEvent.block2.tiles)
            {
                if (mergeEvent.block1.contains(point + (Point)moveResult.direction))
                {
                    tween.InterpolateCallback(this, mergeAnimationDuration, nameof(spawnMergeEffect), (Vector2)point,
                        (Vector2)moveResult.direction, mergeEvent.mergeResult);
                }
            }

            // Vibration grows with the result: value 3 gives 10 + 60 = 70 ms.
            tween.InterpolateCallback(this, mergeAnimationDuration, nameof(vibrate),
                10 + mergeEvent.mergeResult.value * 20);
        }

        if (dramaticEnding)
        {
            tween.endParallel();
            tween.InterpolateCallback(this, 0f, nameof(startFinalAnimationPart1));
        }


        // The peek tutorial is queued 0.3 s after the first ordinary merging move while it is
        // still unseen.
        if (twistResult == 0 && moveResult.moveHappened && moveResult.mergeHappened &&
            configData.tutorialShouldBeShown(ConfigData.TUT_PEEEK))
        {
            tween.InterpolateCallback(this, 0.3f, nameof(enqueueTutorialPopup), ConfigData.TUT_PEEEK, false);
        }
    }

    /// <summary>
    /// The token appears, sways sideways by a random ±50 px (0.8 s out, 0.2 s back) while flying to
    /// the target over scaleDuration, then plays a sound and stops its particles.
    /// </summary>
    public void animateTokenFlyingUp(TweenGDX tweener, Vector2 startPos, Vector2 targetPos, string sceneName)
    {
        var token = LoadResource<Node2D>("fx/" + sceneName + ".tscn");
        var offsetNode = token.GetNode<Node2D>("offset");
        particlesContainer.AddChild(token);
        token.GlobalPosition = startPos;
        token.Visible = false;

        float off = (float)GD.RandRange(-50, 50);
        tweener.beginSequence();
        tweener.InterpolateCallback(token, 0, "set", "visible", true);
        tweener.beginParallel();

        tweener.beginSequence();
        tweener.InterpolateProperty(offsetNode, "position", new Vector2(0, 0),
            new Vector2(off, 0), 0.8f,
            Tween.TransitionType.Quad, Tween.EaseType.InOut);
        tweener.InterpolateProperty(offsetNode, "position", new Vector2(off, 0),
            new Vector2(0, 0), 0.2f,
            Tween.TransitionType.Quad, Tween.EaseType.InOut);
        tweener.endSequence();

        tweener.InterpolateProperty(token, "global_position", startPos,
            targetPos, scaleDuration, Tween.TransitionType.Back,
            Tween.EaseType.In);
        tweener.endParallel();
        tweener.InterpolateCallback(this, 0, nameof(playSound), "poing.ogg");
        tweener.InterpolateCallback(token, 0, "stop");
        tweener.endSequence();
    }

    /// <summary>
    /// Sets the bar, marker and label instantly, without animation. The marker x is barWidth × fill
    /// / 2 − markerWidth × scale / 2; with 400 px, 30/60 and a 40 px marker, that is 100 − 20 = 80.
    /// </summary>
    public void updateProgressBar()
    {
        ProgressBar progressBar = GetNode<ProgressBar>("%ProgressBar");
        Control progress = progressScreen.GetNode<Control>("MarginContainer/ProgressBar/Progress");
        int maxValue = gameState().targetTiles();
        int curValue = gameState().specialTiles();
        progressBar.MaxValue = maxValue;
        progressBar.Value = curValue;
        progressBar.Modulate = Colors.White;
        progressBarExtra.MaxValue = maxValue;
        progressBarExtra.SelfModulate = Colors.Transparent;
        progress.GetNode<Label>("Label").Text = curValue + "/" + maxValue;

        float posX = progressBar.RectSize.x * ((float)curValue / (float)maxValue) / 2 -
                     progress.RectSize.x * progress.RectScale.x / 2;
        progress.RectPosition = new Vector2(posX, progressBar.RectSize.y / 2);


        updateRewardTokens();
    }


    /// <summary>
    /// Anchors are handed out in order to visible icons only. If just freeze and link rewards show,
    /// freeze takes anchor 1 and link anchor 2, and the reward label hides when none show.
    /// </summary>
    public void updateRewardTokens()
    {
        Dictionary<Tool, int> currentGrowRewards = gameState().currentGrowRewards();
        Control reward = progressScreen.GetNode<Control>("Reward");
        Control icon1 = progressScreen.GetNode<Control>("RewardToken1");
        Control icon2 = progressScreen.GetNode<Control>("RewardToken2");
        Control icon3 = progressScreen.GetNode<Control>("RewardToken3");
        Node2D anchorToToken1 = progressScreen.GetNode<Node2D>("TokenAnchor1");
        Node2D anchorToToken2 = progressScreen.GetNode<Node2D>("TokenAnchor2");
        Node2D anchorToToken3 = progressScreen.GetNode<Node2D>("TokenAnchor3");

        List<Node2D> anchorPoints = new List<Node2D>() { anchorToToken1, anchorToToken2, anchorToToken3 };
        List<Control> icons = new List<Control>() { icon1, icon2, icon3 };
        List<bool> visibilities = new List<bool>()
        {
            currentGrowRewards.ContainsKey(HAMMER_BUTTON_TOOL) && configData.unlockedPickaxe &&
            !saveState.skipToolScore[0],
            currentGrowRewards.ContainsKey(Tool.FREEZE) && configData.unlockedFreeze && !saveState.skipToolScore[1],
            currentGrowRewards.ContainsKey(Tool.LINK) && configData.unlockedLink && !saveState.skipToolScore[2]
        };

        bool anyVisible = false;
        for (int i = 0; i < icons.Count; i++)
        {
            icons[i].Visible = visibilities[i];
            // Hide when not used.

            if (visibilities[i])
            {
                // Take first available anchor point and remove it from the list so others can't take it.
                icons[i].RectPosition = anchorPoints[0].Position - (icons[i].RectSize / 2);
                anchorPoints.RemoveAt(0);
                anyVisible = true;
            }
        }

        reward.Visible = anyVisible;
    }

    /// <summary>
    /// Both numbers are truncated toward zero, so tween values such as 29.7 read as 29.
    /// </summary>
    public void setLabelText(Label label, float number, float outOfNumber)
    {
        label.Text = ((int)number) + "/" + ((int)outOfNumber);
    }

    public void blockMovementFinished()
    {
        mobileInput.dragForce = 0;
    }


    /// <summary>
    /// First half of the ending: the board is hidden, FinalBlock plays "Appear", and
    /// finalBlockAnimationFinished switches it to "Idle" and sets waitForPress.
    /// </summary>
    public void startFinalAnimationPart1()
    {
        progressScreen.Visible = false;
        PackedScene finalBlockScene = GD.Load<PackedScene>("res://FinalBlock.tscn");
        finalBlock = finalBlockScene.Instance<Node2D>();
        container.AddChild(finalBlock);
        objContainer.Visible = false;
        floorTilemap.Visible = false;
        updateToolBtnVisibility();
        vibrate(300);

        AnimationPlayer animationPlayer = finalBlock.GetNode<AnimationPlayer>("AnimationPlayer");

        animationPlayer.Play("Appear");
        animationPlayer.Connect("animation_finished", this, nameof(finalBlockAnimationFinished));
    }

    /// <summary>
    /// After "Travel", the final block is freed and the board is rebuilt with reset(true), which
    /// keeps the run's modifiers. It then grows from zero to full scale over 5 s before
    /// finalAnimationFinished.
    /// </summary>
    public void finalBlockAnimationFinished(String animationName)
    {
        if (animationName == "Appear")
        {
            AnimationPlayer animationPlayer = finalBlock.GetNode<AnimationPlayer>("AnimationPlayer");
            animationPlayer.Play("Idle");
            waitForPress = true;
        }
        else if (animationName == "Travel")
        {
            finalBlock.QueueFree();

            reset(true);
            Vector2 targetScale = calcTargetScale();
            float duration = 5;
            objContainer.Visible = true;
            floorTilemap.Visible = true;
            container.Scale = Vector2.Zero;
            tween.InterpolateCallback(this, 0f, nameof(stopSound), "ohm/ohm_loop.ogg");
            tween.InterpolateProperty(container, "scale", Vector2.Zero, targetScale, duration,
                Tween.TransitionType.Quad, Tween.EaseType.In);
            tween.InterpolateCallback(this, duration, nameof(finalAnimationFinished));
        }
    }

    /// <summary>
    /// Fades the ohm loop from full volume to zero over 6 s while the final block plays "Travel".
    /// </summary>
    public void startFinalAnimationPart2()
    {
        waitForPress = false;
        tween.InterpolateCallback(this, 0f, nameof(playSound), "drama2.ogg");
        GodotFuncWrapper setVolume = new GodotFuncWrapper(delegate(float f)
            { setVolumeOfSound("ohm/ohm_loop.ogg", f); });
        tween.InterpolateMethod(setVolume, "act", 1, 0,
            6, Tween.TransitionType.Linear, Tween.EaseType.InOut);
        tween.Start();
        vibrate(100);
        AnimationPlayer animationPlayer = finalBlock.GetNode<AnimationPlayer>("AnimationPlayer");

        animationPlayer.Play("Travel");
    }

    public void finalAnimationFinished()
    {
        // cinematic must be cleared before saveAfterMove, which skips autosaving during
        // cinematics.
        cinematic = false;
        progressScreen.Visible = true;
        saveAfterMove();
        vibrate(100);
        soundFx.playNextTrack(SoundFX.MUSIC_GROUP_GAMEPLAY);
        tween.InterpolateCallback(this, 0f, nameof(playSound), "waou.ogg");
        tween.Start();
        updateToolBtnVisibility();
        checkDeath();
        EmitSignal(nameof(cinematicSignal), cinematic);
    }

    /// <summary>
    /// Stops and drops the slide particles attached to every live block once the slide finishes.
    /// </summary>
    public void stopAllTempParticleFX()
    {
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            if (tileBlock.tileNode != null)
            {
                foreach (PoolableParticleReal slideParticle in tileBlock.tileNode.slideParticles)
                {
                    slideParticle.stop();
                }

                tileBlock.tileNode.slideParticles.Clear();
            }
        }
    }

    /// <summary>
    /// Skipped while a tool mode is active. Otherwise the slide particles are moved to
    /// particlesContainer, offset by the block position so they stay in place, tinted with the next
    /// value's colour and stopped, before the node is hidden.
    /// </summary>
    public void deleteBlock(TileBlock block)
    {
        if (toolTime == Tool.NONE)
        {
            foreach (PoolableParticle slideParticle in block.tileNode.slideParticles)
            {
                slideParticle.GetParent().RemoveChild(slideParticle);
                particlesContainer.AddChild(slideParticle);
                slideParticle.Modulate = block.getColor(block.value + 1, false);
                slideParticle.Position += block.tileNode.Position;
                slideParticle.stop();
            }

            block.tileNode.slideParticles.Clear();


            // Bring out your dead ...
            block.hideGodotNode();
        }
    }

    /// <summary>
    /// Per-frame work: gold lighting, hint pulse, swipe preview fade, tool wiggle, detection of
    /// animation end, and finally MobileInput.
    /// </summary>
    public override void _Process(float delta)
    {
        processGoldEffect(delta);
        if (!hintBtnTweenOverride)
        {
            hintBtnScalePhase += delta;
            // The idle pulse ranges from 1.0 to 1.4 around 1.2, with a period of π seconds because
            // the phase is doubled.
            hintBtnScaleTarget = (float)(1.2f + Math.Sin(hintBtnScalePhase * 2) * 0.2f);
        }

        hintBtn.RectScale = new Vector2(hintBtnScaleTarget, hintBtnScaleTarget);


        // While a swipe is locked on a move that would merge a special block, the preview bar
        // fades in with the swipe progress (0→1).
        if (mobileInput.directionLockedIn() && mobileInput.lockedResults.mergedAnySpecial())
        {
            progressBarExtra.Modulate =
                Colors.Transparent.LinearInterpolate(Colors.White, mobileInput.progressOfSwipe());
        }


        if (toolTime != Tool.NONE || promptToCleanupFrozenBlocks)
        {
            handleHammertimeAnimation(delta);
        }

        // End of animation: clear the tool state so buttons re-enable, check for a stuck board
        // unless in a cinematic or game over, and restore normal playback speed after a
        // tap-to-skip.
        if (animating && !tween.IsActive())
        {
            if (wasHammering)
            {
                hammeredBlock = null;
                wasHammering = false;
                updateToolBtnVisibility();
            }

            if (!cinematic && !gameOver)
            {
                checkDeath();
            }

            tween.PlaybackSpeed = 1;
            animating = false;
        }

        mobileInput.process(delta, this);
    }

    public void processGoldEffect(float deltaTime)
    {
        // The ambient gold light follows gravity (×40) plus the smoothed accelerometer (×5), with
        // y negated to match screen coordinates.
        Vector3 rawSensorData = Input.GetAccelerometer();

        accelerometerSmoothed =
            accelerometerSmoothed.LinearInterpolate(rawSensorData, ACCELEROMETER_SMOOTHING);

        Vector3 gravityData = Input.GetGravity();
        goldAmbientLight.Position = new Vector2(gravityData.x, -gravityData.y) * 40 +
                                    new Vector2(accelerometerSmoothed.x, -accelerometerSmoothed.y) * 5;
        float moveLength = 1000;
        float speed = 300;
        Vector2 startPos = Vector2.Left * 100;
        foreach (Light2D goldShine in goldShines)
        {
            // On mobile, shines follow the tilt, starting at x = −100 and spaced 60 px apart. On
            // desktop, each scrolls right at 300 px/s and wraps from x > 1000 back to −1000.
            if (isOnMobile())
            {
                goldShine.Position = new Vector2(accelerometerSmoothed.x * 90, -accelerometerSmoothed.y * 10) +
                                     startPos;
                startPos += Vector2.Right * 60;
            }
            else
            {
                Vector2 gPos = goldShine.Position;
                gPos += Vector2.Right * speed * deltaTime;
                if (gPos.x > moveLength)
                {
                    gPos = new Vector2(-moveLength, goldShine.Position.y);
                }

                goldShine.Position = gPos;
            }
        }
    }


    /// <summary>
    /// A stuck board with no frozen blocks opens the stuck screen. A stuck board with frozen blocks
    /// instead starts the frozen-block wiggle and clears any overlay; tapping twice on ice is then
    /// the way out.
    /// </summary>
    public void checkDeath()
    {
        bool stuck = isStuck(gameState());
        bool frozen = gameState().anyFrozen();
        if (stuck && !frozen)
        {
            showGameStuckScreen();
        }
        else
        {
            promptToCleanupFrozenBlocks = stuck;
            deathScreen.Visible = false;
            stuckScreen.Visible = false;
            darkShade.Modulate = Colors.Transparent;
        }
    }

    /// <summary>
    /// The shade fades in over 1.2 s while, in sequence, each usable undo or tool button pops in
    /// with a click and the ImportantButton style, followed by the result button.
    /// </summary>
    private void showGameStuckScreen()
    {
        stuckScreen.Visible = true;

        showScoreBtn.RectScale = Vector2.Zero;
        float time = 0.4f;
        TweenGDX tween = new TweenGDX(tweenStuckScreen);
        tween.beginParallel();
        tween.InterpolateProperty(darkShade, "modulate", Colors.Transparent, Colors.White, time * 3,
            Tween.TransitionType.Quad, Tween.EaseType.In);
        tween.beginSequence();
        if (!undoBtn.Disabled)
        {
            tween.pause(0.01f);
            tween.InterpolateCallback(this, 0, nameof(playSound), "click2.ogg");
            tween.InterpolateCallback(undoBtn, 0, "set", "theme_type_variation", "ImportantButton");
            tween.InterpolateProperty(undoBtn, "rect_scale", Vector2.Zero, Vector2.One, time, Tween.TransitionType.Elastic,
                Tween.EaseType.Out);
        }

        if (shouldShowHammerButton() && !shouldDisableHammerButton())
        {
            tween.InterpolateCallback(this, 0, nameof(playSound), "click2.ogg");
            tween.InterpolateCallback(hammerBtn, 0, "set", "theme_type_variation", "ImportantButton");
            tween.InterpolateProperty(hammerBtn, "rect_scale", Vector2.Zero, Vector2.One, time,
                Tween.TransitionType.Elastic,
                Tween.EaseType.Out);
        }

        if (shouldShowFreezeButton() && !shouldDisableFreezeButton())
        {
            tween.InterpolateCallback(this, 0, nameof(playSound), "click2.ogg");
            tween.InterpolateCallback(freezeBtn, 0, "set", "theme_type_variation", "ImportantButton");
            tween.InterpolateProperty(freezeBtn, "rect_scale", Vector2.Zero, Vector2.One, time,
                Tween.TransitionType.Elastic,
                Tween.EaseType.Out);
        }

        if (shouldShowLinkButton() && !shouldDisableLinkButton())
        {
            tween.InterpolateCallback(this, 0, nameof(playSound), "click2.ogg");
            tween.InterpolateCallback(linkBtn, 0, "set", "theme_type_variation", "ImportantButton");
            tween.InterpolateProperty(linkBtn, "rect_scale", Vector2.Zero, Vector2.One, time, Tween.TransitionType.Elastic,
                Tween.EaseType.Out);
        }

        // With prestige above zero, the button text gets "..." because _on_ShowScoreBtn_pressed
        // asks for confirmation first.
        if (gameState().prestige > 0)
        {
            showScoreBtn.Text = "Show Result ...";
        }
        else
        {
            showScoreBtn.Text = "Show Result";
        }

        tween.InterpolateCallback(this, 0, nameof(playSound), "click2.ogg");
        tween.InterpolateProperty(showScoreBtn, "rect_scale", Vector2.Zero, Vector2.One, time, Tween.TransitionType.Elastic,
            Tween.EaseType.Out);

        // In exhibition mode there is a 1-in-5 chance that the newsletter signup appears with the
        // stuck screen.
        if (EXHIBITION_MODE && GD.Randi() % 5 == 0)
        {
            tween.InterpolateCallback(this, 0.1f, nameof(showMailingListSignup));
        }

        tween.endSequence();
        tween.endParallel();
        tween.start();
    }


    /// <summary>
    /// Ends the run: stamps endTime, snapshots the state without nodes, and asks the highscore list
    /// for its place.
    /// </summary>
    private void recordCurrentStateInHistoryAndPotentiallyAsHighscore(bool startDeathScreenAnimation)
    {
        saveState.endTime = OS.GetUnixTime();
        tempCopyOfLastPlayedSaveState = copySaveState(saveState, false);
        bool noteworthy = highScoreList.determinePlaceInLeaderboard(tempCopyOfLastPlayedSaveState,
            out int placeInVariant, out GameVariant variant, out tempLeaderboardCache);

        lastGameWasNoteworthy = noteworthy;
        noteworthyInVariant = variant;

        bool shouldEnterName = noteworthy;
        // With an automatic valid name, the result is recorded immediately and no name prompt
        // follows. A non-noteworthy game only marks status 2 and autosaves. A noteworthy game
        // without a name is recorded later by confirmNameEntryForScore.
        if (configData.autoSignatureActiveAndNameValid())
        {
            tempCopyOfLastPlayedSaveState.name = configData.getLastUsedNameValidified();
            shouldEnterName = false; // if the name has already been set, don't enter name.
            recordGameStateInHistoryAndLeaderboard(tempCopyOfLastPlayedSaveState, tempLeaderboardCache,
                noteworthy);
        }
        else if (!shouldEnterName)
        {
            saveState.status = 2;
            saveAfterMove();
        }

        // Set up unlockpopup values.
        ScoreGameList.ScoreVector scoreVector =
            new ScoreGameList.ScoreVector(tempCopyOfLastPlayedSaveState.current(),
                tempCopyOfLastPlayedSaveState.skipToolScore);
        // The final score is kept in config as points still to feed into the unlock ladder. It is
        // saved now so it survives a quit during the result screens.
        configData.scoreLeftToAdd = scoreVector.finalScore;
        ConfigSaver.SaveConfig(configData);

        if (startDeathScreenAnimation)
        {
            startDeathScreenAnimations(placeInVariant == 0, noteworthy, shouldEnterName);
        }
    }

    /// <summary>
    /// Runs the result sequence on `tween`: fade out the shade, then count every block from the
    /// smallest up, then each scored tool bonus, then the optional trophy, and finally move to the
    /// name prompt or the score screen.
    /// </summary>
    public void startDeathScreenAnimations(bool isNewBestScore, bool isNotableScore, bool shouldEnterName)
    {
        gameOver = true;

        cool = Cool.getRandomCool(configData.rated);
        TextureRect newHighScorePokal = GetNode<TextureRect>("HUD/ScoreStuff/HighScorePokal2");
        GetNode<Control>("%TapToContinue").Visible = false;
        deathScreen.Visible = true;
        scoreStuffScreen.Visible = true;
        stuckScreen.Visible = false;
        resultConfirmationPopup.Visible = false;
        quitConfirmationPopup.Visible = false;

        updateToolBtnVisibility();
        mobileInput.invalidateFocusedBlock(this);

        newHighScorePokal.Visible = false;
        pauseButton.Visible = false;
        hintBtn.Visible = false;

        TweenGDX tween = new TweenGDX(this.tween);

        float delay = 0.1f;
        tween.beginSequence();
        tween.InterpolateProperty(darkShade, "modulate", darkShade.Modulate, Colors.Transparent, 0.4f,
            Tween.TransitionType.Quad, Tween.EaseType.Out);

        // Short techno score rundown thingy.
        GameState fullyUpgradedState = gameState();
        ScoreGameList.ScoreVector scoreVector = new ScoreGameList.ScoreVector(fullyUpgradedState, saveState.skipToolScore);
        Node2D anchor1 = GetNode<Node2D>("%ToolScoreAnchor");
        Node2D anchor2 = GetNode<Node2D>("%ToolScoreAnchor2");
        Node2D anchor3 = GetNode<Node2D>("%ToolScoreAnchor3");

        Vector2[] anchors = new Vector2[3];
        anchors[0] = extraContainer.ToLocal(anchor1.GlobalPosition);
        anchors[1] = extraContainer.ToLocal(anchor2.GlobalPosition);
        anchors[2] = extraContainer.ToLocal(anchor3.GlobalPosition);

        RichTextLabel[] labels = new RichTextLabel[3];
        labels[0] = GetNode<RichTextLabel>("%ToolLabel1");
        labels[1] = GetNode<RichTextLabel>("%ToolLabel2");
        labels[2] = GetNode<RichTextLabel>("%ToolLabel3");
        List<TileBlock> tileBlocks = fullyUpgradedState.getBlocks();


        // Sorting ascending by value makes the rundown end on the largest blocks.
        tileBlocks.Sort((block1, block2) => block1.value.CompareTo(block2.value));

        foreach (TileBlock tileBlock in tileBlocks)
        {
            tween.beginSequence();
            tween.pause(delay);
            tween.beginParallel();
            // Each block adds a 0.1 s step. The pitch rises 0.05 per value, so value 4 plays at
            // 1.2. Blocks at the highest value and gold blocks get a shine and the alternate ding,
            // and the others are greyed.
            double pitch = 1 + tileBlock.value * 0.05;
            if (tileBlock.value == scoreVector.highestValue || tileBlock.gold)
            {
                tween.InterpolateCallback(this, 0, nameof(playSound), "ding2.ogg", pitch);
                tween.InterpolateCallback(this, 0, nameof(highlightFinalTile), tileBlock);
                tween.InterpolateProperty(tileBlock.tileNode, "scale", Vector2.One,
                    new Vector2(1.02f, 1.02f),
                    delay * 4,
                    Tween.TransitionType.Elastic, Tween.EaseType.Out);
            }
            else
            {
                tween.InterpolateCallback(this, 0, nameof(playSound), "ding.ogg", pitch);
                tween.InterpolateCallback(this, 0, nameof(makeTileGray), tileBlock);
                tween.InterpolateProperty(tileBlock.tileNode, "scale", Vector2.One,
                    new Vector2(0.98f, 0.98f),
                    delay,
                    Tween.TransitionType.Elastic, Tween.EaseType.Out);
            }

            tween.InterpolateCallback(this, 0, nameof(showScorePopup), tileBlock);
            tween.endParallel();
            tween.endSequence();
        }

        tween.pause(delay);

        // Only tools that count toward the score get a bonus popup at their counter anchor, with
        // the counter label hidden afterwards.
        for (var index = 0; index < GameState.TOOL_LIST.Length; index++)
        {
            if (!saveState.skipToolScore[index])
            {
                labels[index].Visible = true;
                tween.pause(delay);
                tween.beginParallel();
                tween.InterpolateCallback(this, 0, nameof(playSound), "ding.ogg", 0.95f);
                Color tintColor = Colors.White.LinearInterpolate(GameState.TOOL_COLORS[index], 0.5f);
                tween.InterpolateCallback(this, 0, nameof(showScorePopupPoint),
                    anchors[index], 2 /* Hammer Size! */, scoreVector.toolsBonus(index), tintColor);
                tween.InterpolateCallback(labels[index], 0, "set", "visible", false);
                tween.endParallel();
                tween.pause(delay);
            }
        }

        tween.pause(delay);

        // Zeroed while the sequence is built, before any popup callback runs. The callbacks then
        // add up from 0 during playback.
        mainScoreCounter.Text = "0";
        scoreTally = 0;

        float pokalTime = 0.6f;
        if (isNewBestScore)
        {
            newHighScorePokal.Visible = true;
            newHighScorePokal.RectScale = Vector2.Zero;
            tween.InterpolateProperty(newHighScorePokal, "rect_scale", Vector2.Zero, Vector2.One, pokalTime,
                Tween.TransitionType.Elastic, Tween.EaseType.Out);
            tween.pause(delay);
        }

        if (shouldEnterName)
        {
            tween.InterpolateCallback(this, 0f, nameof(changeUIState), UIState.ENTER_NAME);
        }
        else
        {
            tween.InterpolateCallback(this, 0f, nameof(changeUIState), UIState.SHOW_SCORE);
        }

        tween.endSequence();


        tween.start();
        // Marks the sequence as running, so a tap or key speeds `tween` to 6× in _Input.
        animating = true;
    }

    /// <summary>
    /// Switches between result screens in two passes: the first animates out whatever the old state
    /// showed, and the second sets up the new one. Redirects call changeUIState recursively and
    /// return early, so the inner call's uiState is the one that stands.
    /// </summary>
    public void changeUIState(UIState nextUiState)
    {
        UIState oldState = uiState;
        TweenGDX tween = new TweenGDX(this.tween);
        tween.beginSequence();
        // indicate switch to state 
        switch (oldState)
        {
            case UIState.SHOW_UNLOCK:
                // Going to UNLOCKED_SOMETHING keeps the unlock popup on screen behind the tutorial
                // popup, so it does not slide out.
                if (nextUiState != UIState.UNLOCKED_SOMETHING)
                {
                    Vector2 oldPos = unlockPopup.RectPosition;
                    tween.beginParallel();
                    tween.InterpolateProperty(unlockPopup, "rect_position", oldPos,
                        oldPos + Vector2.Down * 800, 0.2f, Tween.TransitionType.Back, Tween.EaseType.In);
                    tween.InterpolateProperty(unlockPopup, "modulate", Colors.White, Colors.Transparent, 0.2f,
                        Tween.TransitionType.Quad, Tween.EaseType.In);
                    tween.InterpolateCallback(unlockPopup, 0.2f, "set", "visible", false);
                    tween.endParallel();
                }

                break;
            case UIState.SHOW_LEADERBOARD:
                Vector2 oldPos2 = leaderboardPopup.RectPosition;
                tween.beginParallel();
                tween.InterpolateProperty(leaderboardPopup, "rect_position", oldPos2,
                    oldPos2 + Vector2.Down * 800, 0.2f, Tween.TransitionType.Back, Tween.EaseType.In);
                tween.InterpolateProperty(leaderboardPopup, "modulate", Colors.White, Colors.Transparent, 0.2f,
                    Tween.TransitionType.Quad, Tween.EaseType.In);
                tween.InterpolateCallback(leaderboardPopup, 0.2f, "set", "visible", false);
                tween.endParallel();
                break;
            case UIState.ENTER_NAME:
                enterNamePopup.Call("endAdjusting");
                Vector2 oldPos3 = enterNamePopup.RectPosition;
                tween.beginParallel();
                tween.InterpolateProperty(enterNamePopup, "rect_position", oldPos3,
                    oldPos3 + Vector2.Down * 800, 0.2f, Tween.TransitionType.Back, Tween.EaseType.In);
                tween.InterpolateProperty(enterNamePopup, "modulate", Colors.White, Colors.Transparent, 0.2f,
                    Tween.TransitionType.Quad, Tween.EaseType.In);
                tween.InterpolateCallback(enterNamePopup, 0.2f, "set", "visible", false);
                // The popup slides 800 px down on exit. Its original position is restored once it
                // is hidden, so the next entry slides into the right place.
                tween.InterpolateCallback(enterNamePopup, 0.2f, "set", "rect_position", oldPos3);
                tween.endParallel();
                break;
            case UIState.SHOW_SCORE:
                GetNode<Control>("%TapToContinue").Visible = false;
                break;
            default:
                // Ignore old state.
                break;
        }

        // setup when switching to a certain state
        switch (nextUiState)
        {
            case UIState.SHOW_SCORE:
                Control tapToContinue = GetNode<Control>("%TapToContinue");
                tapToContinue.Visible = true;
                tapToContinue.RectScale = Vector2.Zero;
                tween.InterpolateProperty(tapToContinue, "rect_scale", Vector2.Zero, Vector2.One, 0.6f,
                    Tween.TransitionType.Elastic, Tween.EaseType.Out);
                break;
            case UIState.ENTER_NAME:
                float time = 0.2f;
                Vector2 oldPos = enterNamePopup.RectPosition;
                float yPos = enterNamePopup.RectSize.y * 2;
                tween.beginParallel();
                tween.InterpolateCallback(enterNamePopup, 0, "set", "visible", true);
                tween.InterpolateProperty(enterNamePopup, "rect_position", oldPos + Vector2.Down * yPos,
                    oldPos, time, Tween.TransitionType.Back, Tween.EaseType.Out);
                tween.InterpolateProperty(enterNamePopup, "modulate", Colors.Transparent, Colors.White, time,
                    Tween.TransitionType.Quad, Tween.EaseType.Out);
                tween.InterpolateCallback(enterNamePopup, time, "beginAdjusting");
                tween.endParallel();

                // Set immediately as well as through the tween, so the popup does not show for a
                // frame at its final spot before the slide starts.
                enterNamePopup.Visible = true;
                enterNamePopup.Modulate = Colors.Transparent;
                enterNamePopup.RectPosition = oldPos + Vector2.Down * yPos;

                LineEdit enterNameTextField = GetNode<LineEdit>("%EnterNameTextField");
                if (configData.lastUsedName != null)
                {
                    // Fill in previous name.
                    enterNameTextField.Text = configData.getLastUsedNameValidified();
                    // Emitting text_changed lets the field's listeners react to the prefilled
                    // name, as if the player had typed it.
                    enterNameTextField.EmitSignal("text_changed", (enterNameTextField.Text));
                    // Enable button
                }
                else
                {
                    enterNameTextField.Text = "";
                    // Disable button.
                    enterNamePopup.GetNode<Button>("%SaveScoreBtn").Disabled = true;
                }

                break;
            case UIState.SHOW_UNLOCK:

                bool needToHideSomePopup = false;
                // With nothing left to unlock, the flow goes straight to the main menu. The
                // exception is when something was just unlocked: then the popup stays with a null
                // step.
                if (!configData.anythingLeftToUnlock())
                {
                    if (oldState == UIState.UNLOCKED_SOMETHING)
                    {
                        needToHideSomePopup = true;
                    }
                    else
                    {
                        changeUIState(UIState.MAIN_MENU);
                        return;
                    }
                }

                if (configData.scoreLeftToAdd <= 0)
                {
                    changeUIState(UIState.MAIN_MENU);
                    return;
                }

                unlockPopup.Visible = true;

                if (oldState != UIState.UNLOCKED_SOMETHING)
                {
                    tween.beginParallel();
                    tween.InterpolateProperty(unlockPopup, "rect_position", unlockPopup.anchor + Vector2.Up * 600,
                        unlockPopup.anchor, 0.3f, Tween.TransitionType.Back, Tween.EaseType.Out);
                    tween.InterpolateProperty(unlockPopup, "modulate", Colors.Transparent, Colors.White, 0.3f,
                        Tween.TransitionType.Quad, Tween.EaseType.Out);
                    tween.InterpolateCallback(unlockPopup, 0.3f, "focusButton");
                    tween.endParallel();
                    unlockPopup.Modulate = Colors.Transparent;
                }


                // The first locked ladder step is the one the popup offers next.
                // unlockPopup.animate drives the score counter through the wrapper while the
                // points are applied.
                List<ConfigData.LadderStep> lockedSteps = configData.ladderUnlocks(true);
                ConfigData.LadderStep ladderStep = null;
                if (!needToHideSomePopup)
                {
                    ladderStep = lockedSteps[0];
                }

                unlockPopup.setData(configData, ladderStep);


                GodotFuncWrapper wrapptwrap = new GodotFuncWrapper(delegate(float v)
                {
                    scoreTally = (int)v;
                    mainScoreCounter.Text = scoreTally.ToString();
                });

                unlockPopup.animate(tween, wrapptwrap, scoreTally);


                break;

            case UIState.MAIN_MENU:
                // We got back to the start screen now, the game is done.
                Storage.deleteFile(AUTOSAVE); // Reset autosave.
                titleScreenPanel.Visible = true;
                Vector2 pos = titleScreenPanel.RectPosition;
                titleScreenPanel.RectPosition = pos + Vector2.Down * 999;
                tween.beginParallel();
                tween.InterpolateProperty(titleScreenPanel, "rect_position", titleScreenPanel.RectPosition, pos,
                    0.2f, Tween.TransitionType.Back, Tween.EaseType.Out);
                tween.InterpolateCallback(pauseButton, 0.2f, "set", "visible", true);
                tween.InterpolateCallback(titleScreenPanel, 0.2f, "focusButton");
                tween.endParallel();
                titleScreenPanel.Call("setup", configData.titleScreenData());
                EmitSignal(nameof(showTitleScreen), true);
                break;
            case UIState.SHOW_LEADERBOARD:
                // Games that did not place skip the leaderboard and go to the unlock screen.
                // Placed games show up to 10 entries of their variant, with the just-finished run
                // highlighted by reference equality.
                if (!lastGameWasNoteworthy)
                {
                    changeUIState(UIState.SHOW_UNLOCK);
                    return;
                }
                else
                {
                    // Enable leaderboard.
                    GameCategory category = new GameCategory(configData);

                    Dictionary<GameVariant, List<SaveState>> newCache =
                        highScoreList.findListForHighscoreOfCategory(category, null);
                    leaderboardFilter.gameCategory = category;
                    Control leaderboard = leaderboardPopup.GetNode<Control>("VBoxContainer/ScrollContainer/VBoxContainer");
                    foreach (Node leaderboardChild in leaderboard.GetChildren())
                    {
                        leaderboardChild.QueueFree();
                    }

                    // If the variant is missing from the fresh lists, an error is logged and the
                    // flow continues to the unlock screen.
                    if (!newCache.TryGetValue(noteworthyInVariant, out var forVariant))
                    {
                        GD.PrintErr("Trouble saving highscore, variant invalid");
                        changeUIState(UIState.SHOW_UNLOCK);
                        return;
                    }

                    leaderboardPopup.Visible = true;
                    tween.beginParallel();
                    tween.InterpolateProperty(leaderboardPopup, "rect_position",
                        leaderboardPopup.anchor + Vector2.Up * 600,
                        leaderboardPopup.anchor, 0.3f, Tween.TransitionType.Back, Tween.EaseType.Out);
                    tween.InterpolateProperty(leaderboardPopup, "modulate", Colors.Transparent, Colors.White, 0.3f,
                        Tween.TransitionType.Quad, Tween.EaseType.Out);
                    tween.endParallel();
                    leaderboardPopup.Modulate = Colors.Transparent;

                    Label labelText = leaderboardPopup.GetNode<Label>("VBoxContainer/Panel/Label");
                    Control undoModifier = leaderboardPopup.GetNode<Control>("VBoxContainer/VariantDescription/NoUndo");
                    Control toolModifier =
                        leaderboardPopup.GetNode<Control>("VBoxContainer/VariantDescription/NoTools");

                    undoModifier.Visible = noteworthyInVariant.noUndo && configData.unlockedUndos > 0;
                    toolModifier.Visible = noteworthyInVariant.noTool && configData.unlockedPickaxe;
                    labelText.Text = "Local Leaderboard (" + noteworthyInVariant.getName() + ")";
                    int currentPlace = 1;
                    foreach (SaveState scoreToShow in forVariant)
                    {
                        ScoreLine scoreLine = GD.Load<PackedScene>("res://ScoreLine.tscn").Instance<ScoreLine>();
                        leaderboard.AddChild(scoreLine);
                        ScoreGameList.ScoreVector scoreVector3 = new ScoreGameList.ScoreVector(scoreToShow.current(),
                            scoreToShow.skipToolScore);
                        scoreLine.SetData(currentPlace, scoreToShow.name, scoreVector3.finalScore);
                        bool currentlyAddedScore = scoreToShow == tempCopyOfLastPlayedSaveState;
                        scoreLine.highlight(currentlyAddedScore);
                        // Set current score highlighted.
                        currentPlace++;
                        if (currentPlace > 10)
                        {
                            break;
                        }
                    }
                }

                break;
        }

        tween.endSequence();
        tween.start();
        uiState = nextUiState;
    }

    /// <summary>
    /// Opens the title screen without animation and unpauses. It is used at startup without an
    /// autosave and after a progress reset.
    /// </summary>
    public void instantlyOpenTitleScreen()
    {
        uiState = UIState.MAIN_MENU;
        paused = false;
        EmitSignal(nameof(pauseSignal), paused);
        titleScreenPanel.Visible = true;

        titleScreenPanel.Call("focusButton");
        titleScreenPanel.Call("setup", configData.titleScreenData());
        EmitSignal(nameof(showTitleScreen), true);
    }

    public void unlockClaimButtonPressed(bool unlocked, ConfigData.LadderStep ladderStep, int finalScore)
    {
        // Only the points gained over the previous total are taken from the pending score, and the
        // result never goes below 0. For example, total 1000, final 1300 and 500 pending leave
        // 200, and the total becomes 1300.
        configData.scoreLeftToAdd = Mathf.Clamp(configData.scoreLeftToAdd - (finalScore - configData.totalscore), 0,
            int.MaxValue);
        configData.totalscore = finalScore;
        if (unlocked)
        {
            configData.unlockLadderStep(ladderStep.ladderUnlock);
            changeUIState(UIState.UNLOCKED_SOMETHING);
            playSound("tadatada.ogg");
            showGenericUnlockPopup(ladderStep);
        }
        else
        {
            changeUIState(UIState.MAIN_MENU);
        }

        ConfigSaver.SaveConfig(configData);
    }

    /// <summary>
    /// Saves the typed name (validated through configData) onto the snapshot, records it as a
    /// highscore, and moves on to the leaderboard.
    /// </summary>
    public void confirmNameEntryForScore()
    {
        LineEdit enterNameTextField = GetNode<LineEdit>("%EnterNameTextField");
        configData.setLastUsedNameValidified(enterNameTextField.Text);
        tempCopyOfLastPlayedSaveState.name = configData.getLastUsedNameValidified();
        recordGameStateInHistoryAndLeaderboard(tempCopyOfLastPlayedSaveState, tempLeaderboardCache, true);
        changeUIState(UIState.SHOW_LEADERBOARD);
    }

    /// <summary>
    /// When the highscore insert is confirmed, the list is saved, the pause-panel list is rebuilt,
    /// and history receives a fresh copy of the live saveState instead of the passed one.
    /// addIfNotEqualToLatest prevents a duplicate history entry when this runs twice for one game.
    /// </summary>
    public void recordGameStateInHistoryAndLeaderboard(SaveState saveStateToScore,
        Dictionary<GameVariant, List<SaveState>> leaderboardWithScore, bool shouldSaveHighscore)
    {
        if (shouldSaveHighscore && highScoreList.confirmAddingHighscore(saveStateToScore, leaderboardWithScore))
        {
            saveHighScore();
            updateHighscoresForCategory();
            saveStateToScore = copySaveState(saveState, false);
        }

        if (getHistoryCached().addIfNotEqualToLatest(saveStateToScore))
        {
            saveHistory();
        }

        // Status 2 marks the game finished. loadGame replays the death screen for any non-zero
        // status.
        this.saveState.status = 2;
        saveAfterMove();
    }


    public void makeTileGray(TileBlock tileBlock)
    {
        tileBlock.tileNode.faceScared();
        tileBlock.tileNode.faceNode.Material = grayscaleShaderMaterial();
        tileBlock.tileNode.tileMap.Material = grayscaleShaderMaterial();
        tileBlock.tileNode.tileMap.Modulate = Colors.White;
    }

    /// <summary>
    /// Positions the hammer or hammers and redraws the previews for the pending tool use.
    /// clearExtras runs first, so previews never pile up between hovers.
    /// </summary>
    public void highlightForHammer(TileBlock tileBlock, Point gridPoint, TileBlock releaseBlock, Point releasePoint)
    {
        if (tileBlock != null && toolTime != Tool.LINK)
        {
            tileBlock.tileNode.Modulate = Colors.White * 10;
        }

        if (toolTime == Tool.LINK)
        {
            positionHammersNearTiles((Vector2)gridPoint, (Vector2)releasePoint);
        }
        else if (toolTime == Tool.PICKAXE || tileBlock == null)
        {
            positionHammerNearTile((Vector2)gridPoint);
        }
        else
        {
            positionHammerNearTile(tileBlock);
        }

        clearExtras();

        if (toolTime == Tool.PICKAXE)
        {
            if (tileBlock != null)
            {
                // Pickaxe preview: each split region gets its own ten-slot TileMap, tinted by the
                // value its tile count would have. Every grid point fills a 2×2 patch of cells,
                // and UpdateBitmaskRegion then autotiles the edges.
                List<List<Point>> splits = GameState.createSplits(tileBlock, gridPoint);
                foreach (TileMap tileMapToolPreview in toolPreviews)
                {
                    tileMapToolPreview.Clear();
                }

                int i = 0;
                int toolPreviewTile = toolPreview.TileSet.FindTileByName("simple");
                foreach (List<Point> split in splits)
                {
                    Color color = TileBlock.getColor(GameState.logValueFromSize(split.Count), false);
                    Color invisible = color.LinearInterpolate(Colors.Transparent, 0.2f);
                    toolPreviews[i].Modulate = invisible;
                    foreach (Point point in split)
                    {
                        var tileToolPreview = createPreview();
                        tileToolPreview.Modulate = invisible;
                        tileToolPreview.Position = gridView.gridToTilePos(point);
                        tileToolPreview.ZIndex = 2;
                        for (int x = 0; x < 2; x++)
                        {
                            for (int y = 0; y < 2; y++)
                            {
                                toolPreviews[i].SetCell(point.x * 2 + x, point.y * 2 + y,toolPreviewTile);
                            }
                        }
                    }

                    i++;
                }

                foreach (TileMap tileMapForToolPreview in this.toolPreviews)
                {
                    tileMapForToolPreview.UpdateBitmaskRegion();
                    tileMapForToolPreview.ZIndex = 3;
                }
            }
        }
        else if (toolTime == Tool.FREEZE)
        {
            // Freezing an empty cell previews a single frozen value-1 block there.
            if (tileBlock == null)
            {
                var freezePreview = createPreview();
                Color color = TileBlock.getColor(1, true);
                freezePreview.Modulate = color.LinearInterpolate(Colors.Transparent, 0.2f);
                freezePreview.Position = gridView.gridToTilePos(gridPoint);
                freezePreview.ZIndex = 2;
            }
        }
        else if (toolTime == Tool.LINK)
        {
            ghostLink.Visible = true;
            Vector2 startPos = gridView.gridToTilePos(gridPoint);
            Vector2 endPos = gridView.gridToTilePos(releasePoint);
            Color color = Colors.White;
            if (tileBlock != null)
            {
                color = TileBlock.getColor(tileBlock.value + 1, false, false, false, tileBlock.id);
            }

            // Two compatible, linkable blocks are previewed in the colour of the next value. Two
            // empty cells are previewed as a value-2 pair.
            if (releaseBlock != null && tileBlock != null && releaseBlock.canBeMerged(tileBlock) &&
                releaseBlock.canBeTooled(Tool.LINK))
            {
                foreach (Point point in releaseBlock.tiles)
                {
                    var releaseBlockPreview = createPreview();
                    releaseBlockPreview.Modulate = color.LinearInterpolate(Colors.Transparent, 0.2f);
                    releaseBlockPreview.Position = gridView.gridToTilePos(point);
                    releaseBlockPreview.ZIndex = 2;
                }

                foreach (Point point in tileBlock.tiles)
                {
                    var originBlockPreview = createPreview();
                    originBlockPreview.Modulate = color.LinearInterpolate(Colors.Transparent, 0.2f);
                    originBlockPreview.Position = gridView.gridToTilePos(point);
                    originBlockPreview.ZIndex = 2;
                }
            }
            else if (releaseBlock == null && tileBlock == null)
            {
                List<Point> points = new List<Point>();
                points.Add(gridPoint);
                points.Add(releasePoint);
                color = TileBlock.getColor(2, false);
                foreach (Point point in points)
                {
                    var releaseBlockPreview = createPreview();
                    releaseBlockPreview.Modulate = color.LinearInterpolate(Colors.Transparent, 0.2f);
                    releaseBlockPreview.Position = gridView.gridToTilePos(point);
                    releaseBlockPreview.ZIndex = 2;
                }
            }

            // An invalid link keeps only 30% of the line colour, so the player can see it will not
            // be accepted.
            if (!validToolUsageArguments(gridPoint, tileBlock, releasePoint))
            {
                color = color.LinearInterpolate(Colors.Transparent, 0.7f);
            }

            ghostLink.setupLine(startPos, endPos, color);
        }
    }

    public bool validLinkPoints(Point a, Point b)
    {
        return gameState().validLinkPoints(a, b);
    }

    /// <summary>
    /// Null-safe. It clears grayscale materials, tint, scale and rotation, and resets the face and
    /// ice overlay after a preview or rundown.
    /// </summary>
    public void restoreTileVisual(TileBlock tileBlock)
    {
        if (tileBlock?.tileNode != null)
        {
            tileBlock.tileNode.faceNode.Material = null;
            tileBlock.tileNode.tileMap.Material = null;
            tileBlock.tileNode.Modulate = Colors.White;
            tileBlock.tileNode.Scale = Vector2.One;
            tileBlock.tileNode.faceWorried();
            tileBlock.tileNode.restoreVisuals();
            tileBlock.tileNode.Rotation = 0;
            tileBlock.refreshIceMap(false);
        }
    }

    public void highlightFinalTile(TileBlock tileBlock)
    {
        foreach (Point point in tileBlock.tiles)
        {
            Node2D highlight = createShine();
            highlight.Modulate = tileBlock.getColor(false);
            highlight.Position = gridView.gridToTilePos(point);
            particlesContainer.AddChild(highlight);
        }
    }

    public void showScorePopup(TileBlock tileBlock)
    {
        showScorePopupPoint(gridView.gridToTilePos(tileBlock.getFaceCenterPosition()), tileBlock.value,
            tileBlock.score(), Colors.White.LinearInterpolate(tileBlock.getColor(false), 0.5f));
    }

    /// <summary>
    /// Popups scale with the grid: grid scale 2 gives 0.2 + 0.2 = 0.4. Each one rises half a scaled
    /// tile over 1 s, and vibration grows 12 ms per size step (size 2 gives 54 ms).
    /// </summary>
    public void showScorePopupPoint(Vector2 position, int size, int score, Color color)
    {
        scoreTally += score;
        mainScoreCounter.Text = scoreTally.ToString();
        Label scorePopup = createScorePopup();
        extraContainer.AddChild(scorePopup);
        scorePopup.RectScale = Vector2.One * (0.2f + 0.2f * (gameState().calcGridScale() - 1f));
        scorePopup.Text = "+" + score;
        scorePopup.Modulate = color;
        scorePopup.RectPosition = position - scorePopup.RectSize * scorePopup.RectScale / 2;
        tween.InterpolateProperty(scorePopup, "rect_position", scorePopup.RectPosition,
            scorePopup.RectPosition + Vector2.Up * NATIVE_TILE_SIZE / 2 * gameState().calcGridScale(), 1,
            Tween.TransitionType.Linear, Tween.EaseType.InOut);
        tween.InterpolateProperty(scorePopup, "rect_scale", Vector2.One * 0.1f, scorePopup.RectScale, 0.1f,
            Tween.TransitionType.Back, Tween.EaseType.Out);
        tween.InterpolateProperty(mainScoreCounter, "rect_scale", new Vector2(1.2f, 1.2f), new Vector2(2, 2), 0.2f,
            Tween.TransitionType.Back, Tween.EaseType.Out);
        tween.Start();
        vibrate(30 + size * 12);
    }

    /// <summary>
    /// The point is taken into workaroundNode's local space and offset by the rect's own position
    /// before the containment test.
    /// </summary>
    public bool isInsideSwipeArea(Vector2 position)
    {
        Vector2 localPosition = workaroundNode.ToLocal(position);
        Rect2 localRect = referenceRect.GetRect();
        return localRect.HasPoint(localPosition + referenceRect.GetRect().Position);
    }

    /// <summary>
    /// Moves need a quiet board: no animation, pause, game over, cinematic or active tool mode.
    /// </summary>
    public bool canStartMoveCurrently()
    {
        return !animating && !paused && !gameOver && !cinematic && toolTime == Tool.NONE;
    }

    public bool canHammerCurrently()
    {
        return toolTime != Tool.NONE && !animating && !paused && !cinematic;
    }

    public bool moveAnimationsGoing()
    {
        return animating && !wasHammering;
    }

    /// <summary>
    /// Grows the fake-floor pool by duplicating the template sprite until it holds floorCount
    /// sprites. The pool is never shrunk.
    /// </summary>
    public void spawnAtLeastSoManyFloors(int floorCount)
    {
        Sprite floorBase = fakeFloor.GetNode<Sprite>("Sprite");
        floorBase.Modulate = TileBlock.floorColor;
        while (fakeFloorTiles.Count < floorCount)
        {
            Sprite newFakeFloor = (Sprite)floorBase.Duplicate();
            fakeFloor.AddChild(newFakeFloor);
            fakeFloorTiles.Add(newFakeFloor);
        }
    }

    /// <summary>
    /// Shows only the first `count` pooled sprites, so leftovers from an earlier, larger growth
    /// stay hidden.
    /// </summary>
    public void makeFakeFloorVisible(int count)
    {
        fakeFloor.Visible = true;
        for (int i = 0; i < fakeFloorTiles.Count; i++)
        {
            fakeFloorTiles[i].Visible = i < count;
        }
    }

    public void updateFloorInstantly()
    {
        fakeFloor.Visible = false;
        Visuals.spawnFloor(floorTilemap, gameState());
    }


    /// <summary>
    /// Returns false without touching saveState when a move cannot start or is invalid. The caller
    /// then frees the unused copy's nodes.
    /// </summary>
    public bool actuallyMakeMoveInDirection(MoveResult moveResult, GameState newGameState)
    {
        if (!canStartMoveCurrently())
        {
            return false;
        }

        if (!moveResult.isValidMove())
        {
            // Escape, no move to animate.
            return false;
        }

        saveState.pushNewState(newGameState);
        finalizeMove(moveResult);
        return true;
    }

    /// <summary>
    /// The animations are queued before the tool flags are reset, because mercilesslyHammerABlock
    /// reads toolTime and the hammered blocks. Config changes are saved once at the end.
    /// </summary>
    public void finalizeMove(MoveResult moveResult)
    {
        updateUndoButtonVisuals();
        bigHand.Visible = false;

        resolveMoveAnimations(moveResult);

        // Highest merge stuff.
        bool configDataModified = false;
        TileBlock highestMergingBlock = moveResult.highestMergingBlock();
        if (highestMergingBlock != null && highestMergingBlock.value > configData.highestMerge)
        {
            configData.highestMerge = highestMergingBlock.value;
            configDataModified = true;
        }


        if (moveResult.isToolAction())
        {
            configDataModified = true;
            if (toolTime == HAMMER_BUTTON_TOOL)
            {
                configData.pickaxesUsed++;
            }
            else if (toolTime == Tool.FREEZE)
            {
                configData.freezesUsed++;
            }
            else if (toolTime == Tool.LINK)
            {
                configData.linksUsed++;
            }

            if (toolTime == Tool.FREEZE)
            {
                // The ice-break tutorial is queued 2.5 s after the first freeze, once the effect
                // has played.
                tween.InterpolateCallback(this, 2.5f, nameof(enqueueTutorialPopup), ConfigData.TUT_BREAK,
                    false);
                tween.Start();
            }

            updateAllUnlockableButtons();
            toolTime = Tool.NONE;
            // Stays set until _Process sees the tool animation end, which keeps tool buttons and
            // undo disabled meanwhile.
            wasHammering = true;
            mobileInput.invalidateFocusedBlock(this);
            updateToolBtnVisibility();
            gameOver = false;
            deathScreen.Visible = false;
        }

        if (configDataModified)
        {
            ConfigSaver.SaveConfig(configData);
        }

        saveAfterMove();
        animating = true;
        tween.Start();
    }

    /// <summary>
    /// Draws a saved run into a ScoreSummary at a quarter of the in-game scale. It skips when that
    /// run is already shown and hides the previously shown run's nodes first.
    /// </summary>
    public static void setupScoreVisualization(Main main, ScoreSummary scoreSummary, SaveState saveState,
        ConfigData configData, int rank)
    {
        if (scoreSummary.currentlyShown == saveState)
        {
            // Nothing to do here.
            return;
        }

        scoreSummary.currentlyShown?.current().hideAllGodotNodes();


        var scoreTileMap = scoreSummary.getGridContainer();
        scoreSummary.setCategoryIdentifiers(saveState, configData);
        scoreSummary.currentlyShown = saveState;
        GameState gameState = saveState.current();
        float describedBiggerThanReal = 0.25f;

        scoreTileMap.Scale = calcTargetScaleStatic(gameState) * describedBiggerThanReal;
        // (66, 66) is the summary's board origin, with the same half-tile correction for odd
        // dimensions as the main board.
        scoreTileMap.Position = new Vector2(66, 66) + new Vector2(
                                    gameState.gridSize.x % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * scoreTileMap.Scale.x : 0,
                                    gameState.gridSize.y % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * scoreTileMap.Scale.y : 0);

        GridView scoreGridView = new GridView(main, scoreTileMap, NATIVE_TILE_SIZE);
        updateVisualsStatic(gameState, scoreTileMap, scoreGridView);
        ScoreGameList.ScoreVector scoreVector =
            new ScoreGameList.ScoreVector(gameState, saveState.skipToolScore);
        scoreSummary.updateScore(scoreVector, gameState, rank, saveState.name);
    }


    public static void updateVisualsStatic(GameState gameState, Node2D container, GridView gridView)
    {
        Visuals.spawnFloorAndNode(container, gameState);
        foreach (TileBlock tileBlock in gameState.getBlocks())
        {
            spawnBlockStatic(gameState, tileBlock, container, gridView);
        }
    }

    /// <summary>
    /// Like spawnBlock but with no delay, effect or tween, and with simpleVisuals on the node.
    /// </summary>
    public static void spawnBlockStatic(GameState gameState, TileBlock tileBlock, Node2D objContainer,
        GridView gridView)
    {
        tileBlock.spawnNodeIfNecessary(objContainer);
        tileBlock.tileNode.Position = gridView.gridToTilePos(tileBlock.getFaceCenterPosition());
        tileBlock.tileNode.simpleVisuals();
        tileBlock.updateTileMap();
        tileBlock.initBlockValue();
    }

    public void restoreVisualsForHammering()
    {
        clearExtras();
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            restoreTileVisual(tileBlock);
        }

        scoreStuffScreen.Visible = false;
        stuckScreen.Visible = false;
        resultConfirmationPopup.Visible = false;
        quitConfirmationPopup.Visible = false;
    }

    /// <summary>
    /// A second tap on the same frozen block breaks its ice and returns true. Any other tap moves
    /// the selection and knocks on ice, lower for larger blocks (value 4 plays at 0.9).
    /// </summary>
    public bool tapOnBlock(Point gridPoint)
    {
        TileBlock block = gameState().getObjectAt(gridPoint);
        if (tappedBlock != null && tappedBlock == block && tappedBlock.frozen)
        {
            breakFreeFromIce(tappedBlock);
            tappedBlock = null;
            return true;
        }
        else
        {
            tappedBlock?.refreshIceMap(false);
            tappedBlock = block;
            tappedBlock?.refreshIceMap(true);
            if (block != null && block.frozen)
            {
                float pitch = 1.1f - (0.05f * block.value);
                soundFx.play("knock_ice.ogg", pitch);
            }
        }

        return false;
    }

    /// <summary>
    /// The preview bar is gold when the locked move would reach the target and white otherwise. Any
    /// peek selection is dropped.
    /// </summary>
    public void movePreviewStarted()
    {
        var currentSpecialTiles = mobileInput.lockedState.specialTiles();
        progressBarExtra.Value = currentSpecialTiles;
        if (currentSpecialTiles >= mobileInput.lockedState.targetTiles())
        {
            progressBarExtra.SelfModulate = Colors.Gold * 2;
        }
        else
        {
            progressBarExtra.SelfModulate = Colors.White * 2;
        }

        tappedBlock?.refreshIceMap(false);
        tappedBlock = null;
    }

    /// <summary>
    /// Hover feedback in tool mode. Moving to a new cell resets the last tint and hides the
    /// preview. Freeze and link brighten a toolable block; freeze and link on an empty cell, or a
    /// pickaxe on a toolable block, show a preview.
    /// </summary>
    public void hammeringHover(Point gridPoint)
    {
        if (lastHammerHoverPoint != gridPoint)
        {
            if (lastHammerHoverBlock?.tileNode != null)
            {
                lastHammerHoverBlock.tileNode.tintNode.Modulate = Colors.White;
            }

            if (hammerHoverHighlight != null)
            {
                hammerHoverHighlight.Visible = false;
            }
        }

        lastHammerHoverPoint = gridPoint;

        GameState state = gameState();
        if (!state.insideBounds(gridPoint))
        {
            return;
        }

        TileBlock hoverBlock = state.getObjectAt(gridPoint);
        bool highlightThisBoi = (toolTime == Tool.FREEZE || toolTime == Tool.LINK) &&
                                hoverBlock != null && hoverBlock.canBeTooled(toolTime);
        bool previewForUs = (toolTime == Tool.FREEZE || toolTime == Tool.LINK) && hoverBlock == null ||
                            toolTime == Tool.PICKAXE && hoverBlock != null && hoverBlock.canBeTooled(toolTime);
        if (highlightThisBoi)
        {
            lastHammerHoverBlock = hoverBlock;
            lastHammerHoverBlock.tileNode.tintNode.Modulate = Colors.White * 2;
        }
        else if (previewForUs)
        {
            // Created lazily in extraContainer. clearExtras frees it and nulls this field, so the
            // next hover creates a new one.
            if (hammerHoverHighlight == null)
            {
                hammerHoverHighlight = createPreview();
            }

            hammerHoverHighlight.Visible = true;
            hammerHoverHighlight.Modulate = Colors.White.LinearInterpolate(Colors.Transparent, 0.2f);
            hammerHoverHighlight.Position = gridView.gridToTilePos(gridPoint);

            hammerHoverHighlight.ZIndex = 5;
        }
    }

    /// <summary>
    /// Only presses count. A press on a new cell picks it, a press on an invalid cell clears the
    /// pick and parks the hammer, and a repeat press can confirm when double-tap confirmation is on
    /// (except for the pickaxe).
    /// </summary>
    public void blockHasBeenChosenForHammering(Point gridPoint, bool pressed)
    {
        GameState state = gameState();
        if (!state.insideBounds(gridPoint))
        {
            return;
        }

        if (pressed)
        {
            TileBlock newToolOrigin = state.getObjectAt(gridPoint);
            if (!pickedToolLocation || hammeredBlock != newToolOrigin || gridPoint != hammeredPoint)
            {
                restoreTileVisual(hammeredBlock);
                if (validPointForTool(gridPoint, newToolOrigin))
                {
                    // For LINK with a pick already made, a valid new cell becomes the far end and
                    // the old far end becomes the origin. The link then shifts along the player's
                    // taps.
                    if (pickedToolLocation && toolTime == Tool.LINK && validLinkPoints(gridPoint, hammerReleasePoint))
                    {
                        hammeredPoint = hammerReleasePoint;
                        hammeredBlock = hammeredBlock2;
                        hammerReleasePoint = gridPoint;
                        hammeredBlock2 = state.getObjectAt(hammerReleasePoint);
                    }
                    else
                    {
                        hammeredPoint = gridPoint;
                        hammeredBlock = newToolOrigin;
                        hammerReleasePoint = gridPoint;
                        hammeredBlock2 = state.getObjectAt(hammerReleasePoint);
                    }

                    pickedToolLocation = true;
                    highlightForHammer(hammeredBlock, hammeredPoint, hammeredBlock2, hammerReleasePoint);
                    playSound("click2.ogg");
                }
                else
                {
                    pickedToolLocation = false;
                    hammeredBlock = null;
                    hammeredBlock2 = null;
                    clearExtras();
                    ghostLink.Visible = false;
                    positionHammerNearButton();
                }
            }
            else if (hammeredBlock != null && DOUBLE_TAP_HAMMER_CONFIRMATION && toolTime != Tool.PICKAXE)
            {
                confirmHammering();
            }

            updateToolBtnVisibility();
        }
    }

    /// <summary>
    /// Checks a single cell when picking. Freeze accepts empty cells inside the board, link accepts
    /// any empty cell, and other tools need a block that accepts the tool.
    /// </summary>
    public bool validPointForTool(Point gridPoint, TileBlock tileBlock)
    {
        switch (toolTime)
        {
            case Tool.NONE:
                return false;
            case Tool.LINK:
                return tileBlock == null || tileBlock.canBeTooled(toolTime);
            case Tool.FREEZE:
                return (tileBlock == null && gameState().insideBounds(gridPoint)) ||
                       (tileBlock != null && tileBlock.canBeTooled(toolTime));
            default:
                return tileBlock != null && tileBlock.canBeTooled(toolTime);
        }
    }

    /// <summary>
    /// Unlike validPointForTool, this requires a pick to exist and checks LINK with both endpoints
    /// through GameState.
    /// </summary>
    public bool validToolUsageArguments(Point gridPoint, TileBlock tileBlock, Point secondPoint)
    {
        if (!pickedToolLocation)
        {
            return false;
        }

        switch (toolTime)
        {
            case Tool.NONE:
                return false;
            case Tool.LINK:
                return validLinkPoints(gridPoint, secondPoint);
            case Tool.FREEZE:
                return (tileBlock == null && gameState().insideBounds(gridPoint)) ||
                       (tileBlock != null && tileBlock.canBeTooled(toolTime));
            default:
                return tileBlock != null && tileBlock.canBeTooled(toolTime);
        }
    }

    /// <summary>
    /// Dragging in LINK mode moves the far end. Buttons are refreshed only when the far block
    /// changes or the end is on an empty cell.
    /// </summary>
    public void hammeringDragInput(Point gridPoint)
    {
        if (gridPoint != hammerReleasePoint && gameState().insideBounds(gridPoint) && toolTime == Tool.LINK &&
            pickedToolLocation)
        {
            TileBlock block = hammeredBlock2;
            hammerReleasePoint = gridPoint;
            hammeredBlock2 = gameState().getObjectAt(gridPoint);
            highlightForHammer(hammeredBlock, hammeredPoint, hammeredBlock2, hammerReleasePoint);
            if (hammeredBlock2 != block || hammeredBlock2 == null)
            {
                updateToolBtnVisibility();
            }
        }
    }

    /// <summary>
    /// Queues the tool's effect at dissolveTime (1 s, or 2 s for a dramatic ending), positions and
    /// animates the hammer(s), scares the faces and shakes the screen.
    /// </summary>
    public void mercilesslyHammerABlock(MoveResult hammerResult)
    {
        restoreTileVisual(hammeredBlock);
        clearExtras();

        TweenGDX tween = new TweenGDX(this.tween);
        tween.beginParallel();
        float delay = 1f;
        if (hammerResult.twistResult == 2)
        {
            delay = 2;
        }

        float scaleTime = 0.2f;
        float imageTime = 0.8f;
        float dissolveTime = delay;
        if (toolTime == Tool.HAMMER)
        {
            playSound("charge1.ogg");
            tween.InterpolateCallback(this, dissolveTime, nameof(destroyEffect), hammeredBlock);
        }
        else if (toolTime == Tool.FREEZE)
        {
            // The fake floor in the background is rendered first, so the ice order is ok this way.
            TileBlock frozenBlock = hammerResult.newBlock;
            playSound("charge2.ogg");
            tween.beginParallel();
            tween.InterpolateCallback(this, dissolveTime / 2, nameof(preFreezeEffect), hammeredBlock, frozenBlock);

            tween.InterpolateCallback(this, dissolveTime, nameof(freezeEffect), hammeredBlock, frozenBlock);
            tween.endParallel();
        }
        else if (toolTime == Tool.SAW)
        {
            playSound("charge1.ogg");
            tween.beginParallel();
            foreach (TileBlock spawnedBlock in hammerResult.spawnedTiles)
            {
                // The saw's cut callbacks go straight onto the Godot tween at dissolveTime.
                this.tween.InterpolateCallback(this, dissolveTime, nameof(cutEffect), spawnedBlock);
            }

            this.tween.InterpolateCallback(this, dissolveTime, nameof(cutEffectBig), hammeredBlock);
            tween.endParallel();
        }
        else if (toolTime == Tool.GOOP)
        {
            TileBlock frozenBlock = hammerResult.newBlock;
            playSound("charge2.ogg");
            tween.beginParallel();
            // Same as for freezing!
            tween.InterpolateCallback(this, dissolveTime / 2, nameof(preFreezeEffect), hammeredBlock, frozenBlock);
            tween.InterpolateCallback(this, dissolveTime, nameof(goopEffect), hammeredBlock, frozenBlock);
            tween.endParallel();
        }
        else if (toolTime == Tool.PICKAXE)
        {
            playSound("charge1.ogg");
            tween.beginParallel();
            foreach (TileBlock spawnedBlock in hammerResult.spawnedTiles)
            {
                tween.InterpolateCallback(this, dissolveTime, nameof(cutEffect), spawnedBlock);
            }

            foreach (TileBlock destroyedBlock in hammerResult.destroyedBlocks)
            {
                tween.InterpolateCallback(this, dissolveTime, nameof(pickaxeEffect), destroyedBlock);
            }

            tween.InterpolateCallback(this, dissolveTime, nameof(pickaxeEffect), hammeredBlock);
            tween.endParallel();
        }
        else if (toolTime == Tool.LINK)
        {
            ghostLink.Visible = false;
            playSound("charge1.ogg");

            tween.InterpolateCallback(this, dissolveTime, nameof(linkEffect), hammeredBlock, hammeredBlock2,
                hammerResult.newBlock);
        }

        string animationName = "Hit";

        if (toolTime == Tool.LINK)
        {
            if (hammerResult.twistResult == 2)
            {
                animationName = "DramaticStab";
            }
            else
            {
                animationName = "Stab";
            }

            positionHammersNearTiles((Vector2)hammeredPoint, (Vector2)hammerReleasePoint);
        }
        else if (toolTime == Tool.PICKAXE || hammeredBlock == null)
        {
            positionHammerNearTile((Vector2)hammeredPoint);
        }
        else
        {
            positionHammerNearTile(hammeredBlock);
        }

        AnimationPlayer animationPlayer = hammerNode.GetNode<AnimationPlayer>("AnimationPlayer");
        animationPlayer.Play(animationName);

        // The hammer node is bound into the callback and the field is cleared. despawnHammer and
        // spawnHammer then leave it alone, and hammerAnimationFinished frees it after "Fade".
        animationPlayer.Connect("animation_finished", this, nameof(hammerAnimationFinished),
            new Godot.Collections.Array { hammerNode });

        hammerNode = null;

        if (hammer2Node != null)
        {
            AnimationPlayer animationPlayer2 = hammer2Node.GetNode<AnimationPlayer>("AnimationPlayer");
            animationPlayer2.Play(animationName);

            animationPlayer2.Connect("animation_finished", this, nameof(hammerAnimationFinished),
                new Godot.Collections.Array { hammer2Node });

            hammer2Node = null;
        }

        changeAllFacesToAnxious();
        hammeredBlock?.tileNode.faceScared();
        // Shake strength is 60 × the hammered block's value, or 240 when the target was an empty
        // cell.
        int shakeLevel = 4;
        if (hammeredBlock != null)
        {
            shakeLevel = hammeredBlock.value;
        }

        tween.beginSequence();
        tween.InterpolateCallback(container, delay, "shake", 60 * shakeLevel);
        if (hammerResult.twistResult == 2)
        {
            tween.InterpolateCallback(this, 0f, nameof(startFinalAnimationPart1));
        }
        else
        {
            tween.beginParallel();
            if (toolTime == Tool.LINK)
            {
                Visuals.linkLightning(gridView, hammeredPoint, hammerReleasePoint, particlesContainer, tween);
            }

            tween.InterpolateCallback(this, scaleTime, nameof(changeAllFacesToScared));
            tween.InterpolateCallback(this, scaleTime + imageTime, nameof(changeAllFacesToRelax));
            tween.endParallel();
        }

        tween.endSequence();
        tween.endParallel();
        tween.start();
    }


    /// <summary>
    /// Applies the unfreeze to a copy with node references, pushes it and autosaves, then plays the
    /// effect through `tween`. Setting animating makes _Process run checkDeath after it finishes.
    /// </summary>
    public void breakFreeFromIce(TileBlock block)
    {
        GameState copiedState = copyGameState(gameState(), true);
        MoveResult iceMove = copiedState.unfreezeBlockAt(block.firstPoint());
        TileBlock iceBlock = iceMove.newBlock;
        spawnBlock(iceBlock, 0f, false);
        saveState.pushNewState(copiedState);
        // This is too nasty to put in one animation file, so the animation gets treated seperately.
        saveAfterMove();
        mobileInput.invalidateFocusedBlock(this);
        updateToolBtnVisibility();

        TweenGDX tweenTime = new TweenGDX(tween);
        tweenTime.beginSequence();
        tweenTime.InterpolateCallback(this, 0, nameof(breakIceEffect), iceBlock);
        tweenTime.endSequence();
        tween.Start();


        gameOver = false;

        animating = true;
        stuckScreen.Visible = false;
        deathScreen.Visible = false;
        tweenStuckScreen.StopAll();
    }

    public void breakIceEffect(TileBlock tileBlock)
    {
        foreach (Point point in tileBlock.tiles)
        {
            var particles = Visuals.createIceBreakParticles();
            particles.Position = (Vector2)point * NATIVE_TILE_SIZE + Vector2.One * NATIVE_TILE_SIZE / 2;
            particlesContainer.AddChild(particles);
        }

        // Larger blocks thaw lower: value 5 plays at 0.8.
        float pitch = (1.2f - tileBlock.value * 0.08f);
        playSound("unfreeze.ogg", pitch);
        container.CallDeferred("shake", 5);
        soundFx.play("knock_ice.ogg", pitch);
    }

    /// <summary>
    /// Each hammer goes through its strike animation, then "Fade", and is freed when the fade ends.
    /// </summary>
    public void hammerAnimationFinished(String animationName, Node2D hammerNode)
    {
        if (animationName == "Hit" || animationName == "Stab" || animationName == "DramaticStab")
        {
            AnimationPlayer animationPlayer = hammerNode.GetNode<AnimationPlayer>("AnimationPlayer");
            animationPlayer.Play("Fade");
            vibrate(200);
        }
        else if (animationName == "Fade")
        {
            hammerNode.QueueFree();
        }
    }

    /// <summary>
    /// Reuses an existing hammer. LINK spawns a second, mirrored one and uses "Idle2"; freeze swaps
    /// the hammer sprite for the wand.
    /// </summary>
    public void spawnHammer(Tool tool)
    {
        String hammerAnimation = "Idle";
        if (hammerNode == null)
        {
            hammerNode = LoadResource<Node2D>("Hammering.tscn");
            if (tool == Tool.FREEZE)
            {
                hammerNode.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
                hammerNode.GetNode<Sprite>("Hammer/WandSprite").Visible = true;
            }
            else if (tool == Tool.LINK)
            {
                hammerNode.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
                hammerNode.GetNode<Sprite>("Hammer/TeslaSprite").Visible = true;

                hammer2Node = LoadResource<Node2D>("Hammering.tscn");
                hammer2Node.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
                hammer2Node.GetNode<Sprite>("Hammer/TeslaSprite").Visible = true;
                container.AddChild(hammer2Node);
                hammer2Node.Scale = new Vector2(-1, 1);
                hammerAnimation = "Idle2";
            }

            container.AddChild(hammerNode);
        }

        hammerNode.GetNode<AnimationPlayer>("AnimationPlayer").Play(hammerAnimation);
        if (hammer2Node != null)
        {
            hammer2Node.GetNode<AnimationPlayer>("AnimationPlayer").Play(hammerAnimation);
        }
    }

    public void despawnHammer()
    {
        hammerNode?.QueueFree();
        hammerNode = null;
        hammer2Node?.QueueFree();
        hammer2Node = null;
    }

    /// <summary>
    /// Everything in extraContainer is temporary (previews, popups, rubble). The hover highlight
    /// lived there too, so its reference is cleared.
    /// </summary>
    public void clearExtras()
    {
        foreach (object child in extraContainer.GetChildren())
        {
            ((Node)child).QueueFree();
        }

        hammerHoverHighlight = null;
        foreach (TileMap tileMap in toolPreviews)
        {
            tileMap.Clear();
        }
    }

    /// <summary>
    /// Wiggles one block per step, going through the blocks ordered by a directional comparison on
    /// (0, −1) and reversed. Only blocks that accept the tool, or frozen blocks while prompting,
    /// wiggle, and frozen ones also flash.
    /// </summary>
    public void handleHammertimeAnimation(float timeDelta)
    {
        hammerShakingAnimationCounter += timeDelta;
        if (hammerShakingAnimationCounter > hammerShakingAnimationInterval)
        {
            List<TileBlock> tileBlocks = new List<TileBlock>(gameState().getBlocks());
            TileBlockDirectionalComp comp = new TileBlockDirectionalComp(new Point(0, -1));
            tileBlocks.Sort(comp);
            tileBlocks.Reverse();

            // The position is reset when blocks disappeared since the last step, so it stays a
            // valid index.
            if (this.hammerShakingAnimationPos >= tileBlocks.Count)
            {
                this.hammerShakingAnimationPos = 0;
            }

            if (tileBlocks.Count <= 0)
            {
                return;
            }

            TileBlock current = tileBlocks[this.hammerShakingAnimationPos];
            if (current.tileNode != null)
            {
                if (current.canBeTooled(toolTime) || (promptToCleanupFrozenBlocks && current.frozen))
                {
                    if (current.frozen)
                    {
                        tween.InterpolateProperty(current.tileNode, "modulate", Colors.White * 2,
                            Colors.White, 0.3f, Tween.TransitionType.Linear, Tween.EaseType.InOut);
                    }

                    tween.InterpolateProperty(current.tileNode, "rotation", 0.0f,
                        0.1f, 0.1f, Tween.TransitionType.Linear, Tween.EaseType.InOut);
                    tween.InterpolateProperty(current.tileNode, "rotation", 0.1f,
                        -0.1f, 0.1f, Tween.TransitionType.Linear,
                        Tween.EaseType.InOut, 0.1f);
                    tween.InterpolateProperty(current.tileNode, "rotation", -0.1f,
                        0f, 0.1f, Tween.TransitionType.Linear, Tween.EaseType.InOut,
                        0.2f);
                    tween.Start();
                }
            }

            this.hammerShakingAnimationPos++;
            if (hammerShakingAnimationPos >= tileBlocks.Count)
            {
                hammerShakingAnimationCounter = 0;
                hammerShakingAnimationPos = 0;
            }
            else
            {
                // Subtracting the step re-arms the next shake about 0.05 s later. After the last
                // block the counter goes to 0, giving a full 1 s pause before the next pass.
                this.hammerShakingAnimationCounter -= this.hammerShakingAnimationStep;
            }
        }
    }


    public void changeAllFacesToRelax()
    {
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            tileBlock.tileNode?.faceRelaxed();
        }
    }

    public void changeAllFacesToWorried()
    {
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            tileBlock.tileNode?.faceWorried();
        }
    }

    public void changeAllFacesToAnxious()
    {
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            tileBlock.tileNode?.faceAnxious();
        }
    }

    public void changeAllFacesToScared()
    {
        foreach (TileBlock tileBlock in gameState().getBlocks())
        {
            tileBlock.tileNode?.faceScared();
        }
    }

    public Vector2 calcTargetScale()
    {
        return new Vector2(baseScale / gameState().calcGridScale(), baseScale / gameState().calcGridScale());
    }

    public static Vector2 calcTargetScaleStatic(GameState gameState)
    {
        return new Vector2(baseScale / gameState.calcGridScale(),
            baseScale / gameState.calcGridScale());
    }

    public Vector2 calcBoardPixelSize()
    {
        return new Vector2(gridView.tileWidth, gridView.tileHeight) *
               new Vector2(gameState().gridSize.x, gameState().gridSize.y);
    }

    /// <summary>
    /// Gameplay touch and mouse input go to MobileInput, and only after the intro has finished.
    /// </summary>
    public override void _UnhandledInput(InputEvent inputEvent)
    {
        base._UnhandledInput(inputEvent);
        if (!fullyLoaded)
        {
            return;
        }

        if (uiState == UIState.GAMEPLAY)
            mobileInput.handleInput(inputEvent, gameState(), this);
    }

    /// <summary>
    /// Swaps the cursor image on left press and release, with its hotspot at (16, 16).
    /// </summary>
    public void updateMouseCursor(InputEvent inputEvent)
    {
        if (inputEvent is InputEventMouseButton inputEventMouseButton && inputEventMouseButton.ButtonIndex == (int)ButtonList.Left)
        {
            Resource cursor;
            if (inputEventMouseButton.Pressed)
            {
                cursor = ResourceLoader.Load("res://cursor/cursor2.png");
            }
            else
            {
                cursor = ResourceLoader.Load("res://cursor/cursor1.png");
            }

            Input.SetCustomMouseCursor(cursor, Input.CursorShape.Arrow, new Vector2(16, 16));
        }
    }

    /// <summary>
    /// The cursor updates even during the intro. After loading, any press speeds a running death
    /// sequence to 6× and advances the result screens. Keyboard gameplay is handled only when no
    /// drag is in progress.
    /// </summary>
    public override void _Input(InputEvent inputEvent)
    {
        base._Input(inputEvent);
        updateMouseCursor(inputEvent);
        if (!fullyLoaded)
        {
            return;
        }

        if (inputEvent is InputEventScreenTouch inputEventScreenTouch && inputEventScreenTouch.Pressed)
        {
            if (gameOver && animating)
            {
                // Speed up death animation if it is still happening.
                tween.PlaybackSpeed = 6;
            }

            if (uiState == UIState.SHOW_SCORE)
            {
                changeUIState(UIState.SHOW_LEADERBOARD);
            }
        }

        if (inputEvent is InputEventKey inputEventKey && inputEvent.IsPressed())
        {
            if (gameOver && animating)
            {
                // Speed up death animation if it is still happening.
                tween.PlaybackSpeed = 6;
            }

            if (uiState == UIState.SHOW_SCORE)
            {
                changeUIState(UIState.SHOW_LEADERBOARD);
            }
            else if (uiState == UIState.SHOW_LEADERBOARD)
            {
                changeUIState(UIState.SHOW_UNLOCK);
            }
            // Keyboard Input!
            else if (uiState == UIState.GAMEPLAY && !mobileInput.isDragging())
            {
                if (inputEvent.IsAction("ui_quit"))
                {
                    quitConfirmationPopup.Visible = !quitConfirmationPopup.Visible;
                }

                if (inputEvent.IsAction("ui_reset"))
                {
                    recordCurrentStateInHistoryAndPotentiallyAsHighscore(true);
                }

                if (inputEvent.IsAction("quicksave"))
                {
                    testSave();
                }

                if (inputEvent.IsAction("quickload"))
                {
                    testLoad();
                }


                Point pushDir = default(Point);
                bool pushNewState = false;
                if (inputEvent.IsAction("ui_up"))
                {
                    pushDir = (Point)Vector2.Up;
                    pushNewState = true;
                }
                else if (inputEvent.IsAction("ui_down"))
                {
                    pushDir = (Point)Vector2.Down;
                    pushNewState = true;
                }
                else if (inputEvent.IsAction("ui_left"))
                {
                    pushDir = (Point)Vector2.Left;
                    pushNewState = true;
                }
                else if (inputEvent.IsAction("ui_right"))
                {
                    pushDir = (Point)Vector2.Right;
                    pushNewState = true;
                }

                if (pushNewState)
                {
                    // Keyboard moves use the same copy → move → commit path as touch. A rejected
                    // copy frees its nodes.
                    GameState newState = copyGameState(gameState(), true);
                    MoveResult moveResult = newState.movePlayer(pushDir, false, default(Point), false);
                    if (!actuallyMakeMoveInDirection(moveResult, newState))
                    {
                        newState.freeNodesIfLast();
                    }
                }
                else if (inputEvent.IsAction("undo"))
                {
                    undoToPreviousState();
                }
            }
        }
    }


    /// <summary>
    /// Writes the quicksave and a second copy stamped with the Unix time, so earlier quicksaves are
    /// kept.
    /// </summary>
    public void testSave()
    {
        saveSaveStateWithUndoInfo(QUICKSAVE, saveState);
        saveSaveStateWithUndoInfo(QUICKSAVE + "_" + OS.GetUnixTime(), saveState);
    }


    public void testLoad()
    {
        loadGame(QUICKSAVE);
    }

    /// <summary>
    /// History loads on first use only; saveHistory refuses to write until this has happened.
    /// </summary>
    public ScoreGameList getHistoryCached()
    {
        if (!historyLoaded)
        {
            loadHistory();
            historyLoaded = true;
        }

        return historyGameList;
    }

    public void loadHistory()
    {
        // With DEBUG_DUMP, the stored file is copied into user storage and nothing is loaded.
        if (DEBUG_DUMP)
        {
            Storage.dumpFileIntoUserStorage(HISTORY_SAVE + ".save");
            return;
        }


        ScoreGameList loadedHistory = Storage.loadFromFileRaw<ScoreGameList>(HISTORY_SAVE);
        if (loadedHistory != null)
        {
            this.historyGameList = loadedHistory;
        }
    }

    /// <summary>
    /// Skipped on HTML5 and when DEBUG_DUMP or NEVER_SAVE is set. The historyLoaded check keeps an
    /// empty, never-loaded list from overwriting the stored history.
    /// </summary>
    public void saveHistory()
    {
        if (!DEBUG_DUMP && !NEVER_SAVE)
        {
            if (isOnHtml())
            {
                return;
            }

            if (!historyLoaded)
            {
                return; // Just as insurance. Should not happen at all 
            }

            Storage.saveToFile(HISTORY_SAVE, historyGameList);
        }
    }

    public void loadHighScore()
    {
        if (DEBUG_DUMP)
        {
            Storage.dumpFileIntoUserStorage(HIGHSAVE + ".save");
            return;
        }


        ScoreGameList loadedHighscore = Storage.loadFromFileRaw<ScoreGameList>(HIGHSAVE);
        if (loadedHighscore != null)
        {
            this.highScoreList = loadedHighscore;
        }

        updateHighscoresForCategory();
    }


    public void saveHighScore()
    {
        if (!DEBUG_DUMP && !NEVER_SAVE)
        {
            if (isOnHtml())
            {
                return;
            }

            Storage.saveToFile(HIGHSAVE, highScoreList);
        }
    }

    /// <summary>
    /// Autosaves the whole SaveState with its undo stack after each committed change, except on
    /// HTML5 and during cinematics.
    /// </summary>
    public void saveAfterMove()
    {
        if (!DEBUG_DUMP && !NEVER_SAVE)
        {
            if (isOnHtml())
            {
                return;
            }

            if (!cinematic)
            {
                // Autosave instead of manual save
                saveSaveStateWithUndoInfo(AUTOSAVE, saveState);
            }
        }
    }

    public void saveSaveStateWithUndoInfo(String filename, SaveState saveState)
    {
        Storage.saveToFile(filename, saveState);
    }


    public bool loadAutoSave()
    {
        if (DEBUG_DUMP)
        {
            Storage.dumpFileIntoUserStorage(AUTOSAVE + ".save");
            return false;
        }

        return loadGame(AUTOSAVE);
    }

    /// <summary>
    /// Accepts only a state that passes validState. It frees the old board, swaps in the loaded
    /// SaveState, restores its transient fields, attaches it to this Main and redraws. A finished
    /// game reopens on its death screen, and a game with more than two spawned ids hides the hint
    /// hand.
    /// </summary>
    public bool loadGame(String filename)
    {
        SaveState saveState = Storage.loadFromFileRaw<SaveState>(filename);
        if (saveState != null && saveState.validState())
        {
            freeAllNodes();
            tween.RemoveAll();
            this.saveState = saveState;
            saveState.restoreTransientFields();
            GameState loadedGameState = saveState.current();
            loadedGameState.init(this);
            container.Scale = new Vector2(baseScale / loadedGameState.calcGridScale(),
                baseScale / loadedGameState.calcGridScale());
            container.Set("exxtraOffset",
                new Vector2(gameState().gridSize.x % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * container.Scale.x : 0,
                    gameState().gridSize.y % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * container.Scale.y : 0));
            updateVisuals();
            gameOver = false;
            updateToolBtnVisibility();
            if (saveState.status != 0)
            {
                // game was lost.
                startDeathScreenAnimations(false, false, false);
            }
            else
            {
                checkDeath();
            }

            if (loadedGameState.idCounter > 2)
            {
                bigHand.Visible = false;
            }

            return true;
        }

        return false;
    }

    public void freeAllNodes()
    {
        saveState.reallyFreeAllGodotNodes();
    }

    /// <summary>
    /// With node references copied, every state in the copy is attached to `instance` again.
    /// Without them, as for score snapshots, the copy holds no link to live nodes.
    /// </summary>
    public static SaveState copySaveState(SaveState saveState, bool copyReferencesToGodotNodes)
    {
        SaveState copiedSave = SaveState.deepCopy(saveState, 1, copyReferencesToGodotNodes);
        if (copyReferencesToGodotNodes)
        {
            foreach (GameState otherState in copiedSave.gameStates)
            {
                otherState.init(instance);
            }
        }

        return copiedSave;
    }


    public static GameState copyGameState(GameState gameState, bool copyReferencesToGodotNodes)
    {
        GameState copiedState = GameState.gameplayDeepCopy(gameState, copyReferencesToGodotNodes);
        if (copyReferencesToGodotNodes)
        {
            // Nodes are not deep copied, because that makes no sense, but pointer is still pointer.
            copiedState.init(instance);
        }

        return copiedState;
    }

    public bool canUndo()
    {
        return saveState.canUndo();
    }

    /// <summary>
    /// Refused while animating. Nodes are hidden, tweens and sparks cleared, and the previous state
    /// is popped. The undo count is carried onto the restored state (2 becomes 3), the global
    /// counter is raised and both are saved, and the board is rescaled and redrawn.
    /// </summary>
    public void undoToPreviousState()
    {
        if (saveState.canUndo() && !animating)
        {
            gameState().hideAllGodotNodes();
            tween.RemoveAll();
            nonGameplayTween.RemoveAll();

            updateHintBtn(false);
            foreach (object child in particles2Container.GetChildren())
            {
                ((Node)child).QueueFree();
            }


            int oldUsed = gameState().undosUsed;
            saveState.popLatestStateDueToUndo();
            gameState().undosUsed = oldUsed + 1;
            saveAfterMove();
            configData.undosUsed++;
            ConfigSaver.SaveConfig(configData);
            container.Scale = new Vector2(baseScale / gameState().calcGridScale(),
                baseScale / gameState().calcGridScale());
            container.Set("exxtraOffset",
                new Vector2(gameState().gridSize.x % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * container.Scale.x : 0,
                    gameState().gridSize.y % 2 == 1 ? -NATIVE_TILE_SIZE / 2f * container.Scale.y : 0));

            gameOver = false;
            restoreVisualsForHammering();
            updateVisuals();
            mobileInput.invalidateFocusedBlock(this);
            updateToolBtnVisibility();
            tweenStuckScreen.StopAll();
            checkDeath();
            playSound("click2.ogg");
        }
    }

    /// <summary>
    /// Returns the shared loaded material. newTintShaderMaterial duplicates its material instead,
    /// so each node can get its own parameters.
    /// </summary>
    public ShaderMaterial grayscaleShaderMaterial()
    {
        return GD.Load<ShaderMaterial>("res://fx/GrayscaleShaderMaterial.tres");
    }

    public Label createScorePopup()
    {
        return GD.Load<PackedScene>("res://ScorePopupV2.tscn").Instance<Label>();
    }

    public static ShaderMaterial newTintShaderMaterial()
    {
        return (ShaderMaterial)GD.Load<ShaderMaterial>("res://fx/TintShaderMaterial.tres").Duplicate();
    }

    public Node2D createShine()
    {
        return ResourceLoader.Load<PackedScene>("res://fx/Shine.tscn").Instance<Node2D>();
    }

    /// <summary>
    /// Accepts names with or without ".tscn" and instances them from the resource root.
    /// </summary>
    public static T LoadResource<T>(String name) where T : class
    {
        if (!name.EndsWith(".tscn"))
        {
            name = name + ".tscn";
        }

        return GD.Load<PackedScene>("res://" + name).Instance<T>();
    }

    /// <summary>
    /// When previews has no entry at id, one preview sprite is appended under content/preview, and
    /// previews[id] is returned.
    /// </summary>
    public Sprite getPreview(int id)
    {
        if (previews.Count <= id)
        {
            Sprite newPreview = GD.Load<PackedScene>("res://preview.tscn").Instance<Sprite>();
            newPreview.ZIndex = 10;
            GetNode("content/preview").AddChild(newPreview);
            previews.Add(newPreview);
        }

        return previews[id];
    }

    private Sprite createPreview(bool x = false)
    {
        string path = "res://preview.tscn";
        if (x)
        {
            path = "res://previewx.tscn";
        }

        Sprite newPreview = GD.Load<PackedScene>(path).Instance<Sprite>();
        extraContainer.AddChild(newPreview);
        return newPreview;
    }

    public void hideAllPreviews()
    {
        foreach (Sprite preview in previews)
        {
            preview.Modulate = new Color(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// restartNotif is true when the modifiers in config differ from the ones this game started
    /// with. anythingNotif is true when any unlock is still flagged new.
    /// </summary>
    public void updateRetryNotif()
    {
        bool notif = saveState.startSizeBonus != configData.sizeBonus ||
                     saveState.startGold != configData.goldCount ||
                     saveState.startAnchor != configData.anchorCount;
        EmitSignal(nameof(restartNotif), notif);
        bool notif2 = configData.sizeNew != 0 || configData.anchorModeNew || configData.goldModeNew;
        EmitSignal(nameof(anythingNotif), notif2);
    }

    /// <summary>
    /// A quit request frees the particle pools and the last state's nodes and prints stray nodes
    /// (when FREE_NODES_ON_EXIT) before quitting. Back requests toggle the quit popup, except in
    /// exhibition mode.
    /// </summary>
    public override void _Notification(int what)
    {
        base._Notification(what);

        if (what == MainLoop.NotificationWmQuitRequest)
        {
            if (FREE_NODES_ON_EXIT)
            {
                Visuals.freeAllParticles();
                saveState.freeNodesIfLast();
                PrintStrayNodes();
            }

            GetTree().Quit();
        }

        if (what == MainLoop.NotificationWmGoBackRequest)
        {
            if (EXHIBITION_MODE)
            {
                return;
            }

            quitConfirmationPopup.Visible = !quitConfirmationPopup.Visible;
        }
    }

    /// <summary>
    /// Toggling pause also closes both confirmation popups and drops any focused block.
    /// </summary>
    public void _on_PauseBtn_pressed()
    {
        soundFx.play("click.ogg");
        paused = !paused;
        resultConfirmationPopup.Visible = false;
        quitConfirmationPopup.Visible = false;
        mobileInput.invalidateFocusedBlock(this);

        EmitSignal(nameof(pauseSignal), paused);
    }

    public void _on_PausePanel_muteBtnPressed()
    {
        configData.muted = !configData.muted;
        configData.updateAudioBus();
        EmitSignal(nameof(muteSignal), configData.muted, true);
        ConfigSaver.SaveConfig(configData);
    }

    public void _on_PausePanel_muteSfxBtnPressed()
    {
        configData.sfxMuted = !configData.sfxMuted;
        configData.updateAudioBus();
        EmitSignal(nameof(muteSfxSignal), configData.sfxMuted, true);
        ConfigSaver.SaveConfig(configData);
    }

    public void _on_PausePanel_vibrateBtnPressed()
    {
        configData.vibrationEnabled = !configData.vibrationEnabled;
        EmitSignal(nameof(vibrationSignal), configData.vibrationEnabled, !isMobile(), true);
        ConfigSaver.SaveConfig(configData);
    }

    public void _on_PausePanel_fullscreenBtnPressed()
    {
        configData.fullscreen = !configData.fullscreen;
        configData.refreshFullscreen();
        EmitSignal(nameof(fullscreenSignal), configData.fullscreen, !isMobile(), true);
        ConfigSaver.SaveConfig(configData);
    }

    public void _on_PausePanel_coolBtnPressed()
    {
        if (cool.openURL(this))
        {
            ConfigSaver.SaveConfig(configData);
        }
    }

    /// <summary>
    /// Press squashes the bouncy button toward 0.9 with an inward kick, and release springs it back
    /// to 1 with an outward kick.
    /// </summary>
    private void coolButtonDown()
    {
        coolButton.scaleTarget = Vector2.One * 0.9f;
        coolButton.scaleVelocity = Vector2.One * -2;
    }

    private void coolButtonUp()
    {
        coolButton.scaleTarget = Vector2.One;
        coolButton.scaleVelocity = Vector2.One * 3;
    }

    public void _on_LikeBtn_pressed()
    {
        if (cool.openURL(this))
        {
            ConfigSaver.SaveConfig(configData);
        }
    }

    public void _on_PausePanel_restartBtnPressed()
    {
        paused = false;
        EmitSignal(nameof(pauseSignal), paused);
        if (!gameOver)
        {
            recordCurrentStateInHistoryAndPotentiallyAsHighscore(true);
        }
    }

    /// <summary>
    /// Moves to the next cool item and shows its image. A visible button gets a squash kick; a
    /// hidden one appears from zero scale.
    /// </summary>
    public void _on_PausePanel_likeBtnPressed()
    {
        if (cool == null)
        {
            cool = Cool.getRandomCool(configData.rated);
        }

        cool = cool.hearts(configData.rated);
        coolButton.TextureNormal = cool.loadImage();
        if (coolButton.Visible)
        {
            coolButton.scaleVelocity = new Vector2(-5, -5);
        }
        else
        {
            coolButton.RectScale = Vector2.Zero;
            coolButton.Visible = true;
        }
    }

    /// <summary>
    /// Index 0 of skipToolScore is used for the hammer button throughout this class, 1 for freeze
    /// and 2 for link. Buttons show only when the tool is unlocked, scored, and not in a cinematic
    /// or after game over.
    /// </summary>
    public bool shouldShowHammerButton()
    {
        if (!configData.unlockedPickaxe || saveState.skipToolScore[0])
        {
            return false;
        }

        return !cinematic && !gameOver;
    }

    /// <summary>
    /// Disabled while another tool mode is active, during a tool animation, or with no tokens left.
    /// </summary>
    public bool shouldDisableHammerButton()
    {
        return (toolTime != Tool.NONE && toolTime != HAMMER_BUTTON_TOOL) || (wasHammering ||
                                                                             gameState().unusedToolTokens(
                                                                                 HAMMER_BUTTON_TOOL) <= 0);
    }

    public bool shouldShowFreezeButton()
    {
        if (!configData.unlockedFreeze || saveState.skipToolScore[1])
        {
            return false;
        }

        return !cinematic && !gameOver;
    }

    public bool shouldDisableFreezeButton()
    {
        return (toolTime != Tool.NONE && toolTime != Tool.FREEZE) ||
               (wasHammering || gameState().unusedToolTokens(Tool.FREEZE) <= 0);
    }

    public bool shouldShowLinkButton()
    {
        if (!configData.unlockedLink || saveState.skipToolScore[2])
        {
            return false;
        }

        return !cinematic && !gameOver;
    }

    public bool shouldDisableLinkButton()
    {
        return (toolTime != Tool.NONE && toolTime != Tool.LINK) ||
               (wasHammering || gameState().unusedToolTokens(Tool.LINK) <= 0);
    }

    /// <summary>
    /// Pressing the active tool's button cancels it and restores the board. Pressing another tool
    /// enters that mode, parks the hammer at its button, and sets the wiggle counter to 0.9 s so
    /// the first wiggle comes 0.1 s later.
    /// </summary>
    public void toggleTool(Tool tool)
    {
        if (wasHammering)
        {
            return;
        }

        if (toolTime == tool)
        {
            // Set and stop hammering.
            toolTime = Tool.NONE;
            if (hammeredBlock != null)
            {
                restoreTileVisual(hammeredBlock);
            }

            ghostLink.Visible = false;
            clearExtras();
            pickedToolLocation = false;
            hammeredBlock = null;
            hammeredBlock2 = null;
            despawnHammer();
            changeAllFacesToRelax();
            mobileInput.invalidateFocusedBlock(this);
            updateToolBtnVisibility();
            checkDeath();
            playSound("click2.ogg");
            return;
        }
        else
        {
            restoreVisualsForHammering();
            // Stop peeking. Hammer shake misplaced when peeksurface block was destroyed.
            tappedBlock = null;
            tweenStuckScreen.StopAll();
            hammerShakingAnimationPos = 0;
            hammerShakingAnimationCounter = hammerShakingAnimationInterval - 0.1f;
            promptToCleanupFrozenBlocks = false;
            toolTime = tool;
            pickedToolLocation = false;
            hammeredBlock = null;
            hammeredBlock2 = null;
            spawnHammer(tool);
            positionHammerNearButton();
        }

        darkShade.Modulate = Colors.Transparent;
        mobileInput.invalidateFocusedBlock(this);
        updateToolBtnVisibility();
        playSound("click2.ogg");
    }

    public void _on_HammerBtn_pressed()
    {
        toggleTool(HAMMER_BUTTON_TOOL);
    }

    public void _on_FreezeBtn_pressed()
    {
        toggleTool(Tool.FREEZE);
    }

    public void _on_SawBtn_pressed()
    {
        toggleTool(Tool.SAW);
    }

    public void _on_GoopBtn_pressed()
    {
        toggleTool(Tool.GOOP);
    }

    public void _on_PickaxeBtn_pressed()
    {
        toggleTool(Tool.PICKAXE);
    }

    public void _on_LinkBtn_pressed()
    {
        toggleTool(Tool.LINK);
    }

    private void positionHammerNearTile(TileBlock tileBlock)
    {
        positionHammerNearTile(tileBlock.getFaceCenterPosition());
    }

    /// <summary>
    /// The hammer is mirrored when the point's x is zero or positive.
    /// </summary>
    private void positionHammerNearTile(Vector2 point)
    {
        hammerNode.Position = gridView.gridToTilePos(point);
        hammerNode.Scale = point.x >= 0 ? new Vector2(-1, 1) : new Vector2(1, 1);
    }

    /// <summary>
    /// The two link hammers face each other. The x order decides which way, and for a vertical pair
    /// (same x within 0.1) the y order decides.
    /// </summary>
    private void positionHammersNearTiles(Vector2 point, Vector2 point2)
    {
        int multiplier = point.x < point2.x ? -1 : 1;
        if (Math.Abs(point.x - point2.x) < 0.1f) // Has to be sideways.
        {
            multiplier = point.y > point2.y ? -1 : 1;
        }

        hammerNode.Position = gridView.gridToTilePos(point);
        hammerNode.Scale = new Vector2(multiplier, 1);
        hammer2Node.Position = gridView.gridToTilePos(point2);
        hammer2Node.Scale = new Vector2(-multiplier, 1);
    }

    /// <summary>
    /// Parks the hammer two tiles below the active tool's button. LINK parks its pair four tiles
    /// below, one tile to either side.
    /// </summary>
    private void positionHammerNearButton()
    {
        Button button = hammerBtn;
        Vector2 hammer1Offset = Vector2.Down * NATIVE_TILE_SIZE * 2;
        Vector2 hammer2Offset = Vector2.Down * NATIVE_TILE_SIZE * 2 + Vector2.Right * NATIVE_TILE_SIZE;
        if (toolTime == Tool.FREEZE)
        {
            button = freezeBtn;
        }
        else if (toolTime == Tool.LINK)
        {
            button = linkBtn;
            hammer1Offset = Vector2.Down * NATIVE_TILE_SIZE * 4 + Vector2.Right * -NATIVE_TILE_SIZE;
            hammer2Offset = Vector2.Down * NATIVE_TILE_SIZE * 4 + Vector2.Right * NATIVE_TILE_SIZE;
        }

        Vector2 buttonCenter = button.RectGlobalPosition + button.RectSize / 2;
        hammerNode.Position = container.ToLocal(buttonCenter) + hammer1Offset;
        hammerNode.Scale = Vector2.One;

        if (hammer2Node != null)
        {
            hammer2Node.Position = container.ToLocal(buttonCenter) + hammer2Offset;
            hammer2Node.Scale = Vector2.One;
        }
    }

    public void updateHighscoresWhenEnteringPause(bool paused)
    {
        if (paused && uiState == UIState.MAIN_MENU)
        {
            updateHighscoresForCategory();
        }
    }

    /// <summary>
    /// Rebuilds the pause-panel score list. It hides each summary's drawn nodes before freeing it,
    /// then shows up to 10 local runs of the current category and filter. When online scores are
    /// toggled on, it shows only the placeholder.
    /// </summary>
    public void updateHighscoresForCategory()
    {
        Control listOfSummaries = (Control)pausePanel.Get("listOfSummaries");
        foreach (Node child in listOfSummaries.GetChildren())
        {
            if (child is ScoreSummary scoreSummaryChild)
            {
                scoreSummaryChild.currentlyShown?.current().hideAllGodotNodes();
                // Remove all reference nodes so they don't trigger memory leak warnings.
            }

            child.QueueFree();
        }
        TextureRect growModeInfo = pausePanel.GetNode<TextureRect>("%GameModeInfo");
        TextureRect anchorInfo = pausePanel.GetNode<TextureRect>("%AnchorInfo");
        growModeInfo.Texture = ScoreSummary.gamemodeTex(configData.growMode);
        anchorInfo.Visible = configData.anchorCount > 0;
        anchorInfo.Texture = ScoreSummary.anchorTex(configData.anchorCount);

        Control onlineListVis = pausePanel.GetNode<Control>("%OnlineScoreWIP");
        Control noOnlineScores = pausePanel.GetNode<Control>("%ScoreEmptyLabel");

        noUndoFilterButton.Visible = configData.unlockedUndos > 0;
        noToolFilterButton.Visible = configData.unlockedPickaxe;

        onlineListVis.Visible = showOnlineScores;
        if (!showOnlineScores)
        {
            GameCategory cur = new GameCategory(configData);
            Dictionary<GameVariant, List<SaveState>> newCache = highScoreList.findListForHighscoreOfCategory(cur, null);
            leaderboardFilter.gameCategory = cur;
            List<SaveState> forVariant = newCache[leaderboardFilter];
            int counter = 1;
            foreach (SaveState scoreToShow in forVariant)
            {
                ScoreSummary scoreSummary = GD.Load<PackedScene>("res://ScoreSummary.tscn").Instance<ScoreSummary>();
                listOfSummaries.AddChild(scoreSummary);
                setupScoreVisualization(this, scoreSummary, scoreToShow, configData, counter);
                counter++;
                if (counter > 10)
                {
                    break;
                }
            }

            noOnlineScores.Visible = !(forVariant.Count > 0);
        }
        else
        {
            noOnlineScores.Visible = false;
        }
    }

    public void _on_HammerConfirmBtn_pressed()
    {
        confirmHammering();
    }

    /// <summary>
    /// Applies the tool to a copy of the state with node references. It commits and animates only
    /// when the model reports success; otherwise the copy's nodes are freed.
    /// </summary>
    public void confirmHammering()
    {
        if (toolTime != Tool.NONE && validToolUsageArguments(hammeredPoint, hammeredBlock, hammerReleasePoint))
        {
            GameState copiedState = copyGameState(gameState(), true);
            MoveResult hammerMove;
            if (toolTime == Tool.HAMMER)
            {
                hammerMove = copiedState.deleteBlockAt(hammeredPoint, true);
            }
            else if (toolTime == Tool.FREEZE)
            {
                hammerMove = copiedState.freezeBlockAt(hammeredPoint);
            }
            else if (toolTime == Tool.SAW)
            {
                hammerMove = copiedState.pulverizeBlockAt(hammeredBlock.firstPoint());
            }
            else if (toolTime == Tool.GOOP)
            {
                hammerMove = copiedState.goopifyBlockAt(hammeredBlock.firstPoint());
            }
            else if (toolTime == Tool.PICKAXE)
            {
                hammerMove = copiedState.pickAxeBlockAt(hammeredPoint);
            }
            else if (toolTime == Tool.LINK)
            {
                hammerMove = copiedState.linkBlocksAt(hammeredPoint, hammerReleasePoint);
            }
            else
            {
                GD.PrintErr("Unknown tool used " + toolTime);
                return;
            }

            if (hammerMove.actionSuccessful)
            {
                saveState.pushNewState(copiedState);
                finalizeMove(hammerMove);
            }
            else
            {
                copiedState.freeNodesIfLast();
            }
        }
    }

    public void _on_UndoBtn_pressed()
    {
        undoToPreviousState();
    }

    /// <summary>
    /// A prestiged run asks for confirmation before ending; otherwise the result is recorded at
    /// once.
    /// </summary>
    public void _on_ShowScoreBtn_pressed()
    {
        if (gameState().prestige > 0)
        {
            resultConfirmationPopup.Visible = !resultConfirmationPopup.Visible;
        }
        else
        {
            recordCurrentStateInHistoryAndPotentiallyAsHighscore(true);
        }
    }

    /// <summary>
    /// Creates five gold shines once. Each lights its own layer bit (masks 4, 8, 16, 32, 64) and
    /// sits 300 px left of the one before.
    /// </summary>
    public static void makeSureGoldFxIsSpawned(int gameStateGoldBlockFxId)
    {
        if (instance.goldShines.Count < 5)
        {
            for (int i = 0; i < 5; i++)
            {
                Godot.Light2D goldShine = GD.Load<PackedScene>("res://fx/GoldShine.tscn").Instance<Godot.Light2D>();
                goldShine.RangeItemCullMask = 1 << (2 + i);

                if (i > 0 && instance.goldShines.Count > 0)
                {
                    Godot.Light2D previous = instance.goldShines[i - 1];
                    goldShine.Position = previous.Position + (Vector2.Left * 300);
                }

                instance.goldShines.Add(goldShine);
                instance.container.AddChild(goldShine);
            }
        }
    }

    /// <summary>
    /// Browsers count as mobile unless the model name is "GenericDevice".
    /// </summary>
    public bool isOnMobile()
    {
        string osName = OS.GetName();
        string model = OS.GetModelName();
        return osName.Equals("Android") || osName.Equals("iOS") || (osName.Equals("HTML5") && !model.Equals("GenericDevice"));
    }

    public bool isOnHtml()
    {
        return OS.GetName().Equals("HTML5");
    }

    /// <summary>
    /// Collapses a control to zero size while keeping one anchor point in place. For each axis, 0
    /// means the centre, a positive value the far edge, and a negative value the near edge.
    /// </summary>
    public void shrink(Control control, Vector2 anchor)
    {
        Vector2 oldRect = control.RectPosition;
        if (anchor.x == 0)
        {
            oldRect.x += control.RectSize.x / 2;
        }
        else if (anchor.x >= 0)
        {
            oldRect.x += control.RectSize.x;
        }

        if (anchor.y == 0)
        {
            oldRect.y += control.RectSize.y / 2;
        }
        else if (anchor.y >= 0)
        {
            oldRect.y += control.RectSize.y;
        }

        control.RectSize = Vector2.Zero;
        Vector2 newPos = oldRect;
        if (anchor.x == 0)
        {
            newPos.x -= control.RectSize.x / 2;
        }
        else if (anchor.x > 0)
        {
            newPos.x -= control.RectSize.x;
        }

        if (anchor.y == 0)
        {
            newPos.y -= control.RectSize.y / 2;
        }
        else if (anchor.y > 0)
        {
            newPos.y -= control.RectSize.y;
        }

        control.RectPosition = newPos;
    }

    /// <summary>
    /// Replaces all settings and unlocks with defaults and saves them; scores are left untouched.
    /// </summary>
    public void resetAllProgress()
    {
        configData = new ConfigData();
        configData.updateAudioBus();
        configData.refreshFullscreen();
        configData.updateGameplayConstants();
        updateAllUnlockableButtons();
        ConfigSaver.SaveConfig(configData);
    }

    public void deleteAllScores()
    {
        highScoreList.Clear();
        historyGameList.Clear();
        updateHighscoresForCategory();
        Storage.deleteFile(HIGHSAVE);
        Storage.deleteFile(HISTORY_SAVE);
    }

    public void _on_PausePanel_resetProgressBtnPressed()
    {
        resetAllProgress();

        Storage.deleteFile(AUTOSAVE); // Reset autosave.
        instantlyOpenTitleScreen();
    }

    /// <summary>
    /// Posts the serialized SaveState as JSON to a fixed local address. The reply is only logged by
    /// httpRequestCompleted.
    /// </summary>
    public void _on_PausePanel_replayBtnPressed()
    {
        string url = "http://localhost:8008";
        var serialized = Storage.saveToString(saveState);
        string[] headers = new string[] { "Content-Type: application/json" };
        httpRequest.Request(url, headers, false, HTTPClient.Method.Post, serialized);
    }


    public void httpRequestCompleted(Int32 result, Int32 respond_code, String[] headers, byte[] body)
    {
        String response = Encoding.UTF8.GetString(body);
        if (result == (Int32)HTTPRequest.Result.Success)
        {
            GD.Print("Result: " + result);
            GD.Print("HTTP CODE: " + respond_code);
            foreach (string header in headers)
            {
                GD.Print("Header: " + header);
            }

            GD.Print("Response: " + response);
        }
        else
        {
            GD.Print("http request failed, code: " + result);
        }
    }

    public Node2D getGameContainer()
    {
        return container;
    }

    public GridView getGridView()
    {
        return gridView;
    }

    public GameState getCurrentGameState()
    {
        return saveState.current();
    }

    void PresentationLayer.makeSureGoldFxIsSpawned(int goldFxId)
    {
        makeSureGoldFxIsSpawned(goldFxId);
    }

    public void stopTrack(string track)
    {
        soundFx.stopTrack(track);
    }

    public void playSound(string name)
    {
        soundFx.play(name);
    }
    public void resumeSound(string name)
    {
        soundFx.resume(name);
    }

    public void playSound(string name, float pitchShift)
    {
        soundFx.play(name, pitchShift);
    }

    public void stopSound(string name)
    {
        soundFx.stop(name);
    }

    public void stopAllSound(string name)
    {
        soundFx.stopAll(name);
    }

    public void setVolumeOfSound(string name, float volumePercent)
    {
        soundFx.setVolume(name, volumePercent);
    }

    public void setVolumeOfAllSounds(string name, float volumePercent)
    {
        soundFx.setVolumeOfAll(name, volumePercent);
    }

    public void _on_button_down()
    {
        soundFx.play("click.ogg", 0.5f);
    }


    /// <summary>
    /// Block selection for merge priority needs a movable board, no tutorial or stuck screen in
    /// front, and the feature unlocked.
    /// </summary>
    public bool allowSelectingBlock()
    {
        return !gameOver && !cinematic
                         && canStartMoveCurrently()
                         && !tutorial.Visible
                         && configData.unlockedMergePriority
                         && !stuckScreen.Visible;
    }


    /// <summary>
    /// Closing a tutorial marks it shown. An unlock popup is followed by that tool's how-to
    /// tutorial. After a ladder unlock the flow returns to the unlock screen; otherwise the next
    /// pending tutorial opens.
    /// </summary>
    public void _on_CloseTutorial_pressed()
    {
        tutorial.Visible = false;
        tutorialSequence.stop();
        configData.setTutorialShown(tutorialSequence.tutorialIndex, true);
        if (uiState == UIState.GAMEPLAY)
        {
            updateHintBtn(false);
        }

        stopSound("tadatada.ogg");
        if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_PICKAXE)
        {
            showTutorialPopup(ConfigData.TUT_HAMER, true);
        }
        else if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_FREEZE)
        {
            showTutorialPopup(ConfigData.TUT_FREZE, true);
        }
        else if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_UNDO)
        {
            showTutorialPopup(ConfigData.TUT_UNDOS, true);
        }
        else if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_MERGE_PRIO)
        {
            showTutorialPopup(ConfigData.TUT_PRIO1, true);
        }
        else if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_ANCHOR)
        {
            showTutorialPopup(ConfigData.TUT_ANCHO, true);
        }
        else if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_STRICT)
        {
            showTutorialPopup(ConfigData.TUT_STRIC, true);
        }
        else if (tutorialSequence.tutorialIndex == ConfigData.UNLOCK_LINK)
        {
            showTutorialPopup(ConfigData.TUT_LINKS, true);
        }
        else if (uiState == UIState.UNLOCKED_SOMETHING)
        {
            changeUIState(UIState.SHOW_UNLOCK);
        }
        else if (configData.tutorialsPending.Count > 0)
        {
            showTutorialPopup(configData.tutorialsPending[0], true);
        }

        ConfigSaver.SaveConfig(configData);
    }

    public void _on_PausePanel_mailingBtnPressed()
    {
        paused = false;
        EmitSignal(nameof(pauseSignal), paused);
        showMailingListSignup();
    }

    /// <summary>
    /// Exhibition builds show the in-game signup form; other builds open the signup page in the
    /// browser.
    /// </summary>
    public void showMailingListSignup()
    {
        if (EXHIBITION_MODE)
        {
            newsletterSignup.Call("show");
        }
        else
        {
            OS.ShellOpen(MAILINGLIST_LINK);
        }
    }

    /// <summary>
    /// Appends the entered text to the stored list, saves it, and copies the file into user
    /// storage.
    /// </summary>
    public void _on_SubmitBtn_pressed()
    {
        LineEdit emailField = GetNode<LineEdit>("HUD/NewsletterSignup/VBoxContainer/Email");
        mailingList.mails.Add(emailField.Text);
        Storage.saveToFile(MAILINGLIST, mailingList);
        Storage.dumpFileIntoUserStorage(MAILINGLIST + ".save");
    }

    public void _on_SaveScoreBtn_pressed()
    {
        confirmNameEntryForScore();
    }

    /// <summary>
    /// Enter only confirms when the name has at least one non-space character.
    /// </summary>
    public void _on_EnterNameTextField_text_entered(string newText)
    {
        if (newText.Trim().Length > 0)
        {
            confirmNameEntryForScore();
        }
    }

    public void on_localGlobalFilterButton_pressed(bool buttonPressed)
    {
        showOnlineScores = buttonPressed;
        updateHighscoresForCategory();
    }

    public void on_noUndoFilterButton_pressed(bool buttonPressed)
    {
        leaderboardFilter.noUndo = buttonPressed;
        updateHighscoresForCategory();
    }

    public void on_noToolFilterButton_pressed(bool buttonPressed)
    {
        leaderboardFilter.noTool = buttonPressed;
        updateHighscoresForCategory();
    }

    /// <summary>
    /// Unlocks every tool and mode at once; it is not saved here.
    /// </summary>
    public void _on_PausePanel_debugUnlock()
    {
        configData.unlockedFreeze = true;
        configData.unlockedPickaxe = true;
        configData.unlockedLink = true;
        configData.unlockedSize = 2;
        configData.unlockedAnchorMode = true;
        configData.unlockedGoldMode = true;
        configData.unlockedMergePriority = true;
        configData.unlockedUndos = 8;
        soundFx.play("gummiringerl.ogg");
        updateAllUnlockableButtons();
    }


    /// <summary>
    /// Fades the swipe-preview bar out over 0.5 s after a drag ends.
    /// </summary>
    public void endDrag()
    {
        TweenGDX tween = new TweenGDX(nonGameplayTween);
        tween.beginSequence();
        tween.InterpolateProperty(progressBarExtra, "modulate", progressBarExtra.Modulate,
            Colors.Transparent, 0.5f, Tween.TransitionType.Quad,
            Tween.EaseType.InOut);
        tween.endSequence();
        tween.start();
    }

    public void _on_HintBtn_pressed()
    {
        if (configData.tutorialsPending.Count > 0)
        {
            showTutorialPopup(configData.tutorialsPending[0], true);
        }
    }

    public void _on_ContinueLeaderboardBtn_pressed()
    {
        if (uiState == UIState.SHOW_LEADERBOARD)
        {
            changeUIState(UIState.SHOW_UNLOCK);
        }
    }

    public void _on_NoResultBtn_pressed()
    {
        resultConfirmationPopup.Visible = false;
    }


    public void _on_YesResultBtn_pressed()
    {
        recordCurrentStateInHistoryAndPotentiallyAsHighscore(true);
    }

    public void _on_NoQuitBtn_pressed()
    {
        quitConfirmationPopup.Visible = false;
    }

    public void _on_YesQuitBtn_pressed()
    {
        GetTree().Root.PropagateNotification(MainLoop.NotificationWmQuitRequest);
    }
    
    public static bool isMobile()
    {
        string osName = OS.GetName();
        string model = OS.GetModelName();
        return osName.Equals("Android") || osName.Equals("iOS") || 
               (osName.Equals("HTML5") && !model.Equals("GenericDevice"));
    }
    
    /// <summary>
    /// Vibrates only on mobile and when enabled in settings.
    /// </summary>
    public void vibrate(Int32 duration)
    {
        if (isMobile() && configData.vibrationEnabled)
        {
            Input.VibrateHandheld(duration);
        }
    }

    public enum Tool
    {
        NONE,
        HAMMER,
        FREEZE,
        LINK,
        PICKAXE,
        SAW,
        GOOP,
        HAND
    }

    /// <summary>
    /// Result flow: SHOW_SCORE → ENTER_NAME or SHOW_LEADERBOARD → SHOW_UNLOCK (↔
    /// UNLOCKED_SOMETHING) → MAIN_MENU.
    /// </summary>
    public enum UIState
    {
        GAMEPLAY,
        PAUSED,
        MAIN_MENU,
        SHOW_SCORE,
        ENTER_NAME,
        SHOW_UNLOCK,
        UNLOCKED_SOMETHING,
        SHOW_LEADERBOARD,
        CINEMATIC
    }

    /// <summary>
    /// The hammer button actually enters pickaxe mode. Button visibility, tokens and rewards all
    /// refer to this constant.
    /// </summary>
    public static Tool HAMMER_BUTTON_TOOL = Tool.PICKAXE;

    private static String AUTOSAVE = "blockmerger-autosave";


    private static String QUICKSAVE = "blockmerger-quicksave";


    private static String HIGHSAVE = "blockmerger-highscore";


    private static String HISTORY_SAVE = "blockmerger-history";


    private static String MAILINGLIST = "blockmerger-mailing";


    /// <summary>
    /// DEBUG_DUMP copies stored files into user storage instead of loading them and blocks saving.
    /// NEVER_SAVE blocks all writes. EXHIBITION_MODE always shows the hint hand, uses the in-game
    /// signup and ignores the back button.
    /// </summary>
    private static bool DEBUG_DUMP = false;
    private static bool NEVER_SAVE = false;
    private static bool FREE_NODES_ON_EXIT = true;
    private static bool EXHIBITION_MODE = false;

    public static bool SIMPLE_VISUALS = false;

    /// <summary>
    /// When true, a second press on the picked target confirms a non-pickaxe tool without the
    /// confirm button.
    /// </summary>
    public static bool DOUBLE_TAP_HAMMER_CONFIRMATION = false;
}
