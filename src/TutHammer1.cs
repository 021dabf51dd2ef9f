/*
 * Plays a looping glossary demo of the pickaxe: a hammer hits a tile, rubble replaces it and two
 * more tiles appear while a neighbour reacts. startAnimation resets the scene and queues a short
 * tween that starts the "Hit" animation. The rest is driven by the AnimationPlayer's
 * animation_finished signal through onAnimationFinished, which chains "Hit" into "Fade".
 */
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Renvelin;

public class TutHammer1 : TutBase
{
	public override bool visibleInGlossary()
	{
		return Main.instance != null && Main.instance.configData.unlockedPickaxe;
	}
	

	private AnimationPlayer animationPlayer;

	private TileNode tileNode;
	private TileNode tileNode2;
	private TileNode tileNode3;
	private TileNode tileNode4;

	private Node2D board;

	private float pause = 0.6f;
	private float longPause = 3.0f;
	
	public override void startAnimation()
	{
		board = GetNode<Node2D>("AnimationContainer");

		// Node lookup, signal connection and tile setup happen once, keyed on animationPlayer
		// being null, so the handler is not connected again on later loops.
		if (animationPlayer == null)
		{
			animationPlayer = GetNode<AnimationPlayer>("AnimationContainer/Hammering/AnimationPlayer");
			animationPlayer.Connect("animation_finished", this, nameof(onAnimationFinished));
			
			tileNode = GetNode<TileNode>("AnimationContainer/Tile");
			tileNode.updateVisualValue(3);
			tileNode.blinkingTimer = 9999;

			tileNode2 = GetNode<TileNode>("AnimationContainer/Tile2");
			tileNode2.updateVisualValue(2);
			tileNode2.blinkingTimer = 9999;
			tileNode2.lookInDir(Vector2.Right * 100, 1);
			
			tileNode3 = GetNode<TileNode>("AnimationContainer/Tile3");
			tileNode3.updateVisualValue(1);
			tileNode3.blinkingTimer = 9999;
			tileNode3.lookInDir(Vector2.Right * 100, 1);
			
			tileNode4 = GetNode<TileNode>("AnimationContainer/Tile4");
			tileNode4.updateVisualValue(2);
			tileNode4.blinkingTimer = 9999;
			tileNode4.lookInDir(Vector2.Up * 100, 1);
		}
		
		
		// Set initial loop state
		GetNode<Node2D>("AnimationContainer/Hammering/Hammer").Modulate = Colors.White;
		animationPlayer.Play("Idle");
		
		// Advance(0) applies the Idle pose immediately rather than on the next frame.
		animationPlayer.Advance(0);
		
		tileNode.Visible = true;
		tileNode3.Visible = false;
		tileNode4.Visible = false;
		
		tileNode.faceRelaxed();
		tileNode2.faceRelaxed();
		
		TweenGDX tw = new TweenGDX(tween);
		TutHammer1 self = this;

		tw.beginSequence();
		tw.pause(pause);
		
		tw.InterpolateCallback(self, 0, nameof(playAnim), "Hit");
		
		tw.InterpolateCallback(tileNode, 0, nameof(tileNode.faceScared));
		tw.InterpolateCallback(tileNode2, 0, nameof(tileNode2.faceWorried));
		
		// The tween does not wait for the signal chain; this 3.0 s is the time the signal-driven
		// Hit and Fade get before loopTutorialAnimation is called.
		tw.pause(longPause);

		tw.InterpolateCallback(self, 0, nameof(loopTutorialAnimation));
		
		tw.endSequence();
		tw.start();
	}
	
	public void playAnim(string animationName)
	{
		animationPlayer.Play(animationName);
	}
	
	public void onAnimationFinished(string animationName)
	{
		switch (animationName)
		{
			case "Hit":
				destroyBlock();
				tileNode2.faceScared();
				tileNode3.Visible = true;
				tileNode4.Visible = true;
				animationPlayer.Play("Fade");
				break;
			case "Fade":
				tileNode2.faceRelaxed();
				break;
		}
	}

	public void destroyBlock()
	{
		// Offset (1, -1) * 32 / 2 puts the rubble 16 px right of and 16 px above the tile; colour
		// value 3 matches the value given to tileNode.
		Vector2 particlePos = tileNode.Position + new Vector2(1, -1) * 32f / 2f;

		Color blockColor = TileBlock.getColor(3, false);

		Visuals.hammerRubbleEffect(particlePos, board, blockColor);
		
		tileNode.Visible = false;
	}
}
