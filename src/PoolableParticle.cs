/*
 * Subclass of `PoolableParticleReal` that adds only a public parameterless constructor.
 */
using BlockMerger;
using Godot;

public class PoolableParticle : PoolableParticleReal
{
    public PoolableParticle(){}
}
