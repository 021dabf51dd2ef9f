/*
 * Plays a looping glossary demo of an immovable block: block A slides three tiles right and back
 * on a 4x4 floor while block F, flagged immovable, stays in place. The constructor builds both
 * blocks and a fake GameState once. startAnimation places their tile nodes and queues a tween that
 * moves the hand and block A together. It calls initParticles at the start of each leg and drives
 * upd to ramp particle intensity; the shared moveResult links those two callbacks, and the
 * sequence ends by calling loopTutorialAnimation.
 */
using System.Collections.Generic;
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Renvelin;

public class TutAnchor : TutBase
{
	/// <summary>
	/// Listed in the glossary only once a Main instance exists, anchor mode is unlocked and the
	/// anchor count is above zero.
	/// </summary>
	public override bool visibleInGlossary()
	{
		return Main.instance != null && Main.instance.configData.unlockedAnchorMode && Main.instance.configData.anchorCount > 0;
	}
	

	public TileBlock blockA;
	public TileBlock blockF;
	public GridView gridView;
	public GameState fakeGameState;
	public MoveResult moveResult;
	public bool init = false;
	
	public Node2D handSprite;

	public float duration = 0.5f;
	public float halfpause = 0.25f;
	public float pause = 0.5f;
	
	public TutAnchor()
	{
		blockA = new TileBlock(new List<Point> {new Point(0, 0), new Point(0, 1)});
		blockA.id = 1;
		blockA.value = 2;

		blockF = new TileBlock(new List<Point> {new Point(1, 2), new Point(1, 3), new Point(2, 2), new Point(2, 3)});
		blockF.id = 3;
		blockF.value = 3;
		blockF.immovable = true;

		// In the shown code the fake state is read only by initParticles when placing particles;
		// its grid size of 4 matches the 4x4 floor spawned in startAnimation.
		fakeGameState = new GameState();
		fakeGameState.setCenteredGridSize(4);
		fakeGameState.addBlockDebug(blockA);
		fakeGameState.addBlockDebug(blockF);
	}
	
	public override void startAnimation()
	{
		Node2D board = GetNode<Node2D>("AnimationContainer");
		
		TutAnchor self = this;
		handSprite = board.GetNode<Node2D>("Hand");
		Vector2 handSpriteInitialPosition = handSprite.Position;
		
		gridView = new GridView(self, board, Main.NATIVE_TILE_SIZE);
		
		Visuals.spawnFloor(Visuals.spawnFloorNode(board), 0, 0, 4, 4);
		
		Vector2 aWP = gridView.gridToTilePos(blockA.getFaceCenterPosition());
		Vector2 aWPRight = gridView.gridToTilePos(blockA.getFaceCenterPosition() + new Vector2(3, 0));
		Vector2 fWP = gridView.gridToTilePos(blockF.getFaceCenterPosition());
		
		// Node setup runs only when spawnNodeIfNecessary returns true, but the positions below are
		// assigned on every call, so each loop starts from the original layout.
		if (blockA.spawnNodeIfNecessary(board))
		{
			blockA.updateTileMap();
			blockA.initBlockValue();
			
			blockA.tileNode.blinkingTimer = 9999;
		}
		
		if (blockF.spawnNodeIfNecessary(board))
		{
			blockF.updateTileMap();
			blockF.initBlockValue();
			
			blockF.tileNode.blinkingTimer = 9999;
		}

		blockA.tileNode.Position = aWP;
		blockF.tileNode.Position = fWP;

		Vector2 handSpriteEndPos = handSpriteInitialPosition + Vector2.Right * 50;
		TweenGDX tw = new TweenGDX(tween);
		
		// With the default duration and pause, one cycle lasts 0.1 + 0.5 + 0.5 + 0.5 + 0.5 = 2.1 s
		// before loopTutorialAnimation is called.
		tw.beginSequence();
		tw.pause(0.1f);
		
		tw.InterpolateCallback(self, 0, "initParticles", Vector2.Right);
		
		tw.beginParallel();
		tw.InterpolateProperty(handSprite, "position", handSpriteInitialPosition, handSpriteEndPos, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateProperty(blockA.tileNode, "position", aWP, aWPRight, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		// upd receives a linear 0 to 100 ramp over the same 0.5 s as the slide, so particle
		// intensity peaks as the block arrives.
		tw.InterpolateMethod(self, "upd", 0f, 100f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.endParallel();

		// Forces intensity back to 0 once the slide ends, since the ramp above stops at 100.
		tw.InterpolateCallback(this, 0, "upd", 0f);
		
		tw.pause(pause);
		
		
		
		tw.InterpolateCallback(self, 0, "initParticles", Vector2.Left);
		
		tw.beginParallel();
		tw.InterpolateProperty(handSprite, "position", handSpriteEndPos, handSpriteInitialPosition, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateProperty(blockA.tileNode, "position", aWPRight, aWP, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateMethod(self, "upd", 0f, 100f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.endParallel();
		
		tw.InterpolateCallback(this, 0, "upd", 0f);

		tw.pause(pause);
		
		tw.InterpolateCallback(self, 0, nameof(loopTutorialAnimation));
		
		tw.endSequence();
		tw.start();
	}
	
	public void initParticles(Vector2 dir)
	{
		// Clears particle effects left from the previous leg before a new MoveResult replaces the
		// one upd has been scaling.
		Visuals.stopAllTempParticleFX(new List<TileBlock> { blockA });

		moveResult = new MoveResult();
		
		moveResult.direction = dir;
		moveResult.movingBlocks.Add(blockA.id, blockA);
		moveResult.moveHappened = true;
		
		Visuals.addParticlesToBlocksPreMovement(moveResult, fakeGameState);
	}
	
	/// <summary>
	/// Does nothing until initParticles has created the first moveResult.
	/// </summary>
	public void upd(float intensity)
	{
		if (moveResult != null)
		{
			Visuals.setAllParticleStuffIntensity(moveResult, intensity);
		}
	}
}
