/*
 * Plays a looping tutorial animation in which blocks slide toward and away from each other while a
 * pre-merge effect builds and fades around a preview sprite. The constructor builds the blocks and
 * a small fake game state once. startAnimation spawns the nodes, queues a tween sequence and ends
 * it by calling loopTutorialAnimation. The tween drives mergeA with a 0-to-1 progress, which
 * applies the merge effects and stores progress for _Process to flicker the preview. initParticles
 * rebuilds the movement particles before each phase, and upd then scales them.
 */
using Godot;
using System.Collections.Generic;
using BlockMerger;
using Renvelin;
namespace BlockMerger.tutorial{
    public class TutPeek: TutBase{

        /// <summary>
        /// Length in seconds of each animated phase; both parallel groups in startAnimation run for
        /// this long.
        /// </summary>
        public float duration = 1.0f;
        public float halfpause = 0.25f;
        /// <summary>
        /// Seconds held after each of the two phases before the next step of the sequence.
        /// </summary>
        public float pause = 0.5f;

        //Model is the source of truth, TileBlock contains the driving visuals
        public TileBlock blockA;
        public TileBlock blockB;
        public TileBlock blockC;
        public TileBlock blockMergeResult;

        public GridView gridView;

        //float drivers
        public float time;
        /// <summary>
        /// Last value passed to mergeA, from 0 to 1; _Process hands it with the running time to
        /// flickerPreviewSprite every frame.
        /// </summary>
        public float progress;

        public Godot.Sprite previewNode;
        public Godot.Node2D handSprite;

        /// <summary>
        /// Rebuilt by each initParticles call; upd does nothing until the first one has run.
        /// </summary>
        public MoveResult moveResult;
        /// <summary>
        /// Holds only blockB and blockC on a centered grid of size 4, and is the state handed to
        /// the particle setup; blockA is not added.
        /// </summary>
        public GameState fakeGameState;
        public TutPeek(){
            // blockA is a single tile at (-1,-1), blockB at (-1,1) and blockC at (1,1), each with
            // value 1.
            var dX = new List<Point>();dX.Add(new Point(-1,-1));
            blockA = new TileBlock(dX);
            blockA.value = 1;
            var dY = new List<Point>();dY.Add(new Point(-1,1));
            blockB = new TileBlock(dY);blockB.value = 1;
            blockB.id = 2;//so it merges (not great code)
            var dZ = new List<Point>();dZ.Add(new Point(1,1));
            blockC = new TileBlock(dZ);blockC.value = 1;
            // initParticles adds blockB and blockC to movingBlocks keyed by id, so the two are
            // given different ids.
            blockC.id = 3;

            // The merge result covers the tiles of blockA and blockB and carries value 2.
            var mergedTiles = new List<Point>();mergedTiles.Add(new Point(-1,-1));mergedTiles.Add(new Point(-1,1));
            blockMergeResult = new TileBlock(mergedTiles);
            blockMergeResult.value = 2;

            fakeGameState = new GameState();
            fakeGameState.setCenteredGridSize(4);
            fakeGameState.addBlockDebug(blockB);
            fakeGameState.addBlockDebug(blockC);
        }

        public override void startAnimation(){
            var animContainer = GetNode<Node2D>("AnimationContainer");

            handSprite = animContainer.GetNode<Node2D>("Hand");
            var normalHandPos = handSprite.Position;

            // Only the first startAnimation call loads the preview scene; later calls reuse the
            // same sprite, so restarting adds no extra copies.
            if(previewNode == null){
                var previewScene = GD.Load<PackedScene>("res://preview.tscn");
                previewNode = previewScene.Instance<Godot.Sprite>();
                animContainer.AddChild(previewNode);
            }

            // A fresh GridView is made on every call to turn grid points into positions inside
            // animContainer.
            this.gridView = new GridView(this,animContainer,Main.NATIVE_TILE_SIZE);
            Visuals.spawnFloor(Visuals.spawnFloorNode(animContainer), -1,-1,2,2);

            //what we're gonna do is
            //first merge fromn X,Y to 0,0
            //then from X,Y to X,2Y
            var aPos1 = gridView.gridToTilePos(new Point(-1,-1));
            var aPos2 = gridView.gridToTilePos(new Point(-1,-1));

            var bPos1 = gridView.gridToTilePos(new Point(-1,1));
            // Phase one moves blockB from (-1,1) to (-1,0) and blockC from (1,1) to (1,-1), while
            // blockA keeps (-1,-1) at both ends.
            var bPos2 = gridView.gridToTilePos(new Point(-1,0));

            var cPos1 = gridView.gridToTilePos(new Point(1,1));
            var cPos2 = gridView.gridToTilePos(new Point(1,-1));

            // The setup inside each of these blocks runs only when spawnNodeIfNecessary returns
            // true.
            if(blockA.spawnNodeIfNecessary(animContainer)){
                blockA.updateTileMap();
                blockA.initBlockValue();
                blockA.tileNode.blinkingTimer = 9999f;//hack?
            }
            if(blockB.spawnNodeIfNecessary(animContainer)){
                blockB.updateTileMap();
                blockB.initBlockValue();
                blockB.tileNode.blinkingTimer = 9999f;//hack?
            }
            // blockC only gets its tile map, without the value init and blinking timer that blockA
            // and blockB receive.
            if(blockC.spawnNodeIfNecessary(animContainer)){
                blockC.updateTileMap();
            }
            // Positions are set on every call, so each loop starts from the same layout.
            this.previewNode.Position = gridView.gridToTilePos(new Point(0,0));
            blockA.tileNode.Position = aPos1;    
            blockB.tileNode.Position = bPos1;        
            blockC.tileNode.Position = cPos1;

            // Godot's Vector2.Up is (0,-1), so the hand rises 100 pixels above where it started.
            var handTopPos = normalHandPos + Vector2.Up*100;

            TweenGDX t = new TweenGDX(tween);
            t.beginSequence();

            //a merge
            t.InterpolateCallback(this, 0, "initParticles", Vector2.Up);
            t.beginParallel();
            t.InterpolateMethod(this,"mergeA",0,1,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut,0f);
            t.InterpolateProperty(blockA.tileNode, "position",aPos1,aPos2,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);//no effect
            t.InterpolateProperty(blockB.tileNode, "position",bPos1,bPos2,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);
            t.InterpolateProperty(blockC.tileNode, "position",cPos1,cPos2,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);
            t.InterpolateProperty(handSprite,"position",normalHandPos, handTopPos,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut); 
            // Particle intensity climbs linearly from 0 to 50 alongside the slide.
            t.InterpolateMethod(this, "upd", 0f, 50f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
            t.endParallel();
            // When the phase ends, intensity drops straight to 0 so the particles are off during
            // the pause.
            t.InterpolateCallback(this, 0, "upd", 0f);
            t.pause(pause);

            //b merge
            t.InterpolateCallback(this, 0, "initParticles", Vector2.Down);
            t.beginParallel();
            // The second phase plays the first in reverse: progress goes from 1 to 0 and every
            // node returns to its starting position.
            t.InterpolateMethod(this,"mergeA",1,0,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut,0f);
            t.InterpolateProperty(blockA.tileNode, "position",aPos2,aPos1,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);
            t.InterpolateProperty(blockB.tileNode, "position",bPos2,bPos1,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);
            t.InterpolateProperty(blockC.tileNode, "position",cPos2,cPos1,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);
            t.InterpolateProperty(handSprite,"position",handTopPos,normalHandPos,duration,Tween.TransitionType.Linear,Tween.EaseType.InOut);
            t.InterpolateMethod(this, "upd", 0f, 50f, duration, Tween.TransitionType.Linear, Tween.EaseType.InOut);
            t.endParallel();
            t.InterpolateCallback(this, 0, "upd", 0f);
            t.pause(pause);

            // Queued last, so the loop restarts only after the second pause.
            t.InterpolateCallback(this,0,"loopTutorialAnimation");

            t.endSequence();
            t.start();
        }

        public override void _Process(float delta){
            base._Process(delta);
            // time only grows and serves as the clock for the preview flicker.
            time += delta;

            float flickerSpeed = 6f;
            Visuals.flickerPreviewSprite(previewNode, progress, time, flickerSpeed);
        }

        public void mergeA(float progress){
            this.progress = progress;
            // The boolean argument flips at the halfway point, so progress 0.4 passes false and
            // 0.6 passes true; the event pairs blockA and blockB with blockMergeResult and uses
            // Vector2.Down in both phases.
            Visuals.setPreMergeEffects(new MoveResult.MergeEvent(){block1=blockA, block2=blockB, mergeResult=blockMergeResult}, true, Vector2.Down, gridView, progress>0.5f, progress);

        }

        public void initParticles(Vector2 dir){
            // Temporary effects left on blockB and blockC from the previous phase are stopped
            // before new ones are added.
            Visuals.stopAllTempParticleFX(new List<TileBlock>{blockB,blockC});
            moveResult = new MoveResult();//we do this to re-init the particles
            moveResult.direction = dir;
            moveResult.movingBlocks.Add(blockB.id,blockB);
            moveResult.movingBlocks.Add(blockC.id,blockC);
            // Marks the move as happened, with blockB and blockC as the moving blocks in direction
            // dir.
            moveResult.moveHappened = true;
            Visuals.addParticlesToBlocksPreMovement(moveResult, fakeGameState);

        }

        public void upd(float intensity){
            // moveResult is null until initParticles has run once, so earlier calls are ignored.
            if(moveResult!=null){
                Visuals.setAllParticleStuffIntensity(moveResult,intensity);
            }
        }
    }
}
