/*
 * Plays a looping glossary demo of linking: two tesla tools strike the ends of blocks A and B,
 * lightning joins the two ends, and the pair is swapped for one merged block while a single-tile
 * bystander reacts. startAnimation builds the blocks and caches nodes once. On each loop it resets
 * the tool sprites, poses and visibility, then queues a tween that starts "Stab" on both
 * AnimationPlayers. Only the first player's animation_finished signal reaches onAnimationFinished,
 * which plays the lightning and merge effects and then "Fade".
 */
using System.Collections.Generic;
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Renvelin;

public class TutLink : TutBase
{
	public override bool visibleInGlossary()
	{
		return Main.instance != null && Main.instance.configData.unlockedLink;
	}
	

	private AnimationPlayer animationPlayer1;
	private AnimationPlayer animationPlayer2;

	private TileBlock blockA;
	private TileBlock blockB;
	private TileBlock blockMerge;
	private TileBlock blockBystander;

	private Node2D board;

	private float pause = 0.6f;
	private float longPause = 3.0f;
	
	public GridView gridView;
	public GameState fakeGameState;
	
	public override void startAnimation()
	{
		board = GetNode<Node2D>("AnimationContainer");
		
		TutLink self = this;
		// gridView is rebuilt on every call, unlike the blocks, and converts grid cells to
		// positions inside board.
		gridView = new GridView(self, board, Main.NATIVE_TILE_SIZE);

		if (animationPlayer1 == null)
		{
			animationPlayer1 = GetNode<AnimationPlayer>("AnimationContainer/Hammering/AnimationPlayer");
			animationPlayer1.Connect("animation_finished", this, nameof(onAnimationFinished));
			
			animationPlayer2 = GetNode<AnimationPlayer>("AnimationContainer/Hammering2/AnimationPlayer");
			
			blockA = new TileBlock(new List<Point> {new Point(0, 0), new Point(0, 1)});
			blockA.id = 1;
			blockA.value = 2;
			if (blockA.spawnNodeIfNecessary(board))
			{
				blockA.updateTileMap();
				blockA.initBlockValue();
				blockA.tileNode.blinkingTimer = 9999;
			}

			blockB = new TileBlock(new List<Point> {new Point(2, 1), new Point(3, 1)});
			blockB.id = 2;
			blockB.value = 2;
			if (blockB.spawnNodeIfNecessary(board))
			{
				blockB.updateTileMap();
				blockB.initBlockValue();
				blockB.tileNode.blinkingTimer = 9999;
			}
			
			// blockMerge covers exactly the cells of A and B and stays hidden until the strike;
			// its two connections are the cells where the tools are placed and the lightning runs.
			blockMerge = new TileBlock(new List<Point> {new Point(0, 0), new Point(0, 1), new Point(2, 1), new Point(3, 1)});
			blockMerge.id = 3;
			blockMerge.value = 3;
			blockMerge.connections = new List<Point>();
			blockMerge.connections.Add(new Point(0, 0));
			blockMerge.connections.Add(new Point(3, 1));
			if (blockMerge.spawnNodeIfNecessary(board))
			{
				blockMerge.updateTileMap();
				blockMerge.initBlockValue();
				blockMerge.tileNode.blinkingTimer = 9999;
			}

			// The bystander's single cell (1, 1) is not part of the merged block.
			blockBystander = new TileBlock(new List<Point> { new Point(1, 1) });
			blockBystander.id = 4;
			blockBystander.value = 1;
			if (blockBystander.spawnNodeIfNecessary(board))
			{
				blockBystander.updateTileMap();
				blockBystander.initBlockValue();
				blockBystander.tileNode.blinkingTimer = 9999;
			}

			fakeGameState = new GameState();
			fakeGameState.setCenteredGridSize(5);
			fakeGameState.addBlockDebug(blockA);
			fakeGameState.addBlockDebug(blockB);
			
			Vector2 aWP = gridView.gridToTilePos(blockA.getFaceCenterPosition());
			Vector2 bWP = gridView.gridToTilePos(blockB.getFaceCenterPosition());
			Vector2 fWP = gridView.gridToTilePos(blockMerge.getFaceCenterPosition());
			Vector2 pWP = gridView.gridToTilePos(blockBystander.getFaceCenterPosition());
			
			blockA.tileNode.Position = aWP;
			blockB.tileNode.Position = bWP;
			blockMerge.tileNode.Position = fWP;
			blockBystander.tileNode.Position = pWP;
		}
		
		
		Node2D hammer = GetNode<Node2D>("AnimationContainer/Hammering");
		hammer.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
		hammer.GetNode<Sprite>("Hammer/TeslaSprite").Visible = true;
		
		hammer.GetNode<Sprite>("Hammer").Modulate = Colors.White;
		// Both tools show the tesla sprite and sit on the two connection cells; the first is
		// mirrored horizontally by its -1 X scale.
		hammer.Position = gridView.gridToTilePos(new Vector2(0, 0));
		hammer.Scale = new Vector2(-1, 1);
		hammer.ZIndex = 1;
		
		
		Node2D hammer2 = GetNode<Node2D>("AnimationContainer/Hammering2");
		hammer2.GetNode<Sprite>("Hammer/HammerSprite").Visible = false;
		hammer2.GetNode<Sprite>("Hammer/TeslaSprite").Visible = true;
		
		hammer2.GetNode<Sprite>("Hammer").Modulate = Colors.White;
		hammer2.Position = gridView.gridToTilePos(new Vector2(3, 1));
		hammer2.ZIndex = 1;
		
		// Set initial loop state
		animationPlayer1.Play("Idle2");
		animationPlayer1.Advance(0);
		
		animationPlayer2.Play("Idle2");
		animationPlayer2.Advance(0);
		
		// A and B begin visible and the merged block hidden; onAnimationFinished flips this after
		// the strike.
		blockA.tileNode.Visible = true;
		blockB.tileNode.Visible = true;
		blockMerge.tileNode.Visible = false;
		blockBystander.tileNode.Visible = true;
		
		blockA.tileNode.faceRelaxed();
		blockB.tileNode.faceRelaxed();
		blockBystander.tileNode.faceRelaxed();
		
		TweenGDX tw = new TweenGDX(tween);

		tw.beginSequence();
		tw.pause(pause);
		
		tw.InterpolateCallback(self, 0, nameof(playAnim), "Stab");
		
		tw.InterpolateCallback(blockA.tileNode, 0, nameof(TileNode.faceScared));
		tw.InterpolateCallback(blockB.tileNode, 0, nameof(TileNode.faceScared));
		tw.InterpolateCallback(blockBystander.tileNode, 0, nameof(TileNode.faceWorried));
		
		tw.pause(longPause);

		tw.InterpolateCallback(self, 0, nameof(loopTutorialAnimation));
		
		tw.endSequence();
		tw.start();
	}
	
	/// <summary>
	/// Starts the same animation on both players; only player one's finish signal is handled, so
	/// player two's follow-up also hangs on that signal.
	/// </summary>
	public void playAnim(string animationName)
	{
		animationPlayer1.Play(animationName);
		animationPlayer2.Play(animationName);
	}
	
	public void onAnimationFinished(string animationName)
	{
		switch (animationName)
		{
			// Hit shares this branch with Stab; only Stab is started in this timeline.
			case "Stab":
			case "Hit":
				{
					// A separate TweenGDX on the same tween object carries the lightning from cell
					// (0, 0) to (3, 1), matching the merged block's connections.
					TweenGDX tw = new TweenGDX(tween);
					Visuals.linkLightning(gridView, (Point)new Vector2(0, 0), (Point)new Vector2(3, 1), board, tw);
					tw.start();
					
					Visuals.linkEffect(blockMerge, gridView, board);
					
					blockBystander.tileNode.faceScared();

					// Swapping visibility here makes A and B look as if they fused into blockMerge
					// at the moment of the lightning.
					blockA.tileNode.Visible = false;
					blockB.tileNode.Visible = false;
					blockMerge.tileNode.Visible = true;
					
					animationPlayer1.Play("Fade");
					animationPlayer2.Play("Fade");
				}
				break;
			case "Fade":
				// The bystander turns scared at the strike and relaxes only after Fade ends.
				blockBystander.tileNode.faceRelaxed();
				break;
		}
	}
}
