/*
 * Animated tutorial panels. Each panel owns a Tween and plays a scripted animation when it enters
 * the tree. Static registries let one pause hook switch the registered tweens on only while the
 * game is paused, and re-evaluate visibility for panels shown conditionally. TutMove builds a
 * one-block fake game state and loops a five-step slide animation. Its tween also triggers the
 * slide-particle helpers in Visuals, so the panel shows the same particles as real play.
 */
using System.Collections.Generic;

using Godot;
using Godot.Collections;
using Renvelin;

namespace BlockMerger.tutorial {

	/// <summary>
	/// Adapts a C# lambda to a Godot object with a callable method, act, so tween callbacks that
	/// call a method by name can run arbitrary code.
	/// </summary>
	public class GodotFuncWrapper : Godot.Object {
		public System.Action<float> myAction;

        public GodotFuncWrapper(System.Action<float> myAction) {
            this.myAction = myAction;
        }
        public void act(float value) {
            myAction.Invoke(value);
        }

    }
	
	public abstract class TutBase : Godot.Control {
		/// <summary>
		/// Shared by all instances. onGamePaused prunes freed entries from them before use.
		/// </summary>
		public static List<Godot.Tween> pauseTweens = new List<Godot.Tween>();
		public static List<TutBase> conditionalTuts = new List<TutBase>();
		public Godot.Tween tween;
		public int tutorialIndex;
		/// <summary>
		/// Must be set before _Ready, because registration happens only there.
		/// </summary>
		public bool onlyAnimateWhenPaused = true;
		[Export] public bool conditionalShow = false;

		public class TutNoop : TutBase {
			public override void startAnimation() {
				return;
			}
		}

		public abstract void startAnimation();

		/// <summary>
		/// Creates the tween and adds it as a child before registering and animating, so
		/// startAnimation always has a tween in the tree.
		/// </summary>
		public override void _Ready() {
			base._Ready();
			tween = new Godot.Tween();
			AddChild(tween);
			if (onlyAnimateWhenPaused) {
				pauseTweens.Add(tween);
			}
			if (conditionalShow) {
				conditionalTuts.Add(this);
			}
			startAnimation();
		}

		/// <summary>
		/// Lists are static, so tutorials stay registered across all instances; entries that have
		/// been freed (or are null) are dropped first.
		/// </summary>
		public static void onGamePaused(bool paused) {
			// Registered tweens run only while the game is paused. Unpausing deactivates them and
			// freezes the tutorial animations.
			pauseTweens.RemoveAll(t => !IsInstanceValid(t));
			conditionalTuts.RemoveAll(t => !IsInstanceValid(t));
			foreach (var t in pauseTweens) {
				t?.SetActive(paused);
			}
			foreach (var t in conditionalTuts) {
				t.recheckVisibilty();
			}
		}

		public virtual bool visibleInGlossary() {
			return true;
		}

		/// <summary>
		/// Stops every tween animation on this panel, if it has a tween.
		/// </summary>
		public void stop() {
			tween?.StopAll();
		}

		/// <summary>
		/// Re-checks conditional visibility before each replay, so a panel can show or hide between
		/// loops.
		/// </summary>
		public void loopTutorialAnimation() {
			if (conditionalShow) {
				Visible = visibleInGlossary();
			}
			startAnimation();
		}

		public void recheckVisibilty() {
			if (conditionalShow) {
				Visible = visibleInGlossary();
			}
		}
	}




	public class TutMove : TutBase {
		public TileBlock block;
		public GridView gridView;

		public MoveResult moveResult;
		public GameState fakeGameState;

		/// <summary>
		/// Seconds: each step moves for duration, then waits halfpause twice. pause pads the start
		/// and end of a loop.
		/// </summary>
		public float duration = .2f;
		public float halfpause = .25f;
		public float pause = .5f;


		public AnimatedSprite animatedSprite;
		
		/// <summary>
		/// A one-tile block of value 1 at the origin is placed in a fake 4-wide game state. The
		/// Visuals particle code looks blocks up by id in that state.
		/// </summary>
		public TutMove() {
			var tiles = new List<Point>();
			tiles.Add(new Point());
			block = new TileBlock(tiles);
			block.value = 1;
			fakeGameState = new GameState();
			fakeGameState.setCenteredGridSize(4);
			fakeGameState.addBlockDebug(block);
		}
		/// <summary>
		/// Runs again on every loop via loopTutorialAnimation. It rebuilds the grid view and floor,
		/// puts the block back at the origin and fully opaque, then queues one sequence on this
		/// panel's tween.
		/// </summary>
		public override void startAnimation() {
			var animationContainer = GetNode<Node2D>("AnimationContainer");
			animatedSprite = animationContainer.GetNode<AnimatedSprite>("PhoneHand");
			gridView = new GridView(this, animationContainer, Main.NATIVE_TILE_SIZE);


			var tm = Visuals.spawnFloorNode(animationContainer);
			// A 3×3 floor covering cells -1..1, which holds the whole path.
			Visuals.spawnFloor(tm, -1, -1, 2, 2);

			// The block walks (0,0) → (1,0) → (1,1) → (-1,1) → (-1,-1) → (1,-1), moving right,
			// down, left, up and right, all inside the 3×3 floor.
			Vector2 pos = gridView.gridToTilePos(new Point(0, 0));
			Vector2 pos1 = gridView.gridToTilePos(new Point(1, 0));
			Vector2 pos2 = gridView.gridToTilePos(new Point(1, 1));
			Vector2 pos3 = gridView.gridToTilePos(new Point(-1, 1));
			Vector2 pos4 = gridView.gridToTilePos(new Point(-1, -1));
			Vector2 pos5 = gridView.gridToTilePos(new Point(1, -1));

			// Creates the tile node only on the first run. Later loops reuse it.
			if (block.spawnNodeIfNecessary(animationContainer)) {
				block.updateTileMap();
			}
			block.tileNode.Position = pos;
			block.tileNode.Modulate = Colors.White;

			TweenGDX seq = new TweenGDX(tween);
			seq.beginSequence();
			seq.pause(pause);

			// Each step has the same order. Particles are set up for the direction, the hand
			// animation plays, then the move and an intensity ramp from 0 to 100 run in parallel.
			// Intensity is reset to 0 before the idle pauses.
			seq.InterpolateCallback(this, 0, "initParticles", Vector2.Right);
			seq.InterpolateCallback(animatedSprite, 0, "play", "right");
			seq.beginParallel();
			seq.InterpolateProperty(block.tileNode, "position", pos, pos1, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
			seq.InterpolateMethod(this, "upd", 0.0f, 100.0f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
			seq.endParallel();
			seq.InterpolateCallback(this, 0, "upd", 0f);
			seq.pause(halfpause);
			seq.InterpolateCallback(animatedSprite, 0, "play", "idle");
			seq.pause(halfpause);


			seq.InterpolateCallback(this, 0, "initParticles", Vector2.Down);
			seq.InterpolateCallback(animatedSprite, 0, "play", "down");
			seq.beginParallel();
			seq.InterpolateProperty(block.tileNode, "position", pos1, pos2, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
			seq.InterpolateMethod(this, "upd", 0.0f, 100.0f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
			seq.endParallel();
			seq.InterpolateCallback(this, 0, "upd", 0f);
			seq.pause(halfpause);
			seq.InterpolateCallback(animatedSprite, 0, "play", "idle");
			seq.pause(halfpause);

			seq.InterpolateCallback(this, 0, "initParticles", Vector2.Left);
			seq.InterpolateCallback(animatedSprite, 0, "play", "left");
			seq.beginParallel();
			seq.InterpolateProperty(block.tileNode, "position", pos2, pos3, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
			seq.InterpolateMethod(this, "upd", 0.0f, 100.0f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
			seq.endParallel();
			seq.InterpolateCallback(this, 0, "upd", 0f);
			seq.pause(halfpause);
			seq.InterpolateCallback(animatedSprite, 0, "play", "idle");
			seq.pause(halfpause);

			seq.InterpolateCallback(this, 0, "initParticles", Vector2.Up);
			seq.InterpolateCallback(animatedSprite, 0, "play", "up");
			seq.beginParallel();
			seq.InterpolateProperty(block.tileNode, "position", pos3, pos4, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
			seq.InterpolateMethod(this, "upd", 0.0f, 100.0f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
			seq.endParallel();
			seq.InterpolateCallback(this, 0, "upd", 0f);
			seq.pause(halfpause);
			seq.InterpolateCallback(animatedSprite, 0, "play", "idle");
			seq.pause(halfpause);

			seq.InterpolateCallback(this, 0, "initParticles", Vector2.Right);
			seq.InterpolateCallback(animatedSprite, 0, "play", "right");
			seq.beginParallel();
			seq.InterpolateProperty(block.tileNode, "position", pos4, pos5, duration, Tween.TransitionType.Quad, Tween.EaseType.In);
			seq.InterpolateMethod(this, "upd", 0.0f, 100.0f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
			seq.endParallel();
			seq.InterpolateCallback(this, 0, "upd", 0f);
			seq.pause(halfpause);
			seq.InterpolateCallback(animatedSprite, 0, "play", "idle");
			seq.pause(halfpause);

			// The block fades out, then the last callback restarts the whole animation.
			seq.InterpolateProperty(block.tileNode, "modulate", Colors.White, Colors.Transparent, duration, Tween.TransitionType.Quad, Tween.EaseType.In);

			seq.pause(pause);

			seq.InterpolateCallback(this, 0, "loopTutorialAnimation");

			seq.endSequence();
			seq.start();
		}

		/// <summary>
		/// Stops and clears the previous step's slide particles, then builds a one-block MoveResult
		/// for this direction and adds fresh particles. upd needs this first, because moveResult is
		/// null until then.
		/// </summary>
		public void initParticles(Vector2 dir) {
			Visuals.stopAllTempParticleFX(new List<TileBlock>() { block });
			moveResult = new MoveResult();
			moveResult.direction = dir;
			moveResult.movingBlocks.Add(block.id, block);
			moveResult.moveHappened = true;
			Visuals.addParticlesToBlocksPreMovement(moveResult, fakeGameState);
		}
		/// <summary>
		/// Receives the tweened value, 0 to 100, and passes it to every slide particle on the
		/// block.
		/// </summary>
		public void upd(float intensity) {
			Visuals.setAllParticleStuffIntensity(moveResult, intensity);
		}

	}
}
