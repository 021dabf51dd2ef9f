/*
 * Wraps a Godot Tween so calls can be grouped into sequences, which run one after another, and
 * parallels, which start together. It does this by computing each call's absolute delay. Open
 * blocks are kept on the tweenBlocks stack. Each Interpolate call delays by the top block's
 * effectiveDelay and then records its length in that block. Closing a block adds its total length
 * to the parent. A block must be open before any Interpolate call, or current() throws. start()
 * runs the tween and clears the stack.
 */
using Godot;
using Renvelin;
using System;
using System.Collections.Generic;

namespace BlockMerger {

public class TweenGDX
{
    public Tween tween;
    /// <summary>
    /// Stack of open blocks. The last entry is the block new actions join.
    /// </summary>
    public List<TweenBlock> tweenBlocks = new List<TweenBlock>();

    public TweenGDX(Tween tween)
    {
        this.tween = tween;
    }

    public void InterpolateProperty(Godot.Object @object, NodePath property, object initialVal, object finalVal, float duration, Tween.TransitionType transType = Tween.TransitionType.Linear, Tween.EaseType easeType = Tween.EaseType.InOut, float delay = 0)
    {
        TweenBlock block = current();
        // The per-call delay counts toward the block's length. In a sequence, a 0.1 s delay
        // followed by a 0.5 s tween advances the next start by 0.6 s.
        tween.InterpolateProperty(@object, property, initialVal, finalVal, duration, transType, easeType, block.effectiveDelay() + delay);
        block.addAction(delay + duration);
    }

    public void InterpolateCallback(Godot.Object @object, float callbackDelay, string callback, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null)
    {
		TweenBlock block = current();
        // In a sequence the callback's delay moves later actions back by the same amount.
        tween.InterpolateCallback(@object, block.effectiveDelay() + callbackDelay, callback, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
        block.addAction(callbackDelay);
    }

    public void InterpolateMethod(Godot.Object @object, string method, object initialVal, object finalVal, float duration, Tween.TransitionType transType = Tween.TransitionType.Linear, Tween.EaseType easeType = Tween.EaseType.InOut, float delay = 0)
    {
        TweenBlock block = current();
        tween.InterpolateMethod(@object, method, initialVal, finalVal, duration, transType, easeType, block.effectiveDelay() + delay);
        block.addAction(delay + duration);
    }
    
    /// <summary>
    /// Without an open block, a sequence is opened automatically so the pause has somewhere to go.
    /// </summary>
    public void pause(float pauseDuration) {
        if (!currentActive()) {
            GD.Print("WARNING: Pause on uninitialized tween created implicit sequence.");
            beginSequence();
        }
        current().addAction(pauseDuration);
    }

	public void beginParallel()
	{
        // A nested block starts at the parent's current effective delay, so its own delays are
        // already absolute.
        TweenBlock block = new TweenBlock(){
            parallel = true,
        };
        if (currentActive()) {
            var parent = current();
			block.delay = parent.effectiveDelay();
		}
        tweenBlocks.Add(block);
	}

	public void beginSequence()
	{
		TweenBlock block = new TweenBlock(){
			parallel = false,
		};
		if (currentActive()) {
			var parent = current();
			block.delay = parent.effectiveDelay();
		}
		tweenBlocks.Add(block);
	}

	public void endSequence()
	{
		if (currentActive() && current().parallel) {
			GD.Print("WARNING: Ended Sequence when current block was Parallel.");
		}
        endBlock();
	}

	public void endParallel()
	{
		if (currentActive() && !current().parallel) {
			GD.Print("WARNING: Ended Parallel when current block was Sequence.");
		}
		endBlock();
	}

    /// <summary>
    /// Pops the block and adds its total length to the parent. Example: a sequence at 0.5 s opens a
    /// parallel holding 0.3 s and 0.2 s tweens, and closing the parallel moves the sequence to 0.8
    /// s.
    /// </summary>
    private void endBlock() {
        var block = current();
        tweenBlocks.RemoveAt(tweenBlocks.Count - 1);
        if (currentActive()) {
            current().addAction(block.duration);
        }
    }

	public void start()
	{
        // Any blocks still open are discarded, so the next build starts from an empty stack.
        tween.Start();
        tweenBlocks.Clear();
	}

	public TweenBlock current()
	{
        if (tweenBlocks.Count <= 0) {
            throw new Exception("No open tween sequence or parallel.");
        }
		return tweenBlocks[tweenBlocks.Count - 1];
	}

    public bool currentActive() {
        return tweenBlocks.Count > 0;
    }
}

public class TweenBlock
{
    public bool parallel;
    public float duration;
    public float delay;

    /// <summary>
    /// In a parallel every action starts at the block's start. In a sequence the next action starts
    /// after everything already added.
    /// </summary>
    public float effectiveDelay() {
        if (parallel) {
            return delay;
        } else {
            return delay + duration;
        }
    }

    /// <summary>
    /// A parallel's length is its longest action, while a sequence's length is the sum of its
    /// actions.
    /// </summary>
    public void addAction(float durationOfAction) {
        if (parallel) {
			duration = Math.Max(duration, durationOfAction);
        } else {
			duration += durationOfAction;
        }
    }
}

}
