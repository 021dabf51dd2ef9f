/*
 * Declares a hook to run before saving and one after loading that returns a Saveable.
 */
using Godot;

namespace Renvelin
{
    public interface Saveable
    {
        void doBeforeSave();
        Saveable doAfterLoad();
    }
}
