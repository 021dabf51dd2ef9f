/*
 * Keeps a list of timed debug lines and circles, with every access guarded by a lock on that list.
 * Each frame, _Process ages every request by delta, drops the expired ones and asks for a redraw
 * so that _Draw renders what is left.
 */
using Godot;
using System.Collections.Generic;

public class DebugDrawer : Node2D
{
	public List<DrawRequest> drawRequests = new List<DrawRequest>();

	public override void _Process(float delta)
	{
		base._Process(delta);

		lock (drawRequests)
		{
			foreach (DrawRequest request in drawRequests)
			{
				request.duration -= delta;
			}

			// A request goes only after draw has marked it and its time has run out, so one added
			// with duration 0 still shows for one frame.
			drawRequests.RemoveAll((request) => request.toBeRemoved());
		}

		Update();
	}

	public override void _Draw()
	{
		base._Draw();

		lock (drawRequests)
		{
			for (int i = 0; i < drawRequests.Count; i++)
			{
				drawRequests[i].draw(this);
			}
		}
	}

	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = 1.0F, float duration = 1.0F)
	{
		DrawRequestLine drawRequest = new DrawRequestLine(from, to);
		drawRequest.duration = duration;
		drawRequest.color = color;
		drawRequest.width = width;

		lock (drawRequests)
		{
			drawRequests.Add(drawRequest);
		}
	}

	public void DrawCircle(Vector2 center, float radius, Color color, float duration)
	{
		DrawRequestCircle drawRequest = new DrawRequestCircle(center, radius);
		drawRequest.duration = duration;
		drawRequest.color = color;

		lock (drawRequests)
		{
			drawRequests.Add(drawRequest);
		}
	}
}

public abstract class DrawRequest
{
	public float duration = 0.0F;
	public bool drawn = false;

	public Color color = Colors.WhiteSmoke;
	public float width = 1.0F;

	public abstract void innerDraw(DebugDrawer drawer);

	public void draw(DebugDrawer drawer)
	{
		drawn = true;
		innerDraw(drawer);
	}

	public bool toBeRemoved()
	{
		return drawn && duration < 0.0f;
	}
}

public class DrawRequestLine : DrawRequest
{
	public Vector2 startPoint;
	public Vector2 endPoint;

	public DrawRequestLine(Vector2 startPoint, Vector2 endPoint)
	{
		this.startPoint = startPoint;
		this.endPoint = endPoint;
	}

	public override void innerDraw(DebugDrawer drawer)
	{
		// Passing true (antialiasing) selects Node2D's own DrawLine rather than the queuing
		// overload above.
		drawer.DrawLine(startPoint, endPoint, color, width, true);
	}
}

public class DrawRequestCircle : DrawRequest
{
	public Vector2 center;
	public float radius;

	public DrawRequestCircle(Vector2 center, float radius)
	{
		this.center = center;
		this.radius = radius;
	}

	public override void innerDraw(DebugDrawer drawer)
	{
		// Three arguments match Node2D's DrawCircle, since the queuing overload requires a
		// duration.
		drawer.DrawCircle(center, radius, color);
	}
}
