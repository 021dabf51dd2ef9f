/*
 * Moves the button's scale toward scaleTarget each frame as a damped spring, so changing
 * scaleTarget makes it overshoot and settle.
 */
using Godot;

public class BouncyButton : TextureButton
{
	private const float threshold = 0.01f;
	public Vector2 scaleTarget = Vector2.One;
	public Vector2 scaleVelocity = Vector2.Zero;

	public float scalePullForce = 100.0F;
	public float scaleDamping = 10.0F;

	public override void _Process(float delta)
	{
		Vector2 pullVector = scaleTarget - RectScale;

		// Only x is checked, and the spring stops once both the offset and the speed are within
		// 0.01.
		if (Mathf.Abs(pullVector.x) > threshold || Mathf.Abs(scaleVelocity.x) > threshold)
		{
			pullVector *= scalePullForce;

			scaleVelocity += pullVector * delta;

			scaleVelocity *= (1.0F / (1.0F + scaleDamping * delta));

			RectScale += scaleVelocity * delta;
		}
	}
}
