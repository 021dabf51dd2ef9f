/*
 * Declares conversion of an object to a string key and back.
 */
using System;
using Godot;

namespace Renvelin
{
    
    
    public interface StoreKey
    {
        string toKey();

        void fromKey(String key);
    }
}
