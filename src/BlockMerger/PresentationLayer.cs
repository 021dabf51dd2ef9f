/*
 * Declares what a display layer must provide: preview sprites, the grid view and container node, a
 * target scale, applying a move result with its new game state, and effect cleanup.
 */
using Renvelin;
using Godot;
using Array = Godot.Collections.Array;

namespace BlockMerger
{
    public interface PresentationLayer
    {
        Sprite getPreview(int id);
        GridView getGridView();
        Node2D getGameContainer();
        Vector2 calcTargetScale();
        bool actuallyMakeMoveInDirection(MoveResult moveResult, GameState newGameState);
        void hideAllPreviews();
        void stopAllTempParticleFX();
        GameState getCurrentGameState();
        void makeSureGoldFxIsSpawned(int goldFxId);
    }

}
