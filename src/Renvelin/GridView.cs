/*
 * Converts between grid cells and pixel positions for a board drawn inside a container node, using
 * square tiles of tileSize pixels. gridToTilePos gives a cell's center, and the global and local
 * conversions undo the container's offset and scale.
 */
using System;
using Godot;

namespace Renvelin
{
	public class GridView
	{
		public int tileWidth;
		public int tileHeight;
		public Node2D container;
		public Control rootContainer;

		public GridView(Control rootContainer, Node2D container, int tileSize = 32)
		{
			this.rootContainer = rootContainer;
			this.container = container;
			tileWidth = tileSize;
			tileHeight = tileSize;
		}

		public Vector2 tileSize()
		{
			return new Vector2(tileWidth, tileHeight);
		}

		public Vector2 gridToTilePos(Point pos)
		{
			// Cell center: with 32-pixel tiles, cell (2,0) maps to (2*32+16, 0*32+16) = (80,16).
			return ((Vector2)pos) * new Vector2(tileWidth, tileHeight) + new Vector2(tileWidth, tileHeight)/2;
		}

		public Vector2 gridToTilePos(Vector2 pos)
		{
			return pos * new Vector2(tileWidth, tileHeight) + new Vector2(tileWidth, tileHeight) / 2;
		}

		public Point globalToGridPos(Vector2 globalPosition)
		{
			return localToGridPos(rootContainer.MakeCanvasPositionLocal(globalPosition) - container.Position);
		}

		public Point localToGridPos(Vector2 localPosition)
		{
			// Flooring maps every pixel inside a tile to that cell, including negative positions:
			// x = -1 gives cell -1.
			return (Point)new Vector2((int)Math.Floor(localPosition.x / container.Scale.x / tileWidth), (int)Math.Floor(localPosition.y / container.Scale.y / tileHeight));
		}

		public Vector2 globalToLocal(Vector2 globalPosition)
		{
			return (rootContainer.MakeCanvasPositionLocal(globalPosition) - container.Position ) / container.Scale;

		}
	}
}
