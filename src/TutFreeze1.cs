/*
 * Plays a looping glossary demo of frozen blocks: blocks A and B each slide one tile right and
 * back while frozen block F stays put. The constructor builds the three blocks and a fake
 * GameState once. startAnimation resets their tile nodes to their grid positions and queues one
 * tween sequence in which the hand and both movable blocks travel together. At the start of each
 * leg initParticles builds a MoveResult holding A and B, and upd, driven by the tween, scales the
 * particles of that shared result until loopTutorialAnimation is called.
 */
using System.Collections.Generic;
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Renvelin;

public class TutFreeze1 : TutBase
{
	public override bool visibleInGlossary()
	{
		// Shown in the glossary only when a Main instance exists and freeze has been unlocked.
		return Main.instance != null && Main.instance.configData.unlockedFreeze;
	}


	public TileBlock blockA;
	public TileBlock blockB;
	public TileBlock blockF;
	public GridView gridView;
	public GameState fakeGameState;
	public MoveResult moveResult;
	public bool init = false;
	
	public Node2D handSprite;

	public float duration = 0.5f;
	public float halfpause = 0.25f;
	public float pause = 0.5f;
	
	public TutFreeze1()
	{
		blockA = new TileBlock(new List<Point> {new Point(0, 0), new Point(0, 1)});
		blockA.id = 1;
		blockA.value = 2;

		blockB = new TileBlock(new List<Point> {new Point(3, 2), new Point(3, 3)});
		blockB.id = 2;
		blockB.value = 2;

		// Block F is the only block flagged frozen and is never given a tween, so it stays fixed
		// while A and B move.
		blockF = new TileBlock(new List<Point> {new Point(2, 1), new Point(2, 2)});
		blockF.id = 3;
		blockF.value = 2;
		blockF.frozen = true;

		fakeGameState = new GameState();
		fakeGameState.setCenteredGridSize(4);
		fakeGameState.addBlockDebug(blockA);
		fakeGameState.addBlockDebug(blockB);
		fakeGameState.addBlockDebug(blockF);
	}
	
	public override void startAnimation()
	{
		Node2D board = GetNode<Node2D>("AnimationContainer");
		
		TutFreeze1 self = this;
		handSprite = board.GetNode<Node2D>("Hand");
		Vector2 handSpriteInitialPosition = handSprite.Position;
		
		gridView = new GridView(self, board, Main.NATIVE_TILE_SIZE);
		
		Visuals.spawnFloor(Visuals.spawnFloorNode(board), 0, 0, 5, 4);
		
		Vector2 aWP = gridView.gridToTilePos(blockA.getFaceCenterPosition());
		// Each target is one tile right of the block's face center, converted from grid to local
		// coordinates by gridView; the return leg swaps start and end.
		Vector2 aWPRight = gridView.gridToTilePos(blockA.getFaceCenterPosition() + new Vector2(1, 0));
		Vector2 bWP = gridView.gridToTilePos(blockB.getFaceCenterPosition());
		Vector2 bWPRight = gridView.gridToTilePos(blockB.getFaceCenterPosition() + new Vector2(1, 0));
		Vector2 fWP = gridView.gridToTilePos(blockF.getFaceCenterPosition());

		// Each block's node setup runs only when spawnNodeIfNecessary returns true; the position
		// assignments after these blocks run on every call, resetting the layout for each loop.
		if (blockA.spawnNodeIfNecessary(board))
		{
			blockA.updateTileMap();
			blockA.initBlockValue();
			blockA.tileNode.blinkingTimer = 9999;
		}
		if (blockB.spawnNodeIfNecessary(board))
		{
			blockB.updateTileMap();
			blockB.initBlockValue();
			blockB.tileNode.blinkingTimer = 9999;
		}
		if (blockF.spawnNodeIfNecessary(board))
		{
			blockF.updateTileMap();
			blockF.initBlockValue();
			blockF.tileNode.blinkingTimer = 9999;
		}

		blockA.tileNode.Position = aWP;
		blockB.tileNode.Position = bWP;
		blockF.tileNode.Position = fWP;
		
		Vector2 handSpriteEndPos = handSpriteInitialPosition + Vector2.Right * 50;
		TweenGDX tw = new TweenGDX(tween);
		
		tw.beginSequence();
		tw.pause(0.1f);
		
		tw.InterpolateCallback(self, 0, "initParticles", Vector2.Right);
		
		// Hand, A and B share the 0.5 s Quad ease-in so they arrive together, while the intensity
		// ramp runs linearly over the same time; one full cycle totals 0.1 + 4 × 0.5 = 2.1 s.
		tw.beginParallel();
		tw.InterpolateProperty(handSprite, "position", handSpriteInitialPosition, handSpriteEndPos, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateProperty(blockA.tileNode, "position", aWP, aWPRight, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateProperty(blockB.tileNode, "position", bWP, bWPRight, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateMethod(self, "upd", 0f, 100f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.endParallel();

		// Resets intensity to 0 after the ramp ends at 100.
		tw.InterpolateCallback(this, 0, "upd", 0f);
		
		tw.pause(pause);
		
		
		
		tw.InterpolateCallback(self, 0, "initParticles", Vector2.Left);
		
		tw.beginParallel();
		tw.InterpolateProperty(handSprite, "position", handSpriteEndPos, handSpriteInitialPosition, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateProperty(blockA.tileNode, "position", aWPRight, aWP, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
		tw.InterpolateProperty(blockB.tileNode, "position", bWPRight, bWP, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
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
		// Both movable blocks are listed so leftover effects from the previous leg are stopped on
		// each before new particles are added.
		Visuals.stopAllTempParticleFX(new List<TileBlock> { blockA, blockB });

		moveResult = new MoveResult();
		
		moveResult.direction = dir;
		// Entries are keyed by block id, so A's 1 and B's 2 keep the keys distinct.
		moveResult.movingBlocks.Add(blockA.id, blockA);
		moveResult.movingBlocks.Add(blockB.id, blockB);
		moveResult.moveHappened = true;
		
		Visuals.addParticlesToBlocksPreMovement(moveResult, fakeGameState);
	}
	
	public void upd(float intensity)
	{
		// moveResult stays null until the first initParticles call, so this check keeps upd
		// harmless before then.
		if (moveResult != null)
		{
			Visuals.setAllParticleStuffIntensity(moveResult, intensity);
		}
	}
}
