using System.Collections.Generic;
using Godot;

namespace BlockMerger
{
    /// <summary>
    /// A particle node that goes back to its pool once it is done: when stopped, or when a one-shot
    /// burst has lived its lifetime.
    /// </summary>
    public class PoolableParticleReal : CPUParticles2D
    {
        public bool inUse;
        /// <summary>Slide particles come in levels: level n emits while intensity is above n * 50.</summary>
        public int intensityLevel;
        private float timeLeft;

        public void start()
        {
            inUse = true;
            timeLeft = Lifetime;
            Restart();
        }

        public void stop()
        {
            Emitting = false;
            inUse = false;
        }

        /// <summary>
        /// Intensity runs from 0 (resting) to 100 (a full swipe).
        /// </summary>
        public void conditionalActive(float intensity)
        {
            Emitting = inUse && intensity > intensityLevel * 50;
        }

        public override void _Process(float delta)
        {
            if (inUse && OneShot)
            {
                timeLeft -= delta;
                if (timeLeft <= 0)
                {
                    stop();
                }
            }
        }
    }

    /// <summary>
    /// Reuses the particle nodes of one effect scene, res://fx/&lt;name&gt;.tscn.
    /// </summary>
    public class ParticlePool
    {
        private readonly string sceneName;
        private readonly bool oneShot;
        private readonly List<PoolableParticleReal> particles = new List<PoolableParticleReal>();

        public ParticlePool(string sceneName, bool oneShot = true)
        {
            this.sceneName = sceneName;
            this.oneShot = oneShot;
        }

        /// <summary>
        /// A particle that is emitting and has no parent, ready to be added where it is needed.
        /// </summary>
        public PoolableParticleReal retrieve()
        {
            particles.RemoveAll(p => !Object.IsInstanceValid(p));
            PoolableParticleReal particle = particles.Find(p => !p.inUse);
            if (particle == null)
            {
                particle = Main.LoadResource<PoolableParticle>("fx/" + sceneName);
                particle.OneShot = oneShot;
                particles.Add(particle);
            }
            particle.GetParent()?.RemoveChild(particle);
            particle.Modulate = Colors.White;
            particle.Rotation = 0;
            particle.start();
            return particle;
        }

        public void freeAll()
        {
            foreach (var particle in particles)
            {
                if (Object.IsInstanceValid(particle))
                {
                    particle.Free();
                }
            }
            particles.Clear();
        }
    }

    /// <summary>
    /// One pool per board size and intensity level of the particles that trail sliding blocks.
    /// </summary>
    public class SlideParticlePools
    {
        private readonly Dictionary<(int, int), ParticlePool> pools = new Dictionary<(int, int), ParticlePool>();

        public PoolableParticleReal retrieveSlideParticles(int size, int intensity)
        {
            if (!pools.TryGetValue((size, intensity), out var pool))
            {
                pool = new ParticlePool("slide" + intensity, false);
                pools[(size, intensity)] = pool;
            }
            var particle = pool.retrieve();
            particle.intensityLevel = intensity;
            // The board is drawn smaller as it grows, so the particles grow with it.
            particle.ScaleAmount = size;
            particle.Emitting = false;
            return particle;
        }

        public void freeAll()
        {
            foreach (var pool in pools.Values)
            {
                pool.freeAll();
            }
            pools.Clear();
        }
    }
}
