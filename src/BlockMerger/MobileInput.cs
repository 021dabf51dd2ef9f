/*
 * Turns Godot pointer events into board actions: handleInput sends touch and left-mouse presses,
 * releases and motion to press, release and move, and Main calls process each frame. A drag stays
 * unlocked until tryToLock simulates a valid move on a copied state. While it is locked,
 * updatePreview places the real tile nodes between their start and end cells, and release either
 * commits the move through Main or has cancelPreview undo the preview. In tool mode the same
 * events feed Main's hammer hover, drag and target calls instead. focusedBlock is matched by id
 * and becomes the simulation's merge priority point.
 */
using Godot;
using Renvelin;

namespace BlockMerger
{
    /// <summary>
    /// The board's touch and mouse input. A drag locks a direction once it has travelled
    /// DIRECTION_LOCK_DISTANCE, simulates that move on a copy of the state (lockedState,
    /// lockedResults) and previews it as the finger travels; releasing past RELEASE_THRESHOLD makes
    /// the move, releasing short of it or dragging back cancels it. A tap selects a merge-priority
    /// block, knocks on ice, picks a tool's target in tool mode, or continues the final cinematic.
    /// </summary>
    public class MobileInput
    {
        /// <summary>
        /// Twenty pixels serve three tests: the travel needed to lock a direction, half of it along
        /// the locked direction before a drag-back cancels, and the most travel a release may have
        /// to count as a tap.
        /// </summary>
        public const float DIRECTION_LOCK_DISTANCE = 20f;
        /// <summary>Pixels of travel along the locked direction for a full preview (progress 1).</summary>
        public const float FULL_SWIPE_DISTANCE = 120f;
        /// <summary>
        /// With FULL_SWIPE_DISTANCE at 120, a release commits only after 60 pixels along the locked
        /// direction; the merge effects get the same test, so they can show whether letting go now
        /// would commit.
        /// </summary>
        public const float RELEASE_THRESHOLD = 0.5f;
        public const float FLICKER_FREQUENCY = 6f;

        /// <summary>
        /// These are set exactly while locked is true: tryToLock fills both, and every path that
        /// clears locked nulls them too, so read them only after checking locked.
        /// </summary>
        public GameState lockedState;
        public MoveResult lockedResults;
        /// <summary>
        /// The progress a move was released with. The spawn preview stays lit with it until the
        /// blocks have landed, when Main sets it back to 0.
        /// </summary>
        public float dragForce;
        public TileBlock focusedBlock;

        private bool dragging;
        private bool locked;
        private Point lockedDirection;
        private Vector2 startPosition;
        private Vector2 currentPosition;
        private MoveResult releasedResults;
        private float time;

        public void reset()
        {
            dragging = false;
            locked = false;
            lockedState = null;
            lockedResults = null;
            releasedResults = null;
            focusedBlock = null;
            dragForce = 0;
        }

        public bool isDragging()
        {
            return dragging;
        }

        public bool directionLockedIn()
        {
            return locked;
        }

        /// <summary>
        /// How far the finger has travelled along the locked direction, from 0 to 1.
        /// </summary>
        public float progressOfSwipe()
        {
            if (!locked)
            {
                return 0;
            }
            // Only travel along the locked direction counts: locked RIGHT, with start (100,100)
            // and the finger at (190,140), gives 90/120 = 0.75; travel backwards is negative and
            // clamps to 0.
            return Mathf.Clamp(travelAlong(lockedDirection) / FULL_SWIPE_DISTANCE, 0, 1);
        }

        private float travelAlong(Point direction)
        {
            return (currentPosition - startPosition).Dot((Vector2)direction);
        }

        public void handleInput(InputEvent inputEvent, GameState gameState, Main main)
        {
            bool touch = inputEvent is InputEventScreenTouch;
            if (touch || inputEvent is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == (int)ButtonList.Left)
            {
                Vector2 position = touch ? ((InputEventScreenTouch)inputEvent).Position : ((InputEventMouseButton)inputEvent).Position;
                if (inputEvent.IsPressed())
                {
                    press(position, gameState, main);
                }
                else
                {
                    release(position, gameState, main);
                }
            }
            else if (inputEvent is InputEventScreenDrag drag)
            {
                // A screen drag exists only while a finger is down, so it counts as pressed; mouse
                // motion counts as pressed only during a drag that press began.
                move(drag.Position, gameState, main, true);
            }
            else if (inputEvent is InputEventMouseMotion mouseMotion)
            {
                move(mouseMotion.Position, gameState, main, dragging);
            }
        }

        private void press(Vector2 position, GameState gameState, Main main)
        {
            // While Main waits for a press to continue the final cinematic, the press does only
            // that and starts no drag.
            if (main.waitForPress)
            {
                main.startFinalAnimationPart2();
                return;
            }
            if (!main.isInsideSwipeArea(position))
            {
                return;
            }
            dragging = true;
            startPosition = position;
            currentPosition = position;
            if (main.toolTime != Main.Tool.NONE && main.canHammerCurrently())
            {
                main.blockHasBeenChosenForHammering(main.getGridView().globalToGridPos(position), true);
            }
        }

        private void move(Vector2 position, GameState gameState, Main main, bool pressed)
        {
            Point gridPoint = main.getGridView().globalToGridPos(position);
            if (main.toolTime != Main.Tool.NONE)
            {
                if (main.canHammerCurrently())
                {
                    main.hammeringHover(gridPoint);
                    if (pressed && dragging)
                    {
                        main.hammeringDragInput(gridPoint);
                    }
                }
                return;
            }
            if (!dragging)
            {
                return;
            }
            currentPosition = position;
            // Example: locked RIGHT from (100,100), a finger at (105,130) is 5 px along RIGHT,
            // under 10, so the preview is cancelled; the lock test on the same event then picks
            // DOWN, as |y| 30 beats |x| 5.
            if (locked && travelAlong(lockedDirection) < DIRECTION_LOCK_DISTANCE / 2)
            {
                // Dragged back: the preview is dropped and another direction can be chosen.
                cancelPreview(main);
            }
            if (!locked)
            {
                tryToLock(gameState, main);
            }
            if (locked)
            {
                updatePreview(main);
            }
        }

        private void release(Vector2 position, GameState gameState, Main main)
        {
            if (!dragging)
            {
                return;
            }
            currentPosition = position;
            dragging = false;
            if (main.toolTime != Main.Tool.NONE)
            {
                return;
            }
            if (locked)
            {
                // The fields go to locals before Main is asked to make the move; on success only
                // releasedResults and dragForce remain. At 90 px, progress is 0.75 and the move
                // commits if Main accepts it; at 50 px it is about 0.42 and the preview is
                // cancelled, as it is when Main refuses.
                float progress = progressOfSwipe();
                MoveResult results = lockedResults;
                GameState state = lockedState;
                if (progress >= RELEASE_THRESHOLD && main.actuallyMakeMoveInDirection(results, state))
                {
                    locked = false;
                    lockedState = null;
                    lockedResults = null;
                    releasedResults = results;
                    dragForce = progress;
                    invalidateFocusedBlock(main);
                    main.endDrag();
                }
                else
                {
                    cancelPreview(main);
                }
                return;
            }
            // Reached only when no direction locked: a release within 20 px of the start is a tap,
            // while a longer unlocked drag, such as one whose move was invalid, does nothing.
            if ((position - startPosition).Length() < DIRECTION_LOCK_DISTANCE)
            {
                tap(main.getGridView().globalToGridPos(position), gameState, main);
            }
        }

        private void tap(Point gridPoint, GameState gameState, Main main)
        {
            if (!main.canStartMoveCurrently() || !gameState.insideBounds(gridPoint))
            {
                return;
            }
            TileBlock block = gameState.getObjectAt(gridPoint);
            // main.tapOnBlock runs for every in-bounds tap, even on empty cells, and a true result
            // ends the tap; otherwise only an unfrozen block that Main allows is selected, and
            // tapping the focused id again deselects it.
            if (main.tapOnBlock(gridPoint) || block == null || block.frozen || !main.allowSelectingBlock())
            {
                return;
            }
            if (focusedBlock != null && focusedBlock.id == block.id)
            {
                invalidateFocusedBlock(main);
                return;
            }
            invalidateFocusedBlock(main);
            focusedBlock = block;
            Visuals.initBlockHighlight(block, main, true);
        }

        private void tryToLock(GameState gameState, Main main)
        {
            Vector2 travel = currentPosition - startPosition;
            // Locking needs 20 px of travel, a move Main would accept and no running move
            // animation; a failed attempt leaves the drag unlocked, and both move and process
            // retry it.
            if (travel.Length() < DIRECTION_LOCK_DISTANCE || !main.canStartMoveCurrently() || main.moveAnimationsGoing())
            {
                return;
            }
            // The larger axis wins and a tie goes vertical: travel (-25, 10) gives LEFT, and (15,
            // -15) gives UP.
            Point direction = Mathf.Abs(travel.x) > Mathf.Abs(travel.y)
                ? (travel.x > 0 ? Point.RIGHT : Point.LEFT)
                : (travel.y > 0 ? Point.DOWN : Point.UP);
            TileBlock priorityBlock = focusedBlock == null ? null : gameState.getTileBlockOfId(focusedBlock.id);
            GameState state = Main.copyGameState(gameState, true);
            MoveResult results = state.movePlayer(direction, priorityBlock != null,
                priorityBlock == null ? default(Point) : priorityBlock.firstPoint(), false);
            if (!results.isValidMove())
            {
                state.freeNodesIfLast();
                return;
            }
            locked = true;
            lockedDirection = direction;
            lockedState = state;
            lockedResults = results;
            Visuals.addParticlesToBlocksPreMovement(results, gameState);
            main.movePreviewStarted();
        }

        private void updatePreview(Main main)
        {
            float progress = progressOfSwipe();
            GridView gridView = main.getGridView();
            // Each moving block's real tile node sits at progress between its start cell and its
            // simulated face center; blocks without a node or a start position are skipped.
            foreach (var entry in lockedResults.movingBlocks)
            {
                TileBlock block = entry.Value;
                if (block.tileNode == null || !lockedResults.startPositions.ContainsKey(entry.Key))
                {
                    continue;
                }
                Vector2 from = gridView.gridToTilePos(lockedResults.startPositions[entry.Key]);
                Vector2 to = gridView.gridToTilePos(block.getFaceCenterPosition());
                block.tileNode.Position = from.LinearInterpolate(to, progress);
            }
            foreach (var mergeEvent in lockedResults.mergedBlocks)
            {
                if (mergeEvent.block1.tileNode == null || mergeEvent.block2.tileNode == null)
                {
                    continue;
                }
                bool sliding = lockedResults.movingBlocks.ContainsKey(mergeEvent.block1.id);
                Visuals.setPreMergeEffects(mergeEvent, !sliding, (Vector2)lockedDirection, gridView,
                    progress >= RELEASE_THRESHOLD, progress);
            }
            // Progress becomes the 0 to 100 intensity of PoolableParticleReal: at 0.6 the
            // intensity is 60, so level 0 and level 1 particles emit (60 > 0, 60 > 50) and level 2
            // does not.
            Visuals.setAllParticleStuffIntensity(lockedResults, progress * 100);
            flickerSpawnPreview(main, lockedResults, progress);
        }

        private void flickerSpawnPreview(Main main, MoveResult results, float progress)
        {
            // Previews are numbered across all spawned blocks, one per tile, so two spawned blocks
            // of two tiles each use previews 0 to 3.
            int previewIndex = 0;
            foreach (TileBlock spawned in results.spawnedTiles)
            {
                foreach (Point point in spawned.tiles)
                {
                    Sprite preview = main.getPreview(previewIndex++);
                    preview.Position = main.getGridView().gridToTilePos(point);
                    Visuals.flickerPreviewSprite(preview, progress, time, FLICKER_FREQUENCY);
                }
            }
        }

        private void cancelPreview(Main main)
        {
            // Does nothing when unlocked, so move and release may call it on any drag; it leaves
            // dragging set, so a drag cancelled in move can lock again.
            if (!locked)
            {
                return;
            }
            locked = false;
            GridView gridView = main.getGridView();
            foreach (var entry in lockedResults.movingBlocks)
            {
                if (entry.Value.tileNode != null && lockedResults.startPositions.ContainsKey(entry.Key))
                {
                    entry.Value.tileNode.Position = gridView.gridToTilePos(lockedResults.startPositions[entry.Key]);
                }
            }
            foreach (var mergeEvent in lockedResults.mergedBlocks)
            {
                mergeEvent.block1.tileNode?.restoreVisuals();
                mergeEvent.block2.tileNode?.restoreVisuals();
            }
            main.stopAllTempParticleFX();
            main.hideAllPreviews();
            lockedState.freeNodesIfLast();
            lockedState = null;
            lockedResults = null;
            main.endDrag();
        }

        public void process(float delta, Main main)
        {
            time += delta;
            if (locked)
            {
                flickerSpawnPreview(main, lockedResults, progressOfSwipe());
            }
            else if (dragging && main.toolTime == Main.Tool.NONE)
            {
                // A swipe begun while the last move was still animating locks in once it ends.
                tryToLock(main.getCurrentGameState(), main);
                if (locked)
                {
                    updatePreview(main);
                }
            }
            else if (dragForce > 0 && releasedResults != null)
            {
                flickerSpawnPreview(main, releasedResults, dragForce);
            }
        }

        public void invalidateFocusedBlock(Main main)
        {
            if (focusedBlock != null)
            {
                // Stops the highlight on the current state's block with that id, falling back to
                // the stored block when the id is gone from the board.
                Visuals.stopHighlight(main.getCurrentGameState().getTileBlockOfId(focusedBlock.id) ?? focusedBlock, main);
            }
            focusedBlock = null;
        }
    }
}
