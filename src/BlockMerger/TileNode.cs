/*
 * Drives the look of one tile: a face with eyes, extra eye sprites and tinted tile maps, all
 * fetched from fixed child paths in _Ready. updateVisualValue sets the tile's value, which selects
 * the face textures and the idle timing. _Process then counts down a timer that alternates the
 * relaxed face with the idle face 4 and eases the eyes toward eyeTargetPosition, which lookInDir
 * sets. setFace builds texture names from value and face and caches the textures in a static
 * dictionary shared by all tiles.
 */
using Godot;
using System.Collections.Generic;

namespace BlockMerger {
public class TileNode : Node2D
{
    public Sprite faceNode;
	public Sprite eyesNode;
	public Node2D extraEyes;
	public Vector2 eyeTargetPosition = Vector2.Zero;
    public Node2D tintNode;
	public TileMap tileMap;
	public TileMap frameMap;
	public TileMap iceFrameMap;
	public TileMap goopFrameMap;
	public TileMap shineMap;
    public List<PoolableParticleReal> slideParticles = new List<PoolableParticleReal>(8);

	public int currentFace = 0;
	public int currentValue = 0;
    public Node2D goldFxNode;
	public Node2D slideFxNode;
	public Node2D ghostLink;
    public CPUParticles2D highlightFxNode;
    public bool fxInitialized = false;
    /// <summary>
    /// While true, setFace always shows face 3 and lookInDir uses zero strength, so the eyes drift
    /// back to center.
    /// </summary>
    public bool frozen;
    public int refCount;

    /// <summary>
    /// Every path below must exist in the tile scene, or GetNode fails during _Ready.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        tintNode = GetNode<Node2D>("Tint");
        faceNode = GetNode<Sprite>("Tint/face");
        eyesNode = GetNode<Sprite>("Tint/face/eyes");
        extraEyes = GetNode<Node2D>("Tint/extraeyes");
        shineMap = GetNode<TileMap>("ShineMap");
        tileMap = GetNode<TileMap>("Tint/TileMap");
        frameMap = GetNode<TileMap>("Tint/FrameMap");
        iceFrameMap = GetNode<TileMap>("Tint/IceFrameMap");
        goopFrameMap = GetNode<TileMap>("Tint/GoopFrameMap");
        slideFxNode = GetNode<Node2D>("Tint/slidefx");
        goldFxNode = GetNode<Node2D>("Tint/goldfx");
        highlightFxNode = GetNode<CPUParticles2D>("Tint/highlightfx");
        ghostLink = GetNode<Node2D>("Tint/ghostlink");

        if (Main.SIMPLE_VISUALS) {
            simpleVisuals();
        }
    }

    /// <summary>
    /// Idle cycle state: blinkingTimer counts down in seconds, and idleDuration is how long face 4
    /// is held, set per value in updateVisualValue.
    /// </summary>
    public bool idling = false;
    public float blinkingTimer;
    public float idleDuration = 0.2f;

    /// <summary>
    /// extraEyes must already have at least one Sprite child, which serves as the template for
    /// duplicates. Sprites beyond points.Count are neither removed nor moved.
    /// </summary>
    public void positionExtraEyes(List<Vector2> points) {

        for (int i = 0; i < points.Count; i++) {
            Vector2 point = points[i];
            Sprite spriteNode;
            if (extraEyes.GetChildCount() <= i) {
                Node copyOfEyeNode = extraEyes.GetChild<Sprite>(0).Duplicate();
                extraEyes.AddChild(copyOfEyeNode);
                spriteNode = (Sprite)copyOfEyeNode;

            } else {
                spriteNode = extraEyes.GetChild<Sprite>(i);
            }
            spriteNode.Position = point;
        }
    }


    public void simpleVisuals() {
        faceNode.Visible = false;
        extraEyes.Visible = false;
    }

    /// <summary>
    /// Values without a case here, such as 1 or 9 and above, keep their previous idleDuration.
    /// setFace(currentFace) reloads the textures for the new value.
    /// </summary>
    public void updateVisualValue(int value) {

        currentValue = value;

        switch (value) {
            case 2:
                idleDuration = 0.8f;
                break;
            case 3:
            case 4:
            case 5:
            case 6:
            case 8:
                idleDuration = 1f;
                break;
            case 7:
                idleDuration = 8f;
                break;
        }

        blinkingTimer = (float)GD.RandRange(2, 5);
        setFace(currentFace);
        restoreVisuals();
    }

    /// <summary>
    /// Resets tint, shine and z-order, and returns the face to the relaxed image 0.
    /// </summary>
    public void restoreVisuals() {
        Visible = true;
        faceNode.Position = Vector2.Zero;
        tintNode.Modulate = Colors.White;
        shineMap.Modulate = Colors.Transparent;
        shineMap.ZIndex = 0;
        tintNode.ZIndex = 0;
        faceRelaxed();
    }

    public override void _Process(float delta)
    {
        base._Process(delta);

        // Tiles with value 0 never change face. When the timer runs out while idling, face 4
        // returns to face 0 and a 2–5 s wait begins. Otherwise a relaxed tile with value 8 or less
        // shows face 4 for idleDuration to idleDuration + 0.1 s; a value of 7, for example, holds
        // it about 8 s.
        blinkingTimer -= delta;
        if (blinkingTimer <= 0 && currentValue > 0) {
            if (idling) {
                blinkingTimer = (float)GD.RandRange(2, 5);
                if (currentFace == 4) {
                    setFace(0);
                }
                idling = false;
            } else {
                if (hasIdle() && currentFace == 0) {
					setFace(4);
					blinkingTimer = (float)GD.RandRange(idleDuration, idleDuration + 0.1f);
					idling = true;
				} else {
					blinkingTimer = (float)GD.RandRange(2, 5);
                }
            }
        }

        // Moves 10% of the remaining distance each frame, so the easing speed depends on frame
        // rate.
        eyesNode.Position = eyesNode.Position.LinearInterpolate(eyeTargetPosition, 0.1f);
    }

    public bool hasIdle() {
        return currentValue <= 8;
    }

    public void faceAnxious() {
        setFace(1);
    }
	public void faceWorried()
	{
		setFace(2);
	}
	public void faceRelaxed()
	{
		setFace(0);
	}
	public void faceSliding()
	{
		setFace(3);
	}
	public void faceScared()
	{
		setFace(3);
	}
	public void facePreMerge()
	{
        setFace(3);
	}

    public static Dictionary<string, Texture> faceTextureLookup = new Dictionary<string, Texture>();

	/// <summary>
	/// Image 0 is relaxed, 1 anxious, 2 worried and 3 sliding, scared or pre-merge, while 4 is the
	/// idle face chosen in _Process.
	/// </summary>
	public void setFace(int image)
	{
        if (frozen) {
            image = 3;
        }
        currentFace = image;

		// For value 5 and face 1 this gives face_no_eyes_5_1 and face_eyes_5_1. The extra eyes use
		// face_eyes_0_1 whatever the value.
		string faceValueNumber = currentValue + "_" + currentFace + "";
        string faceNamePathNoEyes = "face_no_eyes_" + faceValueNumber; 
        string faceNamePathEyes = "face_eyes_" + faceValueNumber; 
		string faceNamePathExtraEyes = "face_eyes_0_" + currentFace;

        Texture faceTextureNoEyes;
        // The cache is static, so each texture is loaded once and then shared by all tiles.
        if (!faceTextureLookup.TryGetValue(faceNamePathNoEyes, out faceTextureNoEyes)) {
			faceTextureNoEyes = ResourceLoader.Load<Texture>("gfx/face/" + faceNamePathNoEyes + ".png");
	        faceTextureLookup[faceNamePathNoEyes] = faceTextureNoEyes;
        }

		Texture faceTextureEyes;
		if (!faceTextureLookup.TryGetValue(faceNamePathEyes, out faceTextureEyes)) {
			faceTextureEyes = ResourceLoader.Load<Texture>("gfx/face/" + faceNamePathEyes + ".png");
			faceTextureLookup[faceNamePathEyes] = faceTextureEyes;
		}

		Texture faceTextureExtraEyes;
		if (!faceTextureLookup.TryGetValue(faceNamePathExtraEyes, out faceTextureExtraEyes)) {
			faceTextureExtraEyes = ResourceLoader.Load<Texture>("gfx/face/" + faceNamePathExtraEyes + ".png");
			faceTextureLookup[faceNamePathExtraEyes] = faceTextureExtraEyes;
		}

        faceNode.Texture = faceTextureNoEyes;
		eyesNode.Texture = faceTextureEyes;

        foreach (Sprite child in extraEyes.GetChildren()) {
			child.Texture = faceTextureExtraEyes;
        }
	}

    public void lookInDir(Vector2 direction, float strength) {

        if (frozen) {
            strength = 0;   
        }

        float limits = 3;
        Vector2 bias = Vector2.Zero;
        if (currentValue == 3) {
            limits = 1;
			if (!direction.IsEqualApprox(Vector2.Zero)) {
                bias = new Vector2(0, -0.5f);
			}
        }

        // For direction (100, 0) with strength 1, the scaled (5, 0) is clamped to length 3. For
        // value 3 the clamp is 1 with an upward bias, giving (1, -0.5).
        eyeTargetPosition = (direction * 0.05f).LimitLength(limits) * strength + bias * strength;
    }
}

}
