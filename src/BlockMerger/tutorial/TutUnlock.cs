/*
 * Declares a tutorial whose animation start does nothing.
 */
using Godot;
using BlockMerger;
using Renvelin;
namespace BlockMerger.tutorial{
    public class TutUnlock: TutBase{
        public TutUnlock(){
        }
        

        public override void startAnimation(){
            
        }
    }
}
