/*
 * Plays a looping tutorial in which a hand points at one of two blocks, that block is highlighted,
 * and a merge effect then plays between it and blockC. The constructor lays out three value-2
 * blocks and one shared merge result. startAnimation spawns their nodes, queues a tween sequence
 * that runs this for blockA and then for blockB, and ends with loopTutorialAnimation. Merge
 * progress reaches mergeA and mergeB through GodotFuncWrapper objects whose act method the tween
 * calls by name.
 */
using Godot;
using System.Collections.Generic;
using BlockMerger;
using Renvelin;


namespace BlockMerger.tutorial{
    public class TutTapBlock: TutBase{

        public override bool visibleInGlossary(){
            // Listed in the glossary only when Main.instance exists and its config has
            // unlockedMergePriority set; with no instance it stays hidden.
            return Main.instance!=null && Main.instance.configData.unlockedMergePriority;
        }
        /// <summary>
        /// Seconds for each hand move and for each build-up or fade of a merge effect.
        /// </summary>
        public float duration = 0.5f;
        /// <summary>
        /// Short hold after a highlight change and after the hand returns; pause is the hold at
        /// full merge and before looping.
        /// </summary>
        public float halfpause = 0.25f;
        public float pause = 0.5f;

        //Model is the source of truth, TileBlock contains the driving visuals
        public TileBlock blockA;
        public TileBlock blockB;
        public TileBlock blockC;
        public TileBlock blockMergeResult;

        public GridView gridView;

        public Godot.Node2D handSprite;
        public TutTapBlock(){
            // blockA fills column 1 at rows -1 and 0, blockB fills column 0 at the same rows, and
            // blockC lies along row 1 across columns 0 and 1.
            var dW = new List<Point>();dW.Add(new Point(1,-1));dW.Add(new Point(1,0));
            blockA = new TileBlock(dW);blockA.value = 2;
            var dX = new List<Point>();dX.Add(new Point(0,-1));dX.Add(new Point(0,0));
            blockB = new TileBlock(dX);blockB.value = 2;
            var dY = new List<Point>();dY.Add(new Point(1,1));dY.Add(new Point(0,1));
            blockC = new TileBlock(dY);blockC.value = 2;

            // The value-3 result covers the 2x2 square from (0,0) to (1,1) and is used by both
            // mergeA and mergeB.
            var mergedTiles = new List<Point>();mergedTiles.Add(new Point(1,1));mergedTiles.Add(new Point(0,1));mergedTiles.Add(new Point(1,0));mergedTiles.Add(new Point(0,0));
            blockMergeResult = new TileBlock(mergedTiles);
            blockMergeResult.value = 3;
        }

        public override void startAnimation(){
            var animContainer = GetNode<Node2D>("AnimationContainer");

            handSprite = animContainer.GetNode<Node2D>("Hand");
            var normalHandPos = handSprite.Position;

            this.gridView = new GridView(this,animContainer,Main.NATIVE_TILE_SIZE);
            Visuals.spawnFloor(Visuals.spawnFloorNode(animContainer), -1,-1,2,2);


            //what we're gonna do is
            //a. highlight the middle block
            //b. highlight the right block 
            //c. do the left side merge
            //d. highlight the right block again
            //e. do the left side merging again
            var aStart = gridView.gridToTilePos(blockA.getFaceCenterPosition());
            var bStart = gridView.gridToTilePos(blockB.getFaceCenterPosition());
            var cStart = gridView.gridToTilePos(blockC.getFaceCenterPosition());

            // All three blocks get their value init and a long blinking timer when
            // spawnNodeIfNecessary returns true.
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
            if(blockC.spawnNodeIfNecessary(animContainer)){
                blockC.updateTileMap();
                blockC.initBlockValue();
                blockC.tileNode.blinkingTimer = 9999f;//hack?
            }
            // Pixel distance the hand moves down while a merge effect builds.
            var dist = 50f;
            blockA.tileNode.Position = aStart;    
            blockB.tileNode.Position = bStart;        
            blockC.tileNode.Position = cStart;

            TweenGDX t = new TweenGDX(tween);
            t.beginSequence();
            // In the sequence the highlight passes from blockB to blockA after the hand reaches
            // blockA.
            t.InterpolateProperty(handSprite,"position", normalHandPos, aStart,duration);
            t.InterpolateCallback(blockB, 0, "stopHighlight");
            t.InterpolateCallback(blockA, 0, "activateHighlight");
            t.pause(halfpause);

            t.InterpolateProperty(handSprite,"position", aStart, normalHandPos,duration);
            t.pause(halfpause);
            //now we do the merge
            
            t.beginParallel();
            t.InterpolateProperty(handSprite,"position", normalHandPos, normalHandPos + Vector2.Down*dist,duration);
            // The tween calls methods by name, so the delegate is wrapped in an object whose act
            // method forwards each interpolated value to mergeA.
            GodotFuncWrapper gfwA = new GodotFuncWrapper(delegate(float f){mergeA(f);});
            t.InterpolateMethod(gfwA,"act",0,1,duration);
            t.endParallel();
            t.pause(pause);
            t.beginParallel();
            // The hand rises back while the merge effect fades from 1 to 0.
            t.InterpolateProperty(handSprite,"position",normalHandPos + Vector2.Down*dist, normalHandPos,duration);
            t.InterpolateMethod(gfwA,"act",1,0, duration);
            t.endParallel();
            
            // After the fade, restoreVisuals is called on the nodes of the two blocks that took
            // part in the merge.
            t.InterpolateCallback(blockA.tileNode, 0, "restoreVisuals");
            t.InterpolateCallback(blockC.tileNode, 0, "restoreVisuals");
            t.pause(halfpause);


            // The second pass repeats the first with blockB highlighted and mergeB in place of
            // mergeA.
            t.InterpolateProperty(handSprite,"position", normalHandPos, bStart,duration);
            t.InterpolateCallback(blockA, 0, "stopHighlight");
            t.InterpolateCallback(blockB, 0, "activateHighlight");
            t.pause(halfpause);

            t.InterpolateProperty(handSprite,"position", bStart, normalHandPos,duration);
            t.pause(halfpause);
            //now we do the merge
            t.beginParallel();
            t.InterpolateProperty(handSprite,"position", normalHandPos, normalHandPos + Vector2.Down*dist,duration);
            GodotFuncWrapper gfwB = new GodotFuncWrapper(delegate(float f){mergeB(f);});
            t.InterpolateMethod(gfwB,"act",0,1, duration);
            t.endParallel();
            t.pause(pause);
            t.beginParallel();
            t.InterpolateProperty(handSprite,"position", normalHandPos + Vector2.Down*dist, normalHandPos,duration);
            t.InterpolateMethod(gfwB,"act",1,0, duration);
            t.endParallel();

            
            t.InterpolateCallback(blockB.tileNode, 0, "restoreVisuals");
            t.InterpolateCallback(blockC.tileNode, 0, "restoreVisuals");
            t.pause(pause);
            // Restarts the tutorial once the final pause ends.
            t.InterpolateCallback(this,0,"loopTutorialAnimation");
            t.endSequence();
            t.start();
        }

        
        public void mergeA(float progress){
            // blockB is not in this merge, so its tint node goes back to z-index 0 before the
            // effects are applied to blockA and blockC; progress 0.7 passes true as the switch
            // value, 0.3 passes false.
            blockB.tileNode.tintNode.ZIndex = 0;
            Visuals.setPreMergeEffects(new MoveResult.MergeEvent(){block1=blockA, block2=blockC, mergeResult=blockMergeResult}, true, Vector2.Down, gridView, progress>0.5f, progress);
        }

        
        public void mergeB(float progress){
            // Mirror of mergeA: blockA's tint goes to z-index 0 while blockB and blockC receive
            // the merge effects.
            blockA.tileNode.tintNode.ZIndex = 0;
            Visuals.setPreMergeEffects(new MoveResult.MergeEvent(){block1=blockB, block2=blockC, mergeResult=blockMergeResult}, true, Vector2.Down, gridView, progress>0.5f, progress);
        }
    }
}
