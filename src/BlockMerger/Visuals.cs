/*
 * Static helpers that build the board's visual effects: the floor tile map, the glowing outline on
 * a highlighted block, the tint and face changes shown before two blocks merge, slide particles
 * during a move, and one-off bursts for merges, links, hammer hits and freezing. Most short-lived
 * particles come from named pools held in static fields, so every caller shares them, and
 * freeAllParticles releases them together. Slide particles follow a fixed order.
 * addParticlesToBlocksPreMovement attaches them to each block's tile node,
 * setAllParticleStuffIntensity drives them while the move plays, and stopAllTempParticleFX stops
 * and forgets them.
 */
using System;
using System.Collections.Generic;
using Godot;
using Renvelin;
using BlockMerger.tutorial;


namespace BlockMerger {
	public class Visuals {
		/// <summary>
		/// One pool per effect kind, keyed by a resource name; the create methods below return
		/// particles from these, and freeAllParticles empties them all.
		/// </summary>
		private static ParticlePool spawnParticlePool = new ParticlePool("spawnEffect");
		private static ParticlePool mergeParticlePool = new ParticlePool("mergeEffect");
		private static ParticlePool iceBreakParticlePool = new ParticlePool("iceBreak");
		private static ParticlePool iceFormParticlePool = new ParticlePool("iceForm");
		private static ParticlePool cutParticlePool = new ParticlePool("cutFx");
		private static ParticlePool sparkParticlePool = new ParticlePool("spark");
		/// <summary>
		/// Slide particles come in several sizes and intensities, so they use a separate pool set.
		/// </summary>
		private static SlideParticlePools slideParticlePools = new SlideParticlePools();

		public const int FLOOR_TILE = 1;

		public static void spawnFloor(TileMap tileMap, GameState gameState) {
			spawnFloor(tileMap, gameState.gridStartX(), gameState.gridStartY(), gameState.gridEndX(), gameState.gridEndY());
		}

		/// <summary>
		/// Fills the half-open range [start, end) on both axes after clearing the map, so earlier
		/// cells never survive; for example -1, -1, 2, 2 gives x and y in -1..1, nine cells.
		/// </summary>
		public static void spawnFloor(TileMap tileMap, int startx, int starty, int endx, int endy) {
			tileMap.Clear();
			for( int x = startx; x < endx; x++) {
				for( int y = starty; y < endy; y++) {
					tileMap.SetCell(x, y, FLOOR_TILE, false, false, false, new Vector2?());
				}
			}

			tileMap.Modulate = TileBlock.floorColor;
		}

		/// <summary>
		/// Reuses a child named floor when one exists, otherwise instances floor.tscn and adds it,
		/// so repeated calls on the same parent only add another node if the lookup by that name
		/// fails.
		/// </summary>
		public static TileMap spawnFloorNode(Node floorParent) {
			TileMap tileMap = floorParent.GetNodeOrNull<TileMap>("floor");
			if (tileMap == null) {
                PackedScene packedScene = GD.Load<PackedScene>("res://floor.tscn");
                tileMap = packedScene.Instance<TileMap>(PackedScene.GenEditState.Disabled);
				floorParent.AddChild(tileMap);
			}

			return tileMap;
		}

		public static TileMap spawnFloorAndNode(Node floorParent, GameState gameState) {
			TileMap tileMap = spawnFloorNode(floorParent);
			spawnFloor(tileMap, gameState);
			return tileMap;
		}

		/// <summary>
		/// Enlarges the face by 1.5 and brightens the whole tile node, then turns the block's
		/// outline into particle emission points; does nothing when the block or its tile node is
		/// null.
		/// </summary>
		public static void initBlockHighlight(TileBlock highlightBlock, Main main, bool sfx) {

			if(highlightBlock?.tileNode == null) {
				return;
			}
			highlightBlock.tileNode.faceNode.Scale = Vector2.One * 1.5f;
			highlightBlock.tileNode.Modulate = Colors.White * 1.5f;
			
			// The sound only plays when the caller asks for it and the node is visible in the
			// tree.
			if(highlightBlock.tileNode.IsVisibleInTree() && sfx){
				main.playSound("face_on.ogg", highlightBlock.pitch2());
			}
			highlightBlock.tileNode.highlightFxNode.EmissionShape = CPUParticles2D.EmissionShapeEnum.DirectedPoints;
			List<Vector2> highlightPoints = new List<Vector2>();
			List<Vector2> highlightNormals = new List<Vector2>();
			float ps = 16f;
			float d = ps * 0.5f;
			// For each tile, every side with no tile of the same block next to it gets four
			// emission points along that side, each with a normal along the edge. Amount is then
			// half the point count, capped at 32, so a one-tile block gives 16 points and Amount
			// 8.
			foreach (Point p in highlightBlock.tiles) {

				if(!highlightBlock.contains(p + Point.UP)) {
					Vector2 v = highlightBlock.relativePosOfTilePoint(p) - Vector2.Up * ps;
					highlightPoints.Add(v);
					highlightNormals.Add(Vector2.Left);
					highlightPoints.Add(v + Vector2.Left * d);
					highlightNormals.Add(Vector2.Left);
					highlightPoints.Add(v - Vector2.Left * d);
					highlightNormals.Add(Vector2.Left);
					highlightPoints.Add(v - Vector2.Left);
					highlightNormals.Add(Vector2.Left);
				}
				if(!highlightBlock.contains(p + Point.DOWN)) {
					Vector2 v = highlightBlock.relativePosOfTilePoint(p) - Vector2.Down * ps;
					highlightPoints.Add(v);
					highlightNormals.Add(Vector2.Right);
					highlightPoints.Add(v + Vector2.Right * d);
					highlightNormals.Add(Vector2.Right);
					highlightPoints.Add(v - Vector2.Right * d);
					highlightNormals.Add(Vector2.Right);
					highlightPoints.Add(v - Vector2.Right);
					highlightNormals.Add(Vector2.Right);
				}
				if(!highlightBlock.contains(p + Point.LEFT)) {
					Vector2 v = highlightBlock.relativePosOfTilePoint(p) + Vector2.Left * ps;
					highlightPoints.Add(v);
					highlightNormals.Add(Vector2.Up);
					highlightPoints.Add(v + Vector2.Up * d);
					highlightNormals.Add(Vector2.Up);
					highlightPoints.Add(v - Vector2.Up * d);
					highlightNormals.Add(Vector2.Up);
					highlightPoints.Add(v - Vector2.Up);
					highlightNormals.Add(Vector2.Up);
				}
				if(!highlightBlock.contains(p + Point.RIGHT)) {
					Vector2 v = highlightBlock.relativePosOfTilePoint(p) + Vector2.Right * ps;
					highlightPoints.Add(v);
					highlightNormals.Add(Vector2.Down);
					highlightPoints.Add(v + Vector2.Down * d);
					highlightNormals.Add(Vector2.Down);
					highlightPoints.Add(v - Vector2.Down * d);
					highlightNormals.Add(Vector2.Down);
					highlightPoints.Add(v - Vector2.Down);
					highlightNormals.Add(Vector2.Down);
				}
			}
			//render points
			highlightBlock.tileNode.highlightFxNode.Amount = Mathf.Min(highlightPoints.Count / 2, 32);
			highlightBlock.tileNode.highlightFxNode.EmissionPoints = highlightPoints.ToArray();
			highlightBlock.tileNode.highlightFxNode.EmissionNormals = highlightNormals.ToArray();
			highlightBlock.tileNode.highlightFxNode.Emitting = true;

		}

		/// <summary>
		/// Undoes initBlockHighlight by resetting scale and modulate and stopping emission; null
		/// blocks or nodes are ignored.
		/// </summary>
		public static void stopHighlight(TileBlock highlightBlock, Main main) {
			if(highlightBlock?.tileNode != null) {
				highlightBlock.tileNode.faceNode.Scale = Vector2.One;
				highlightBlock.tileNode.highlightFxNode.Emitting = false;
				highlightBlock.tileNode.Modulate = Colors.White;
			}
		}

		/// <summary>
		/// Called repeatedly as progress rises from 0 to 1 while a merge is held. Both blocks get
		/// the same brightening tint and merge-colour shine, and their face shows whether releasing
		/// now would trigger the move. Only block1 is nudged.
		/// </summary>
		public static void setPreMergeEffects(MoveResult.MergeEvent lockedResultsMergedBlock, bool moveSlightly, Vector2 direction, GridView gridView, bool releasingWillTriggerMove, float progress) {
			//line up sprites
			Color lineupcolor = new Color(1 + progress * 2, 1 + progress * 2, 1 + progress * 2, 1);;
			Color mergecolor = lockedResultsMergedBlock.mergeResult.getColor(true);
			mergecolor.a = progress;
			{ 
				TileBlock b = lockedResultsMergedBlock.block1;
				b.tileNode.tintNode.Modulate = lineupcolor;
                b.tileNode.tintNode.ZIndex = 2;
				b.tileNode.shineMap.ZIndex = 1;
				b.tileNode.shineMap.Modulate = mergecolor;
				if(releasingWillTriggerMove) {
					b.tileNode.facePreMerge();
				} else {
					b.tileNode.faceAnxious();
				}

				//slide slightly.
				if (moveSlightly) {
					// Moves block1 up to 4 units along direction from its face centre, scaled by
					// progress; at progress 0.5 with direction (1,0) the offset is (2,0).
					Vector2 change = direction * 4;
					Vector2 fromPos = gridView.gridToTilePos(b.getFaceCenterPosition());
					Vector2 toPos = gridView.gridToTilePos(b.getFaceCenterPosition()) + change;
                    b.tileNode.Position = fromPos.LinearInterpolate(toPos, progress);
				}
			}
			{ 
				TileBlock b = lockedResultsMergedBlock.block2;
				b.tileNode.tintNode.Modulate = lineupcolor;
                b.tileNode.tintNode.ZIndex = 2;
				b.tileNode.shineMap.ZIndex = 1;
				b.tileNode.shineMap.Modulate = mergecolor;
				if(releasingWillTriggerMove) {
					b.tileNode.facePreMerge();
				} else {
					b.tileNode.faceAnxious();
				}
			}
		}

		/// <summary>
		/// Alpha eases out as 1-(1-progress)^2, so progress 0.5 gives 0.75. Brightness swings
		/// between 0 and 1, starting at 0.5 when time is 0 and falling first, because the sine is
		/// shifted by pi.
		/// </summary>
		public static void flickerPreviewSprite(Node2D previewNode, float progress, float time, float flickerFrequency) {
			float transparency = 1-(1-progress)*(1-progress);
			float flicker = Mathf.Sin(Mathf.Pi + time * flickerFrequency) * .5f + .5f;
			previewNode.Modulate = new Color(flicker, flicker, flicker, transparency);
		}
		
		/// <summary>
		/// For every moving block, adds two slide particles, at intensities 0 and 1, to each tile
		/// on the block's two side edges, which are found by rotating the move direction by ±90°.
		/// Particles point against the move and take the block's colour.
		/// </summary>
		public static void addParticlesToBlocksPreMovement(MoveResult moveResult, GameState gameState){
			const int particleSeparation = 32;
			const int particleSize = 32;
			Vector2 s = new Vector2(particleSeparation, particleSize);
			foreach(KeyValuePair<int, TileBlock> entry in moveResult.movingBlocks) {
				// The block, and therefore the tile node that receives the particles, is looked up
				// in gameState by id rather than taken from moveResult.
				TileBlock b = gameState.getTileBlockOfId(entry.Value.id);
				Vector2 leftpoint = moveResult.direction.rotate90(1);
				Vector2 rightpoint = moveResult.direction.rotate90(-1);
				List<Point> onEdgeLeft = b.onEdge((Point)leftpoint);
				List<Point> onEdgeRight = b.onEdge((Point)rightpoint);
				Vector2 faceCenter = b.getFaceCenterPosition();
				foreach(Point p in b.tiles) {
					int size = (int)gameState.calcGridScale();
					if(onEdgeLeft.Contains(p)){
						for(int i = 0; i < 2; i++){
							PoolableParticleReal pp = createSlideParticles(size, i);//particleSheet must be an animationsheet so we can just advance frames to change intensity.
							pp.Rotation = (moveResult.direction*-1).Angle();
							pp.Modulate = b.getColor();
							// Grid offsets from the face centre are scaled to 32-pixel tiles, then
							// pushed half a tile outward to the side edge; a tile one unit right
							// of the centre on the left edge (0,-1) lands at (32,-16).
							pp.Position = (p - faceCenter) * s + leftpoint * particleSize / 2;
							b.tileNode.slideFxNode.AddChild(pp);
							b.tileNode.slideParticles.Add(pp);
						}
					}
					
					if(onEdgeRight.Contains(p)){
						for(int i = 0; i < 2; i++){
							PoolableParticleReal pp = createSlideParticles(size, i);//particleSheet must be an animationsheet so we can just advance frames to change intensity.
							pp.Rotation = (moveResult.direction*-1).Angle();
							pp.Modulate = b.getColor();
							pp.Position = (p - faceCenter) * s + rightpoint * particleSize / 2;
							b.tileNode.slideFxNode.AddChild(pp);
							b.tileNode.slideParticles.Add(pp);
						}
					}
					
				}
				
			}
		}
		
		/// <summary>
		/// Reaches the particles through moveResult's own block objects, so it only affects
		/// particles added to those blocks' tile nodes.
		/// </summary>
		public static void setAllParticleStuffIntensity(MoveResult moveResult, float intensity) {
			//update particles
			foreach(KeyValuePair<int, TileBlock> pair in moveResult.movingBlocks) {
				foreach(PoolableParticleReal slideParticle in pair.Value.tileNode.slideParticles){
					slideParticle.conditionalActive(intensity);
				}
				
			}
		}
		
		/// <summary>
		/// Blocks without a tile node are skipped, and an error is printed only for some of them.
		/// </summary>
		public static void stopAllTempParticleFX(List<TileBlock> blocks) {
			//stop and clear all temp particle fx (but not spawn or other time-based ones that can be left to resolve).
			foreach(TileBlock b in blocks){
				if(b.tileNode == null) {
					if(b.value < 9){
						GD.PrintErr("Block in gameState has no tileNode.");
					}
					continue;
				}
				foreach(PoolableParticleReal slideParticle in b.tileNode.slideParticles){
					slideParticle.stop();
				}
				// Clearing the list drops the stopped particles, so the next
				// addParticlesToBlocksPreMovement call starts from an empty set.
				b.tileNode.slideParticles.Clear();
				
			}
		}
		
		/// <summary>
		/// Plays an impact and a pooled spawn burst at hitPos, then throws four rubble pieces
		/// diagonally, 8 units out with up to 4 units of random jitter per axis.
		/// </summary>
		public static void hammerRubbleEffect(Vector2 hitPos, Node parent, Color color){
			impactEffect(hitPos, parent);
			Vector2[] di = {new Vector2(1,1),new Vector2(1,-1),new Vector2(-1,-1),new Vector2(-1,1)};
			CPUParticles2D spawnpart = createSpawnParticles();
			spawnpart.Position = hitPos;
			parent.AddChild(spawnpart);
			Vector2 center = hitPos;
			int index = 0;
			foreach(Vector2 d in di){
				  var g = Main.LoadResource<Node2D>("fx/Rubble.tscn");
				  Vector2 pos = center + d * 8 + new Vector2((float)GD.RandRange(-4,4),(float)GD.RandRange(-4,4));
				  g.Position = pos;
				  Vector2 dir = pos - hitPos;
				  // Pieces farther away are slowed, with the factor clamped to [0.02, 1]. With no
				  // jitter, a diagonal offset of length about 11.3 gives about 0.965, so the
				  // velocity is about (231.6, 231.6).
				  float spreadRatio = Mathf.Clamp((32*10-dir.Length()) / (32 * 10), 0.02f, 1);
				  g.Set("velocity",dir * 30 * spreadRatio);
				  g.GetNode<Node2D>("Sprite").Modulate = color;
				  g.GetNode<Node2D>("CPUParticles2D").Modulate = color.LinearInterpolate(Colors.White, .5f);
				  parent.AddChild(g);
				  index++;
			}
		}
		
		/// <summary>
		/// Spawns one merge burst on every outward tile side, facing out; a single-tile block gets
		/// four, and a horizontal two-tile block gets six.
		/// </summary>
		public static void linkEffect(TileBlock linkResult, GridView gridView, Node particleContainer){
			Point[] edges = {Point.UP, Point.DOWN, Point.LEFT, Point.RIGHT};
			foreach(Point p in linkResult.tiles){
				foreach(Point edge in edges){
					if(!linkResult.tiles.Contains(p + edge)){
						spawnMergeEffect(p, edge, linkResult, gridView, particleContainer);
					}
				}
			}
		}

		/// <summary>
		/// Adds a lightning line between the two tile positions, plus its tween, inside one
		/// parallel group so they run together. A zero-delay callback in the same group plays
		/// impact effects at both ends.
		/// </summary>
		public static void linkLightning(GridView gridView, Point p1, Point p2, Node particleContainer, TweenGDX tweener) {
            Vector2 gp1 = gridView.gridToTilePos(p1);
            Vector2 gp2 = gridView.gridToTilePos(p2);
			var l = Main.LoadResource<Lightning>("fx/Lightning.tscn");
            particleContainer.AddChild(l);
            l.setupLine(gp1, gp2, Colors.Transparent);
            tweener.beginParallel();
            l.addTween(tweener);
            // Tween callbacks call a named method on a Godot object, so the lambda is wrapped and
            // called through its act method.
            tweener.InterpolateCallback(new GodotFuncWrapper( (float f) => {
                Visuals.impactEffect(gp1, particleContainer);
                Visuals.impactEffect(gp2, particleContainer);
            }), 0, "act", 0);
			tweener.endParallel();
		}

		/// <summary>
		/// Loads a fresh hit effect each time, not from a pool, and restarts it and its fastStuff
		/// child so both emit from the start.
		/// </summary>
		public static void impactEffect(Vector2 position, Node container){
			var hitFx = Main.LoadResource<CPUParticles2D>("fx/hitfx");
			hitFx.Restart();
			hitFx.GetNode<CPUParticles2D>("fastStuff").Restart();
			hitFx.Position = position;
			container.AddChild(hitFx);
		}
		
		/// <summary>
		/// Rotation follows direction, so a burst spawned for an outward edge sprays away from the
		/// block.
		/// </summary>
		public static void spawnMergeEffect(Vector2 gridPosition, Vector2 direction, TileBlock resultingMergeBlock, GridView gridView, Node container){
			CPUParticles2D mergeParticles = createMergeParticles();
			mergeParticles.Rotation = direction.Angle();
			mergeParticles.Position = gridView.gridToTilePos(gridPosition);
			mergeParticles.Modulate = resultingMergeBlock.getColor();
			container.AddChild(mergeParticles);
		}
		
		/// <summary>
		/// Plays a one-shot ice burst of 16 particles at each tile centre, then one impact at the
		/// block's face centre.
		/// </summary>
		public static void freezeEffect(TileBlock frozenBlock, Node2D extraContainer){
			foreach(Point p in frozenBlock.tiles){
				// Tile centres in 32-pixel units: point (2,3) becomes (2.5,3.5)*32 = (80,112).
				Vector2 pos = ((Vector2)p + Vector2.One * .5f) * 32;
				var particles = TileBlock.iceFx();
				particles.Position = pos;
				particles.OneShot = true;
				particles.Amount = 16;
				particles.Emitting = true;
				extraContainer.AddChild(particles);
			}
			impactEffect((frozenBlock.getFaceCenterPosition() + new Vector2(.5f,.5f)) * 32, extraContainer);
		}

		/// <summary>
		/// These create methods only return particles from the shared pools. Callers add them to a
		/// parent node themselves.
		/// </summary>
		public static CPUParticles2D createSpawnParticles(){
			return spawnParticlePool.retrieve();
		}
		
		public static CPUParticles2D createMergeParticles(){
			return mergeParticlePool.retrieve();
		}
		
		public static CPUParticles2D createIceBreakParticles(){
			return iceBreakParticlePool.retrieve();
		}
		
		public static CPUParticles2D createIceFormParticles(){
			return iceFormParticlePool.retrieve();
		}
		
		public static CPUParticles2D createCutFx(){
			return cutParticlePool.retrieve();
		}
		
		public static CPUParticles2D createSparkFx(){
			return sparkParticlePool.retrieve();
		}
		
		public static PoolableParticleReal createSlideParticles(int size, int intensity){
			return slideParticlePools.retrieveSlideParticles(size, intensity);
		}
		
		/// <summary>
		/// Calls freeAll on each of the seven pools.
		/// </summary>
		public static void freeAllParticles(){
			spawnParticlePool.freeAll();
			mergeParticlePool.freeAll();
			iceBreakParticlePool.freeAll();
			iceFormParticlePool.freeAll();
			cutParticlePool.freeAll();
			sparkParticlePool.freeAll();
			slideParticlePools.freeAll();
		}

		/// <summary>
		/// Places pooled ice-form particles at each tile centre, using the same 32-pixel mapping as
		/// freezeEffect.
		/// </summary>
		public static void preFreezeEffect(TileBlock frozenBlock, Node2D particlesContainer){
			foreach(Point p in frozenBlock.tiles){
				Vector2 pos = ((Vector2)p + Vector2.One * .5f) * 32;
				var particles = createIceFormParticles();
				particles.Position = pos;
				particlesContainer.AddChild(particles);
			}
		}
	}
}
