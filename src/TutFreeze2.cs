/*
 * Plays a looping glossary demo of breaking ice on a single scene tile: the hand taps the tile
 * twice, the first tap cracks the ice and the second shatters it with particles. The hand then
 * returns and the tile's face relaxes. startAnimation resets the ice and queues the whole timeline
 * on one tween, with crackIce, breakIceEffect and calmDown called as tween callbacks that act on
 * the cached tileNode field.
 */
using System.Collections.Generic;
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Renvelin;

public class TutFreeze2 : TutBase
{
	public override bool visibleInGlossary()
	{
		return Main.instance != null && Main.instance.configData.unlockedFreeze;
	}
	

	private Node2D board;
	private TileNode tileNode;

	private float duration = 0.5f;
	private float quickDuration = 0.2f;
	private float pause = 0.5f;
	private float miniPause = 0.2f;
	
	public override void startAnimation()
	{
		if (conditionalShow)
		{
			Visible = Main.instance != null && Main.instance.configData.unlockedFreeze;
		}

		board = GetNode<Node2D>("AnimationContainer");

		TutFreeze2 self = this;
		Node2D hand = board.GetNode<Node2D>("Hand");
		TileNode tileNode = board.GetNode<TileNode>("Tile");
		
		// The local and the field refer to the same scene node; the field is set and given its
		// value only on the first call, while the ice reset below runs every loop.
		if (this.tileNode == null)
		{
			this.tileNode = tileNode;
			this.tileNode.updateVisualValue(3);
			this.tileNode.blinkingTimer = 9999;
		}

		// The four points form a 2x2 cell area; crackIce repeats this call with true in place of
		// false.
		TileBlock.refreshIceMap(false, this.tileNode, new List<Point> { new Point(0, 0), new Point(0, 1), new Point(1, 0), new Point(1, 1), }, 
			new Vector2(0.5f, 0.5f));
		
		Vector2 handInitPos = hand.Position;
		// Between taps the hand hovers 20 px right of and 20 px above the tile.
		Vector2 handRightUpPos = tileNode.Position + new Vector2(1, -1) * 20f;
		Vector2 handTargetPos = tileNode.Position;

		// Re-shown each loop because breakIceEffect hides it.
		tileNode.iceFrameMap.Visible = true;
		
		TweenGDX tw = new TweenGDX(tween);
		
		// Timeline: 0.5 approach, 0.2 wait, three 0.2 tap or lift moves, 0.2 wait, 0.5 return and
		// 0.5 pause, about 2.5 s per cycle.
		tw.beginSequence();
		tw.InterpolateProperty(hand, "position", 
			handInitPos, handRightUpPos, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.pause(miniPause);
		tw.InterpolateProperty(hand, "position", 
			handRightUpPos, handTargetPos, quickDuration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.InterpolateCallback(self, 0, nameof(crackIce));
		tw.InterpolateProperty(hand, "position", 
			handTargetPos, handRightUpPos, quickDuration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.InterpolateProperty(hand, "position", 
			handRightUpPos, handTargetPos, quickDuration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		tw.InterpolateCallback(self, 0, nameof(breakIceEffect));
		tw.pause(miniPause);
		tw.InterpolateProperty(hand, "position", 
			handTargetPos, handInitPos, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
		
		tw.InterpolateCallback(self, 0, nameof(calmDown));
		tw.pause(pause);
		tw.InterpolateCallback(self, 0, nameof(loopTutorialAnimation));
		tw.endSequence();
		tw.start();
	}

	public void crackIce()
	{
		TileBlock.refreshIceMap(true, this.tileNode, new List<Point> { new Point(0, 0), new Point(0, 1), new Point(1, 0), new Point(1, 1), }, 
			new Vector2(0.5f, 0.5f));
	}
	
	public void breakIceEffect()
	{
		List<Vector2> particleDirs = new List<Vector2>
		{
			new Vector2(-0.5f, -0.5f),
			new Vector2(0.5f, -0.5f),
			new Vector2(-0.5f, 0.5f),
			new Vector2(0.5f, 0.5f)
		};

		foreach (Vector2 particleStartSide in particleDirs)
		{
			var particles = Visuals.createIceBreakParticles();
			// Each offset is ±0.5 times 32, so the emitters appear 16 px diagonally from the tile
			// center toward the four corners.
			particles.Position = this.tileNode.Position + particleStartSide * 32f;
			board.AddChild(particles);
			
			// Set takes the property name as a string, so this name is not checked at compile
			// time.
			particles.Set("do_not_self_destruct", false);
		}

		tileNode.iceFrameMap.Visible = false;
		tileNode.faceScared();
	}

	public void calmDown()
	{
		tileNode.faceRelaxed();
	}
}
